/*
 * A named dimension such as Temperature whose units are found by name.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamUnitDimension
    {
        IAfamUnitValue FindValue(string name);
        string Name { get; }
    }
}
