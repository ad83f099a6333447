/*
 * Groups per-assay advanced settings: an int CSV boiling-point option, two consistency switches
 * and a LightestGC string.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamAssayAdvSetting
    {
        int CSVBoilingPointOption { get; set; }
        bool IsPureCompConsistency { get; set; }
        string LightestGC { get; set; }
        bool IsColdPropertyConsistency { get; set; }
    }
}
