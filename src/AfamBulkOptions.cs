using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// Collection of table properties and their GUI options
    /// Code should use the physical table to determine which properties exist in the table, but will
    /// use this object to determine the option for properties when bulk generating a flow
    /// </summary>
    internal class AfamBulkOptions : IAfamBulkOptions
    {
        // Bulk Options are organized by properties rather than property instance in a dictionary:
        // The absence of an option means that default behavior should be used.
        private Dictionary<string, BulkOption> _propertyOptions;
        private IAfamAssay _assay;
        private RunMode _runMode;

        // This internal version number is used only in conjecture with the load/save routine.
        // This number doesn't necessarily align with the public DLL version number, but it
        // could, if we always updated the dll's version number when changing the save/load algorithm
        private const int _internalVersion = 0;        
        
        // When a property option doesn't exist in the dictionary, then use default behavior: 
        // PowerRun uses InputValue and PIMS uses both.
        public AfamBulkOptions(IAfamAssayTable assay, RunMode runMode) 
        {
            _assay = assay as IAfamAssay;
            _runMode = runMode;
            _propertyOptions = new Dictionary<string, BulkOption>();

            // If it's a back blend, then leave the dictionary empty. 
            if (((_assay.IsBackBlend == false) && (assay.namedRawDataCuts != null)) && (assay.namedRawDataCuts.Count > 0))
            {
                // Only the first named cut table is subscribed, and its add/remove events keep the
                // dictionary in step with the properties.
                var rawCutPropertiesTable = assay.namedRawDataCuts.First().Value as AfamPropertiesForCutsTable;

                SubscribeToUpdateEvent(rawCutPropertiesTable);
            }
        }

        // Copy constructor
        public AfamBulkOptions(IAfamAssayTable assay, RunMode runMode, AfamBulkOptions other)
        {
            _assay = assay as IAfamAssay;
            _runMode = runMode;
            _propertyOptions = new Dictionary<string, BulkOption>();

            // Option values are enums, so copying the entries yields a fully independent
            // dictionary.
            foreach (var kv in other._propertyOptions)
            {
                _propertyOptions.Add(kv.Key, kv.Value);
            }

            // The subscription goes to this assay's table, not the source's, so the copy follows
            // its own raw data from here on.
            if ((_assay.IsBackBlend == false) && (assay.namedRawDataCuts != null) && (assay.namedRawDataCuts.Count > 0))
            {
                var rawCutPropertiesTable = assay.namedRawDataCuts.First().Value as AfamPropertiesForCutsTable;
                SubscribeToUpdateEvent(rawCutPropertiesTable);
            }
        }

        // PONA properties all have a single option, since the table is wide when translated into
        // the front end. PIMS and Heat Balance models need all of the properties, so they are all
        // pooled together into one option
        private IList<string> _ponaList = new List<string>() { "ParaffinsByWt", "ParaffinsByVol", "NaphthenesByWt",
            "NaphthenesByVol", "AromByWt", "AromByVol", "OlefinsByWt", "OlefinsByVol" };
        private const string PONASTRING = "PONA";

        // Some Properties are always excluded in the bulk generation screen, since they are for
        // calculator quantitites or inputs that PIMS will not use
        private IList<string> _excludedList = new List<string>() { "CutYieldByWt", "CutYieldByVol", "CutYieldByMol",
            "MassComposition", "VolumeComposition", "MoleComposition", "CumulativeYieldByWt", "CumulativeYieldByVol",
            "LiquidDensity", "StdGasDensity", "SpecificVolume", "Distillation Mass @ X Pct", "Distillation Vol @ X Pct", 
            "Distillation Mole @ X Pct", "Distillation Mass @ Temp", "Distillation Vol @ Temp", "ThetaA", "ThetaB", 
            "CriticalTemperature", "CriticalPressure", "CriticalVolume", "CharacteristicVolume", "OmegaSRK", 
            "Accentricity", "Temperature", "Mass Percentage", "Volume Percentage", "ViscosityIndex",
            "RVPIndex", "CloudPointIndex", "PourPointIndex", "FlashPointIndex", "DieselIndex", "PenetrationIndex",
            "SmokePointIndex", "FreezePointIndex", "k1PNAViscosityParameter"};

        /// <summary>
        /// Generates the property options in the dictionary. 
        /// </summary>        
        internal void Initialize()
        {
            foreach (var propInst in _assay.MergedRawData.Properties.PropertyInstances)
            {
                // Only non-formula properties get an option. Options already present are kept, so
                // calling this again does not reset the user's choices.
                if (propInst.Property.IsFormula == false)
                {
                    AddProperty(propInst.Property.Name, GetDefaultOption(propInst.Property));
                }
            }
        }

        private void AddProperty(string name, BulkOption option)
        {
            // Figure out which property should be used in the dictionary:
            // PONA use a PONA wrapper name; everything in the excluded list
            // is supposed to be skipped.           
            name = DictionaryName(name);

            // Excluded properties shouldn't be added. 
            if (name == string.Empty) return;

            // The first option stored for a name wins. For PONA, this means the first member seen
            // sets the option for the whole group.
            if (!_propertyOptions.ContainsKey(name))
            {
                _propertyOptions.Add(name, option);
            }
        }

        /// <summary>
        /// An empty result marks an excluded name, which callers treat as "do not store". Any name
        /// that is not in the PONA list is returned unchanged.
        /// </summary>
        private string DictionaryName(string name)
        {
            if (_excludedList.Contains(name)) return string.Empty;
            if (_ponaList.Contains(name)) return PONASTRING;

            return name;
        }

        // If the property doesn't exist in the table (or an extended list), then default to PowerRun behavior
         private BulkOption GetDefaultOption(IAfamProperty prop)
        {
            // PIMS-only runs put every property, including the "both" group, under ByWholeCrude.
            if (_runMode == RunMode.RunPimsOnly)
            {
                return BulkOption.ByWholeCrude;
            }
            else
            {
                // With a null property the "both" checks cannot run, so the result is plain ByCut.
                if (prop != null)
                {
                    if (DefaultPIMSBoth(prop))
                    {
                        return BulkOption.ByCutAndWhole;
                    }
                }

                return BulkOption.ByCut;
                
            }
        }

        // These properties are in the "both" category
        private bool DefaultPIMSBoth(IAfamProperty prop)
        {
            // Stand Gravity
            if (prop.Name == "StdLiquidDensity") return true; 

            // Pour Point
            // Cloud Point
            // Freeze Point
            if ((prop.Name.Contains("PourPoint")) || (prop.Name.Contains("CloudPoint")) || (prop.Name.Contains("FreezePoint")))
                return true;

            // Sulfur, Chloride, Arsenic, Olefins, Mercaptan Sulfur, H2S, CO2, O2
            // Note: "ConradsonCarbonByWt" belongs to the contaminants group but is not in the "both" category.
            if ((prop.GroupName == "Contaminants") && (prop.Name != "ConradsonCarbonByWt"))
                return true;
            
            // If none of the above, the property is for input so default to by cut only:
            return false;
        }

        // Properties: access to dictionary
        public Dictionary<string, BulkOption> PropertyOptions
        {
            get { return _propertyOptions; }
        }

        public BulkOption GetPropertyOption(string propName)
        {
            // For the PONA,s, convert it to the special dictionary name
            if (_ponaList.Contains(propName)) propName = PONASTRING;

            // If this is a back blend, then we will always use the defaults. 
            if ((_assay.IsBackBlend == false) && (_propertyOptions.ContainsKey(propName)))
                return _propertyOptions[propName];

            // If it's not in the dictionary, then use default options
            var propInfo = AfamPropertyList.GetTable().Find(propName);
            return GetDefaultOption(propInfo);
        }

        /// <summary>
        /// Set all properties to be by whole crude
        /// </summary>
        public void SetPropsToWholeCrude()
        {
            // The key list is copied first because assigning through the indexer while enumerating
            // Keys would invalidate the enumerator.
            foreach (var key in _propertyOptions.Keys.ToList())
            {
                // Set dictionary directly, rather than going through the Add function
                _propertyOptions[key] = BulkOption.ByWholeCrude;
            }
        }

        // Set all properties to what the by Cut defaults would be
        public void SetPropsToByCut()
        {
            // We need to use defaults, which vary based on whether we're doing only PIMS, so softly set the run mode
            var org = _runMode;
            // GetDefaultOption returns ByWholeCrude for every property in RunPimsOnly mode, so the
            // mode is switched to reach the per-cut defaults and put back afterwards.
            _runMode = RunMode.RunPowerRunOnly;
            try
            {
                foreach (var key in _propertyOptions.Keys.ToList())
                {
                    // Need to get property name so we can get default
                    var prop = AfamPropertyList.GetTable().Find(key);
                    var newVal = GetDefaultOption(prop);
                    _propertyOptions[key] = newVal;
                }
                _runMode = org;
            }
            catch (Exception)
            {
                // An exception from the lookup or default logic is swallowed here after the run
                // mode is restored; keys already updated keep their new values.
                _runMode = org;
            }
        }

        /// <summary>
        /// Raw cut table has changed; check for addition/removal of properties
        /// </summary>
        /// <param name="inputTable"></param>
        public void SubscribeToUpdateEvent(AfamPropertiesForCutsTable inputTable)
        {
            inputTable.TableChanged += inputPropertiesChange;
        }

        private void inputPropertiesChange(object sender, TableChangedEventArgs e)
        {
            if (e.isPropEvent)
            {
                var sndr = (IAfamPropertiesForCutsTable)sender;
                var eArgs = e.PropEventArgs;

                // Was something added to the sender's property table? If so, the add it to the options
                if (eArgs.ChangeType == PropertyInstanceListChangeType.Add)
                {
                    // Formula properties never get an option, matching Initialize.
                    if (sndr.Properties[eArgs.NewIndex].Property.IsFormula)
                        return;

                    // AddProperty ignores names already present, so adding a second instance of a
                    // property, or another PONA member, leaves the existing option unchanged.
                    AddProperty(sndr.Properties[eArgs.NewIndex].Property.Name,
                        GetDefaultOption(sndr.Properties[eArgs.NewIndex].Property));
                }
                else if (eArgs.ChangeType == PropertyInstanceListChangeType.Remove)
                {
                    // if one of the dictionary properties has been removed, then... remove it from the dictionary
                    foreach (var name in _propertyOptions.Keys.ToList())
                    {
                        // The PONA key stands for eight separate properties, so it goes only once
                        // none of them has any instance left in the sender's table.
                        if (name == PONASTRING)
                        {
                            // if all of the pona list properties are 0, then remove the pona string...
                            var removeProp = true;
                            foreach (var ponaStr in _ponaList)
                            {
                                if (sndr.Properties.PropertyInstancesForProperty(ponaStr).Count() != 0)
                                {
                                    removeProp = false;
                                    break;
                                }
                            }
                            if (removeProp)
                                _propertyOptions.Remove(PONASTRING);
                        }
                        else
                        {
                            // Removal events are not tied to a particular name, so every key is
                            // checked against the table and dropped once it has no instances.
                            if (sndr.Properties.PropertyInstancesForProperty(name).Count() == 0)
                                _propertyOptions.Remove(name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates an ordered list of properties based upon the order in the merged raw data table
        /// </summary>
        /// <returns></returns>
        public IList<string> OrderedProperties()
        {
            // Callers receive null here, not an empty list, when there is no merged raw data.
            if (_assay.MergedRawData == null) return null;

            // Keys are matched through DictionaryName, so all PONA instances map to one "PONA"
            // entry, and Distinct keeps only its first position in the merged table's order. Keys
            // with no instance in the merged table are left out of the list.
            return _assay.MergedRawData.Properties.PropertyInstances
             .Join(_propertyOptions.Keys, propInst => DictionaryName(propInst.Property.Name), keyName => keyName, (propInst, keyName) => keyName)
             .Distinct()
             .ToList();
        }


        public void Save(System.IO.Stream saveStream, double dver = -1.0)
        {
            var binaryWriter = new BinaryWriter(saveStream);

            // Write out the internal version number
            binaryWriter.Write(_internalVersion);

            // Write out the number of properties in the dictionary:
            binaryWriter.Write(_propertyOptions.Count);

            // For each of the properties, write it out:
            foreach (var propertyOption in _propertyOptions)
            {
                // Each entry is the key as a length-prefixed string followed by the BulkOption as
                // an Int32; Restore reads them back in this same order.
                binaryWriter.Write(propertyOption.Key);
                binaryWriter.Write((int)propertyOption.Value);
            }
        }

        public void Restore(System.IO.Stream saveStream)
        {
            var binaryReader = new BinaryReader(saveStream);

            // The internal version is read but not otherwise used
            var internalVersion = binaryReader.ReadInt32();

            var bulkOptionCount = binaryReader.ReadInt32();
            for (int index = 0; index < bulkOptionCount; index++)
            {
                // Keys are fed back through AddProperty, so a restored name found in the excluded
                // list is dropped and a restored PONA member collapses to the single "PONA" key; a
                // key already present keeps its current option rather than the saved one.
                var key = binaryReader.ReadString();
                var option = (BulkOption)binaryReader.ReadInt32();

                // Add the property back in:
                AddProperty(key, option);
            }
        }
    }
}
