/*
 * Describes a property definition: names and group, units and parameter units, estimation and
 * formula methods, mixing equation and parameters, output format, limits and class. Most members
 * are settable, but IsFormula, EstimationMethods, FormulaMethods and MixingParams are read-only.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamProperty
    {
        bool CanHaveGuidePoints { get; set; }
        IAfamUnitValue DefaultUnit { get; set; }
        string Description { get; set; }
        string EstimationMethod { get; set; }
        IEnumerable<String> EstimationMethods { get; }
        IEnumerable<string> FormulaMethods { get; }
        bool GenerateMicrocut { get; set; }
        string GroupName { get; set; }
        bool IsFormula { get; }
        bool IsPureProperty { get; set; }
        int MixingEquation { get; set; }
        List<double> MixingParams { get; }
        string Name { get; set; }
        string OutputFormat { get; set; }
        string ParameterName { get; set; }
        AfamValueType ParameterType { get; set; }
        /// <summary>
        /// ComponentClass, an alias, reads back as Component, which is 1.
        /// </summary>
        AfamPropertyClass PropertyClass { get; set; }
        string UnitDimensionName { get; set; }
        IAfamUnitDimension Units { get; set; }
        /// <summary>
        /// An int here, while the BlendUserRule methods of IAfamCalculateAssay take useEmpty as a
        /// bool.
        /// </summary>
        int UseEmpty { get; set; }
        string BlendingMethod { get; set; }
        double LowerLimit { get; set; }
        IAfamUnitDimension ParameterUnits { get; set; }
        double UpperLimit { get; set; }
    }
}
