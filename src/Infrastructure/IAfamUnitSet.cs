/*
 * A named set of units that picks one unit for each dimension, looked up by dimension name.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamUnitSet : IAfamObject
    {
        IAfamUnitValue GetUnitValueForDimension(string dimensionName);
        string Name { get; }
    }
}
