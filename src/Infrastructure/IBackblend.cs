/*
 * The back-blend heavy stream: its raw input table, spread over the grid, and the table that is
 * recut from the result.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IBackblend
    {
        IAfamPropertiesForCutsTable HeavyStreamRaw { get; set; }
        IAfamPropertiesForCutsTable HeavyStreamTable { get; set; }
    }
}
