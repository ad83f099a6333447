/*
 * A savable cut entry with new lower and upper boiling bounds as doubles, a cut code, a
 * temperature unit string and a pure-component flag.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutCrudesCutInfo : IAfamObject
    {
        bool IsPureComponent { get; set; }
        double NewFBP { get; set; }
        double NewIBP { get; set; }
        string PIMSCutCode { get; set; }
        string TemperatureUnit { get; set; }
    }
}
