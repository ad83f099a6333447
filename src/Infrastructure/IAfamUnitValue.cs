using System;
using System.Collections.Generic;
using System.IO;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamUnitValue
    {
        double ConvertSIToThis(double valueInSI);
        double ConvertToSI(double valueInThisUnit);
        string Name { get; set; }
        void Restore(Stream saveStream);
        void Save(Stream saveStream, double dver = -1.0);
    }
}
