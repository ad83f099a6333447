/*
 * Exposes the towers only as an enumerable, with no member to add or remove one.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutCrudesTowerList
    {
        IEnumerable<IAfamCutCrudesTower> Towers { get; }
    }
}
