/*
 * Reactor results of molecular characterization: parallel arrays of component names and their
 * mass, mole and volume fractions, where a fraction array is null when the grid has no yields on
 * that basis.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IMCToMBReactorData
    {
        string[] MBComponentName { get; set; }
        double[] MBMassFractionComposition { get; set; }
        double[] MBMolFractionComposition { get; set; }
        double[] MBVolumeFractionComposition { get; set; }
        string[] SPCComponentName { get; set; }
    }
}
