using System;
using System.Collections.Generic;
using System.IO;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutDescription : IEquatable<IAfamCutDescription>
    {
        string ComponentName { get; set; }
        string LightBasis { get; set; }
        IAfamPropertyValue LowerTemperature { get; }
        string Name { get; set; }
        void Save(Stream saveStream, double dver = -1);
        IAfamPropertyValue UpperTemperature { get; }
        bool isHypo { get; }
    }
}
