/*
 * Gathers cut-crudes data as lists of fractionation, buy, crude-distribution, property-info and
 * setup entries plus a tower list, and saves to and restores from a Stream. The lists have only
 * getters, so callers change their contents but cannot replace them.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutCrudes
    {
        List<IAfamCutCrudesFracModelInfo> CrdFractionationList { get; }
        void Restore(Stream saveStream);
        void Save(Stream saveStream, double dver = -1);
        IAfamCutCrudesTowerList TowerList { get; }
        List<IAfamCutCrudesBuyTable> BuyTable { get; }
        List<IAfamCutCrudesCrdDistTable> CrdDistTable { get; }
        List<IAfamCutCrudesPropertyInfo> PropInfoList { get; }
        List<IAfamCutCrudesSetUp> SetupList { get; }
    }
}
