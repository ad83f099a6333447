/*
 * A savable cut with name, component name, light basis and lower and upper temperatures, and it
 * can be compared with another cut for equality. The temperature objects have only getters, so
 * callers cannot replace them.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutDescription : IAfamObject, IEquatable<IAfamCutDescription>
    {
        string ComponentName { get; set; }
        string LightBasis { get; set; }
        IAfamPropertyValue LowerTemperature { get; }
        string Name { get; set; }
        IAfamPropertyValue UpperTemperature { get; }
        bool isHypo { get; }
    }
}
