/*
 * Saves and restores itself and holds HeavyStreamInput, a properties-for-cuts table that can be
 * replaced as a whole.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutCrudesSCDCalibTowerInput
    {
        IAfamPropertiesForCutsTable HeavyStreamInput { get; set; }
        void Restore(Stream saveStream);
        void Save(Stream saveStream, double dver = -1.0);
    }
}
