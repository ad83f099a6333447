/*
 * Defines what an assay exposes: descriptive data, advanced settings, several property-by-cut
 * tables and boiling points. It also offers factories for cuts, tables and property instances, a
 * lookup of a property over the whole assay or a temperature range, a Guid and a settable name.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamAssay
    {
        IAfamAssayAdvSetting AdvSetting { get; }
        AfamAssayType AssayType { get; }
        IAfamPropertyValue BulkProperty(IAfamPropertyInstance property);
        IAfamPropertiesForCutsTable Characterization { get; }
        IAfamPropertiesForCutsTable ComponentData { get; }
        IAfamCutDescription CreateCut();
        IAfamPropertiesForCutsTable CreatePropertiesForCutsTable(string name);
        IAfamPropertyInstance CreatePropertyInstance(string propertyName);
        /// <summary>
        /// Takes the cut as a lower and upper temperature pair, while BulkProperty takes only the
        /// property.
        /// </summary>
        IAfamPropertyValue CutProperty(IAfamPropertyInstance property, double lowerTemperature, double upperTemperature);
        IAfamAssayDescription Description { get; }
        IAfamPropertiesForCutsTable DistillationData { get; }
        IAfamPropertyValue FinalBoilingPoint { get; }
        IAfamPropertyValue InitialBoilingPoint { get; }
        bool IsBackBlend { get; set; }
        bool IsFromRawCSV();
        IAfamPropertiesForCutsTable MergedRawData { get; }
        bool MolecularCharacterization { get; set; }
        string Name { get; set; }
        Dictionary<string, double> PureRefsysCompProps { get; set; }
        void ReCut(IAfamPropertiesForCutsTable target);
        IAfamPropertiesForCutsTable RefSYSPropertyTable { get; }
        IAfamPropertyList ReferencedProperties { get; }
        IAfamAssayRefsys RefsysFluidPkg { get; set; }
        bool RemoveUserProperty(string PropertyName);
        /// <summary>
        /// The Guid is read-only, so an assay keeps it even when its settable Name changes.
        /// </summary>
        Guid uuid { get; }
    }
}
