/*
 * Exposes a read-only list of savable table-assay entries.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamPIMSTables
    {
        List<IAfamPIMSTableAssays> PIMSTableAssays { get; }
    }
}
