/*
 * Marker type for one cut's PIMS adjustment entry; readers cast it to the concrete class to reach
 * its check flag and adjustment value.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamPropertyCutTableInfo : IAfamObject
    {
    }
}
