/*
 * A savable fractionation entry with a cut code, a description, and SITop and SIBottom doubles.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutCrudesFracModelInfo : IAfamObject
    {
        string PIMSCutCode { get; set; }
        string PIMSCutDescription { get; set; }
        double SIBottom { get; set; }
        double SITop { get; set; }
    }
}
