using System;
using System.Collections.Generic;
using System.IO;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutCrudesPropertyInfo
    {
        IAfamPropertyInstance AssayManagerPropInstance { get; set; }
        string PIMSPropertyCode { get; set; }
        void Save(Stream saveStream, double dver = -1.0);
    }
}
