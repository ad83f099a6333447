using System;
using System.Collections.Generic;
using System.IO;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutCrudesCutInfo
    {
        bool IsPureComponent { get; set; }
        double NewFBP { get; set; }
        double NewIBP { get; set; }
        string PIMSCutCode { get; set; }
        void Save(Stream saveStream, double dver = -1.0);
        string TemperatureUnit { get; set; }
    }
}
