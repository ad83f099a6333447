/*
 * A tower with a settable name whose cut list is exposed only for reading.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutCrudesTower
    {
        IAfamCutCrudesTowerCutList CutList { get; }
        string Name { get; set; }
    }
}
