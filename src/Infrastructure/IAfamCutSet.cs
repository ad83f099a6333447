/*
 * An ordered set of cuts, reached by integer index, enumeration or IndexOf. It creates and removes
 * cuts and merges in another set.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutSet
    {
        IAfamCutDescription CreateCut();
        IEnumerable<IAfamCutDescription> Cuts { get; }
        int IndexOf(IAfamCutDescription cut);
        int Length { get; }
        void Merge(IAfamCutSet newSet);
        bool RemoveCut(IAfamCutDescription cut);
        IAfamCutDescription this[int i] { get; }
    }
}
