/*
 * A property as used in one table column: the property itself, an optional parameter (a component
 * name for compositions, a percent for distillation points), a calculation method and display
 * units, written to and read back from a stream by Save and Restore.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamPropertyInstance
    {
        string Description { get; }
        string Method { get; set; }
        /// <summary>
        /// Null for properties that take no parameter, so callers check it before reading a
        /// composition's component name.
        /// </summary>
        IAfamPropertyValue Parameter { get; }
        IAfamUnitValue ParameterUnitValue { get; set; }
        IAfamProperty Property { get; set; }
        void Restore(System.IO.Stream saveStream);
        void Save(System.IO.Stream saveStream, double dver = -1);
        IAfamUnitDimension UnitDimension { get; set; }
        string UnitDimensionName { get; set; }
        IAfamUnitValue UnitValue { get; set; }
        IAfamPropertyValue CreatePropertyValue();
    }
}
