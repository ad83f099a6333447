using System;
using System.Collections.Generic;
using System.IO;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutCrudesBuyTable
    {
        string PIMSAssayCode { get; set; }
        void Save(Stream saveStream, double dver = -1);
    }
}
