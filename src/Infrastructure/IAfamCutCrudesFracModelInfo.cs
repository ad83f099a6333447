using System;
using System.Collections.Generic;
using System.IO;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutCrudesFracModelInfo
    {
        string PIMSCutCode { get; set; }
        string PIMSCutDescription { get; set; }
        double SIBottom { get; set; }
        double SITop { get; set; }
        void Save(Stream saveStream, double dver = -1);
    }
}
