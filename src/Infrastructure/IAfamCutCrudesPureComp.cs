using System;
using System.Collections.Generic;
using System.IO;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutCrudesPureComp
    {
        string PIMSGCCode { get; set; }
        void Save(Stream saveStream, double dver = -1.0);
    }
}
