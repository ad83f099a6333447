/*
 * Holds an assay's measured data as named cut tables plus one component table and one distillation
 * table, merges the cut tables into a single table on demand, and keeps guide-point tables and
 * bulk options alongside them. Change events from the cut tables rebuild the merged table and flag
 * the assay's statuses. Events from the component and distillation tables mirror parameterised
 * properties into the inherited micro table. All three handlers end by marking input as changed.
 * Save writes these parts to one binary stream in a fixed order and Restore reads them back and
 * resubscribes the handlers, while the hide and micro-cut methods replace the raw tables with
 * recut copies over generated temperature cuts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// Concrete assay that keeps its input as editable property-for-cut tables owned by this
    /// instance.
    /// </summary>
    class AfamAssayTable : AfamAssay, IAfamAssayTable
    {
        /// <summary>
        /// Format number Save writes for current-version targets; Restore reads the bulk options
        /// block only when the stored number is above 0.
        /// </summary>
        const int _internalVersion = 1;
        /// <summary>
        /// Maps specific target file versions to the format number Save writes for them; 33 is the
        /// only entry.
        /// </summary>
        static Dictionary<double, int> _versionMap = new Dictionary<double, int>{{33,0}};

        /// <summary>
        /// Combined view of the cut tables, built by CreateMergedTable and stored by Save behind a
        /// one-byte flag.
        /// </summary>
        private AfamPropertiesForCutsTable _mergedTable = null;
        private AfamPropertiesForCutsTable _componentTable = null;
        private AfamPropertiesForCutsTable _distillationTable = null;
        /// <summary>
        /// One shared delegate for raw_TableChanged, created lazily and reused for every cut table
        /// so the same instance can later be removed from each table with -=.
        /// </summary>
        private TableChangedEventHandler _tableChanged = null;

        /// <summary>
        /// Raw cut tables keyed by name; names stay unique because both create methods return null
        /// on a duplicate.
        /// </summary>
        private Dictionary<String, IAfamPropertiesForCutsTable> _cutTables = new Dictionary<string, IAfamPropertiesForCutsTable>();
        /// <summary>
        /// Guide Point by Property
        /// </summary>
        protected Dictionary<IAfamPropertyInstance, AfamGuidePointTable> _guidePointTables = new Dictionary<IAfamPropertyInstance, AfamGuidePointTable>();

        /// <summary>
        /// Marker value that RemoveInvalidCutandProp treats as an empty cell and clears.
        /// </summary>
        public const double FEMPTY = -32767;

        /// <summary>
        /// Created on first read of PropertyBulkOptions, or directly by the copy constructor and
        /// Restore.
        /// </summary>
        private AfamBulkOptions _bulkOptions = null;


        /// <summary>
        /// Starts with no merged, component or distillation table; each is built later, on first
        /// access or from restored data.
        /// </summary>
        public AfamAssayTable(string name, AfamCase afamCase, AfamAssayDescription desc)
            :base(name, afamCase, desc)
        {
            _mergedTable = null;
            _componentTable = null;
            _distillationTable = null;
            // _properties is inherited; it gets a fresh property list bound to this assay's case.
            _properties = new AfamPropertyList(_case);
        }

        /// <summary>
        /// Deep-copies each table from other with this assay as owner, then subscribes this
        /// instance's handlers; the par flag is only passed on to the base.
        /// </summary>
        public AfamAssayTable(AfamAssayTable other, string name, AfamAssayDescription desc, AfamCase afamCase, bool par = false)
            : base(other, name, desc, afamCase, par)
        {
            if (other._mergedTable == null)
            {
                _mergedTable = null;
            }
            else
            {
                _mergedTable = new AfamPropertiesForCutsTable(other._mergedTable, this, _case);
            }

            if (other._componentTable == null)
            {
                _componentTable = null;
            }
            else
            {
                _componentTable = new AfamPropertiesForCutsTable(other._componentTable, this, _case);
                // Subscribed to this instance's handler so edits to the copy update this assay's
                // micro table.
                _componentTable.TableChanged += new TableChangedEventHandler(componentTable_TableChanged);
            }

            if (other._distillationTable == null)
            {
                _distillationTable = null;
            }
            else
            {
                _distillationTable = new AfamPropertiesForCutsTable(other._distillationTable, this, _case);
                _distillationTable.TableChanged += new TableChangedEventHandler(distillationTable_TableChanged);
            }

            // The shared handler is made here only when a merged table and cut tables exist;
            // otherwise _tableChanged stays null, the += below adds nothing, and the copied cut
            // tables get their handler when CreateMergedTable first runs.
            if (_mergedTable != null && other._cutTables.Count > 0 && _tableChanged == null)
            {
                _tableChanged = new TableChangedEventHandler(raw_TableChanged);
            }

            foreach (KeyValuePair<String, IAfamPropertiesForCutsTable> de in other._cutTables)
            {
                AfamPropertiesForCutsTable rtn = new AfamPropertiesForCutsTable(de.Value as AfamPropertiesForCutsTable, this, _case);
                _cutTables.Add(de.Key, rtn);
                rtn.TableChanged += this._tableChanged;
            }

            // Guide-point tables are re-keyed by the copy's own Property, not by the source key.
            foreach (KeyValuePair<IAfamPropertyInstance, AfamGuidePointTable> de in other._guidePointTables)
            {
                AfamGuidePointTable rtn = new AfamGuidePointTable(_case, this, de.Value);
                _guidePointTables.Add(rtn.Property, rtn);
            }

            // Bulk options are always built from the source's options, so the copy never relies on
            // lazy creation.
            _bulkOptions = new AfamBulkOptions(this, _case.AAMRunMode, other.PropertyBulkOptions as AfamBulkOptions);
        }

        /// <summary>
        /// Explicit interface version: returns a new table owned by this assay without adding it to
        /// _cutTables; the name argument is not used.
        /// </summary>
        IAfamPropertiesForCutsTable IAfamAssayTable.CreatePropertiesForCutsTable(string name)
        {
            return new AfamPropertiesForCutsTable(_case, this);
        }



        /// <summary>
        /// Registers a named table without subscribing it to change events and without marking
        /// input changed; returns null if the name is taken.
        /// </summary>
        public IAfamPropertiesForCutsTable CreateRawDataTableNoChange(String name)
        {
            if (_cutTables.ContainsKey(name))
            {
                return null;
            }
            IAfamPropertiesForCutsTable rtn = new AfamPropertiesForCutsTable(_case, this);
            _cutTables.Add(name, rtn);
            return rtn;
        }


        /// <summary>
        /// Registers a named table and marks input changed; returns null and changes nothing if the
        /// name is already used.
        /// </summary>
        public override IAfamPropertiesForCutsTable CreateRawDataTable(String name)
        {
            if (_cutTables.ContainsKey(name))
            {
                return null;
            }
            AfamPropertiesForCutsTable rtn = new AfamPropertiesForCutsTable(_case, this);
            _cutTables.Add(name, rtn);
            //Add Table to Merged Table
            if (this._mergedTable != null)
            {
                // Subscription happens here only once a merged table exists; before that,
                // CreateMergedTable subscribes the tables it merges when it first builds the
                // merged table.
                if (_tableChanged == null)
                {
                    _tableChanged = new TableChangedEventHandler(raw_TableChanged);
                }
                rtn.TableChanged += _tableChanged;
            }
            //Add Mark Dirty for input change
            SetInputChanged();
            return rtn;
        }

        /// <summary>
        /// Rebuilds the merged table from the cut tables after any cut table changes, then flags
        /// the data statuses and the micro table.
        /// </summary>
        void raw_TableChanged(object sender, TableChangedEventArgs e)
        {
            // CreateMergedTable subscribes each merged cut table again, so every subscription is
            // removed first; without this a table would call the handler one more time after every
            // rebuild.
            if (_tableChanged != null)
            {
                foreach (IAfamPropertiesForCutsTable table in _cutTables.Values)
                {
                    (table as AfamPropertiesForCutsTable).TableChanged -= this._tableChanged;
                }
            }

            CreateMergedTable();

            // A status already at Processing is left untouched; any other status becomes
            // DataChanged. The three statuses are checked separately.
            if (_desc.Status != AfamAssayStatus.Processing)
                _desc.Status = AfamAssayStatus.DataChanged;
            if (_desc.CCStatus != AfamAssayStatus.Processing)
                _desc.CCStatus = AfamAssayStatus.DataChanged;
            if (_desc.MCStatus != AfamAssayStatus.Processing)
                _desc.MCStatus = AfamAssayStatus.DataChanged;

            // Refreshes the description's point counts from this assay after the merge.
            _desc.UpdateDetailNPoints(this);

            // Adding a parameterised micro-cut property or removing any property discards the
            // micro table instead of editing it in place.
            if (_microTable != null && e.isPropEvent)
            {
                IAfamPropertiesForCutsTable this_table = ((IAfamPropertiesForCutsTable)sender);
                PropertyInstanceListChangedEventArgs propE = e.PropEventArgs;
                if (propE.ChangeType == PropertyInstanceListChangeType.PropertiesItemAdded)
                {
                    int newIndex = propE.NewIndex;
                    IAfamPropertyInstance instance = this_table.Properties[newIndex];
                    IAfamProperty p = instance.Property;
                    if (p.GenerateMicrocut)
                    {
                        if (p.ParameterName != null)//bulk property
                        {
                            _microTable = null;
                        }
                    }
                }

                if (propE.ChangeType == PropertyInstanceListChangeType.Remove)
                {
                    _microTable = null;
                }
            }
            SetInputChanged();
        }

        /// <summary>
        /// Returns a new table owned by this assay; it is not registered in _cutTables and gets no
        /// change handler.
        /// </summary>
        public override IAfamPropertiesForCutsTable CreatePropertiesForCutsTable(String name)
        {
            return new AfamPropertiesForCutsTable(_case, this);
        }

        /// <summary>
        /// Built on first read from the current cut tables; later rebuilds happen in
        /// raw_TableChanged.
        /// </summary>
        public override IAfamPropertiesForCutsTable MergedRawData
        {
            get
            {
                if (_mergedTable == null)
                {
                    CreateMergedTable();
                }
                return _mergedTable;
            }
        }

        /// <summary>
        /// Returns the live dictionary rather than a copy.
        /// </summary>
        public override IDictionary<String, IAfamPropertiesForCutsTable> namedRawDataCuts
        {
            get { return _cutTables; }
        }

        /// <summary>
        /// Created empty on first read and subscribed to componentTable_TableChanged, so this
        /// getter never returns null.
        /// </summary>
        public override IAfamPropertiesForCutsTable ComponentData
        {
            get 
            {
                if (_componentTable == null)
                {
                    _componentTable = new AfamPropertiesForCutsTable(_case, this);
                    _componentTable.TableChanged += new TableChangedEventHandler(componentTable_TableChanged);
                }
                return _componentTable;
            }
        }

        /// <summary>
        /// Fresh options for the current run mode, filled with defaults by Initialize.
        /// </summary>
        private AfamBulkOptions CreateBulkOptions()
        {
            AfamBulkOptions newOps = new AfamBulkOptions(this, _case.AAMRunMode);
            newOps.Initialize();
            return newOps;
        }

        public override IAfamBulkOptions PropertyBulkOptions
        {
            get 
            {
                if (_bulkOptions == null)
                {
                    // Because creation is lazy, an assay that never reads this property saves a
                    // false bulk flag.
                    _bulkOptions = CreateBulkOptions();
                }
                return _bulkOptions; 
            }
        }

        /// <summary>
        /// Replaces the component table with a copy of the given table and subscribes the copy; the
        /// previous table keeps any handler it had.
        /// </summary>
        public override void OverWriteComponentInput(IAfamPropertiesForCutsTable table)
        {
            _componentTable = new AfamPropertiesForCutsTable(table as AfamPropertiesForCutsTable, this, _case);
            _componentTable.TableChanged += new TableChangedEventHandler(componentTable_TableChanged);
        }

        /// <summary>
        /// Keeps the micro table in step with component-table edits for parameterised properties,
        /// copying SI or text values; other value types create the micro instance without copying a
        /// value.
        /// </summary>
        void componentTable_TableChanged(object sender, TableChangedEventArgs e)
        {
            if (_microTable != null && e.isPropEvent)
            {
                IAfamPropertiesForCutsTable this_table = ((IAfamPropertiesForCutsTable)sender);
                PropertyInstanceListChangedEventArgs propE = e.PropEventArgs;
                if (propE.ChangeType == PropertyInstanceListChangeType.PropertiesItemAdded)
                {
                    int newIndex = propE.NewIndex;
                    IAfamPropertyInstance instance = this_table.Properties[newIndex];
                    IAfamProperty p = instance.Property;
                    if (p.GenerateMicrocut)
                    {
                        if (p.ParameterName != null)//bulk property
                        {
                            if(instance.Parameter.VType != AfamValueType.NOVALUE)
                            {
                                IAfamPropertyInstance newProp = _microTable.Properties.CreatePropertyInstance(p.Name);
                                if (instance.Parameter.VType == AfamValueType.SIValue)
                                {
                                    newProp.Parameter.ValueSI = instance.Parameter.ValueSI;
                                }
                                if (instance.Parameter.VType == AfamValueType.Text)
                                {
                                    newProp.Parameter.StringValue = instance.Parameter.StringValue;
                                }
                            }
                        }
                    }
                }
                else if (propE.ChangeType == PropertyInstanceListChangeType.Change)
                {
                    // On a change, the instance at OldIndex is added to the micro table only when
                    // it has a value and IndexOf finds no entry for it there.
                    int oldIndex = propE.OldIndex;
                    IAfamPropertyInstance instance = this_table.Properties[oldIndex];
                    if (instance.Parameter.VType != AfamValueType.NOVALUE && _microTable.Properties.IndexOf(instance) == -1)
                    {
                        IAfamPropertyInstance newProp = _microTable.Properties.CreatePropertyInstance(instance.Property.Name);
                        if (instance.Parameter.VType == AfamValueType.SIValue)
                        {
                            newProp.Parameter.ValueSI = instance.Parameter.ValueSI;
                        }
                        if (instance.Parameter.VType == AfamValueType.Text)
                        {
                            newProp.Parameter.StringValue = instance.Parameter.StringValue;
                        }
                    }
                }
                else if (propE.ChangeType == PropertyInstanceListChangeType.Remove)
                {
                    // A removal takes the matching instance out of the micro table.
                    int oldIndex = propE.OldIndex;
                    IAfamPropertyInstance instance = this_table.Properties[oldIndex];
                    _microTable.Properties.RemovePropertyInstance(instance);

                }
            }
            SetInputChanged();
        }

        /// <summary>
        /// Created empty on first read and subscribed to distillationTable_TableChanged, so this
        /// getter never returns null.
        /// </summary>
        public override IAfamPropertiesForCutsTable DistillationData
        {
            get 
            {
                if (_distillationTable == null)
                {
                    _distillationTable = new AfamPropertiesForCutsTable(_case, this);
                    _distillationTable.TableChanged += new TableChangedEventHandler(distillationTable_TableChanged);
                }
                return _distillationTable; 
            }
        }


        /// <summary>
        /// Mirrors distillation-table edits into the micro table: an added parameterised micro-cut
        /// property is copied with its SI value, and a removal deletes the instance.
        /// </summary>
        void distillationTable_TableChanged(object sender, TableChangedEventArgs e)
        {
            if (_microTable != null && e.isPropEvent)
            {
                IAfamPropertiesForCutsTable this_table = ((IAfamPropertiesForCutsTable)sender);
                PropertyInstanceListChangedEventArgs propE = e.PropEventArgs;
                if (propE.ChangeType == PropertyInstanceListChangeType.PropertiesItemAdded)
                {
                    int newIndex = propE.NewIndex;
                    IAfamPropertyInstance instance = this_table.Properties[newIndex];
                    IAfamProperty p = instance.Property;
                    if (p.GenerateMicrocut)
                    {
                        if (p.ParameterName != null)//distillation property
                        {
                            // The SI value is copied whatever the parameter's value type.
                            IAfamPropertyInstance newProp = _microTable.Properties.CreatePropertyInstance(p.Name);
                            newProp.Parameter.ValueSI = instance.Parameter.ValueSI;
                        }
                    }
                }

                if (propE.ChangeType == PropertyInstanceListChangeType.Remove)
                {
                    int oldIndex = propE.OldIndex;
                    IAfamPropertyInstance instance = this_table.Properties[oldIndex];
                    _microTable.Properties.RemovePropertyInstance(instance);

                }
            }
            SetInputChanged();
        }

        /// <summary>
        /// Looks up the given table by uuid among the cut, component and distillation tables; a
        /// match marks input changed, and a table that matches none falls through to
        /// SetDirty(false).
        /// </summary>
        public override void SetDirty(AfamPropertiesForCutsTable table)
        {
                foreach (IAfamPropertiesForCutsTable ppTable in _cutTables.Values)
                {
                    if ((ppTable as AfamPropertiesForCutsTable).uuid == table.uuid)
                    {
                        SetInputChanged();
                        return;
                    }
                }
                if (_componentTable != null && _componentTable.uuid == table.uuid)
                {
                    SetInputChanged();
                    return;
                }
                if (_distillationTable != null && _distillationTable.uuid == table.uuid)
                {
                    SetInputChanged();
                    return;
                }
            
            SetDirty(false);
        }

        
        /// <returns>return null if fail</returns>
        public override IAfamGuidePointTable GuidePointForProperty(IAfamPropertyInstance property)
        {
            // Guide-point tables are created on first use; see GenerateGuidePoints for when that
            // step is skipped.
            GenerateGuidePoints();

            AfamPropertyInstance ipp = (AfamPropertyInstance)property;
            // Matches keys with CompareTo rather than a dictionary lookup, so an equal but
            // separate instance still finds its table; no match returns null.
            foreach (KeyValuePair<IAfamPropertyInstance, AfamGuidePointTable> de in _guidePointTables)
            {
                AfamPropertyInstance cmp2 = (AfamPropertyInstance)de.Key;
                if (ipp.CompareTo(cmp2) == 0)
                {
                    return de.Value;
                }
            }
            return null;
        }

        public override void CreateCharacterizationTable()
        {
            if (MergedRawData != null)
            {
                // Reading MergedRawData builds _mergedTable if it is missing, so the copy below
                // sees the rebuilt table. It can still be null when there are no cut tables to
                // merge.
                _characterizationTable = new AfamPropertiesForCutsTable(_mergedTable);
            }
            base.CreateCharacterizationTable();
        }

        public override void CreateCharacterizedComponents()
        {
            // Reading ComponentData creates an empty component table if none exists, so this
            // branch always runs and the characterized copy is taken from _componentTable.
            if (ComponentData != null)
            {
                _characterizedComponents = new AfamPropertiesForCutsTable(_componentTable);
            }
            base.CreateCharacterizedComponents();
        }

        public override void CreateCharacterizedDistillation()
        {
            // Reading DistillationData creates an empty distillation table if none exists, so this
            // branch always runs and the copy is taken from _distillationTable.
            if (DistillationData != null)
            {
                _characterizedDistillation = new AfamPropertiesForCutsTable(_distillationTable);
            }
            base.CreateCharacterizedDistillation();
        }

        /// <summary>
        /// When a property is modified
        /// </summary>
        /// <param name="propertyName"></param>
        protected override void UpdatePropertyInstanceUnits(string propertyName)
        {
            // After the base update, every instance of the named property in the distillation,
            // component and cut tables loses its unit value.
            base.UpdatePropertyInstanceUnits(propertyName);

            if (_distillationTable != null)
            {
                IEnumerable<IAfamPropertyInstance> instances = _distillationTable.Properties.PropertyInstancesForProperty(propertyName);
                foreach (IAfamPropertyInstance pi in instances)
                {
                    if (pi.UnitValue!=null)
                    pi.UnitValue = null;
                }
            }
            if (_componentTable != null)
            {
                IEnumerable<IAfamPropertyInstance> instances = _componentTable.Properties.PropertyInstancesForProperty(propertyName);
                foreach (IAfamPropertyInstance pi in instances)
                {
                    if (pi.UnitValue != null)
                        pi.UnitValue = null;
                }
            }
            foreach (IAfamPropertiesForCutsTable cTable in _cutTables.Values)
            {
                IEnumerable<IAfamPropertyInstance> instances = cTable.Properties.PropertyInstancesForProperty(propertyName);
                foreach (IAfamPropertyInstance pi in instances)
                {
                    if (pi.UnitValue != null)
                        pi.UnitValue = null;
                }
            }
            // Guide-point keys are checked whatever their property; when a key had a unit value,
            // both it and its table's own Property are cleared.
            foreach (KeyValuePair<IAfamPropertyInstance, AfamGuidePointTable> de in _guidePointTables)
            {
                IAfamPropertyInstance pgp = de.Key;
                if (pgp.UnitValue != null)
                {
                    pgp.UnitValue = null;
                    pgp = de.Value.Property;
                    if (pgp.UnitValue != null)
                    {
                        pgp.UnitValue = null;
                    }
                }
            }
        } // void UpdatePropertyInstanceUnits

        #region SAVE & RESTORE
        /// <summary>
        /// Layout: an int 0, the base block, the format version, a bool flag and the merged table,
        /// the cut count with each name and table, the guide-point count with each key and table,
        /// Int32 flags with the component and distillation tables, then a bool flag and the bulk
        /// options unless the target is below 34.
        /// </summary>
        public override void Save(Stream saveStream, double dver = -1)
        {
            // The writer is not disposed, so the caller's stream stays open; nested Save calls
            // write straight to the same stream.
            BinaryWriter sw = new BinaryWriter(saveStream);
            sw.Write(0);
            // Flush before each nested Save so this writer's bytes reach the stream ahead of the
            // nested object's bytes.
            sw.Flush();
            base.Save(saveStream, dver);

            // dver is the target file version. -1 means current. A dver found in _versionMap
            // writes the mapped version (33 maps to 0), any other dver below 34 writes 0, and
            // any other dver writes _internalVersion. Restore reads bulk options only when this
            // number is above 0.
            if(dver > -1)
            {
                if(_versionMap.ContainsKey(dver))
                {
                    sw.Write(_versionMap[dver]);
                }
                else
                {
                    sw.Write(dver < 34 ? 0 : _internalVersion);
                }
            }
            else
            {
                sw.Write(_internalVersion);
            }

            // The version goes out before any table so Restore can read it first.
            sw.Flush();

            // The merged-table flag is a one-byte bool, unlike the Int32 flags used for the
            // component and distillation tables.
            if (_mergedTable == null)
            {
                sw.Write(false);
            }
            else
            {
                sw.Write(true);
                _mergedTable.Save(saveStream, dver);
            }

            sw.Write(_cutTables.Count);
            foreach (KeyValuePair<String, IAfamPropertiesForCutsTable> de in _cutTables)
            {
                // The name is written length-prefixed, and ReadString in Restore reads it back.
                sw.Write(de.Key);
                sw.Flush();
                ((IAfamObject)de.Value).Save(saveStream, dver);
                sw.Flush();
            }

            sw.Write(_guidePointTables.Count);
            sw.Flush();
            foreach (KeyValuePair<IAfamPropertyInstance, AfamGuidePointTable> de in _guidePointTables)
            {
                ((IAfamObject)de.Key).Save(saveStream, dver);
                sw.Flush();
                de.Value.Save(saveStream, dver);
                sw.Flush();
            }

            //Save the Component Table

            if (_componentTable == null)
            {
                // Written as Int32 0 or 1, which Restore reads back with ReadInt32.
                sw.Write(0); //false
            }
            else
            {
                sw.Write(1);// true
                sw.Flush();
                _componentTable.Save(saveStream,dver);
            }

            //Save the Distillation Table
            if (_distillationTable == null)
            {
                sw.Write(0); //false
            }
            else
            {
                sw.Write(1);// true
                sw.Flush();
                _distillationTable.Save(saveStream, dver);
            }

            // Targets below version 34 stop here with no bulk options block. They are written with
            // version 0, and Restore only reads the flag when the version is above 0.
            if (dver > -1 && dver < 34)
                return;

            //Save the Property Bulk Options
            sw.Flush();
            // _bulkOptions can still be null here if PropertyBulkOptions was never read, and then
            // only the false flag is written.
            sw.Write(_bulkOptions != null);
            if (_bulkOptions != null)
            {
                _bulkOptions.Save(saveStream, dver);
            }
        }


        /// <summary>
        /// Reads the base block, the format version, then the merged, cut, guide-point, component
        /// and distillation tables in that order, resubscribing each handler, and finally sets up
        /// bulk options.
        /// </summary>
        public override void Restore(Stream saveStream)
        {
            int nCutTables ;
            string nm;


            BinaryReader ios = new BinaryReader(saveStream);
            base.Restore(saveStream);
            // ver decides below whether a bulk options block follows.
            int ver= ios.ReadInt32();

            if (ios.ReadBoolean())
            {
                _mergedTable = new AfamPropertiesForCutsTable(_case, this);
                _mergedTable.Restore(saveStream);
            }
            else
            {
                _mergedTable = null;
            }

            nCutTables = ios.ReadInt32();
            // Each restored cut table is subscribed to the shared raw handler, which is created
            // for the first table; with no cut tables _tableChanged stays as it was.
            for (int i = 0; i < nCutTables; ++i)
            {
                nm = ios.ReadString();
                AfamPropertiesForCutsTable tbl = new AfamPropertiesForCutsTable(_case, this);
                tbl.Restore(saveStream);
                _cutTables.Add(nm, tbl);

                if (_tableChanged == null)
                {
                    _tableChanged = new TableChangedEventHandler(raw_TableChanged);
                }
                tbl.TableChanged += this._tableChanged;
            }

            // nCutTables is reused here as the guide-point count.
            nCutTables = ios.ReadInt32();
            for (int i = 0; i < nCutTables; ++i)
            {
                AfamPropertyInstance ioApp = new AfamPropertyInstance(_case, this);
                ioApp.Restore(saveStream);
                // The guide-point table is built around the restored key and then reads its own
                // data.
                AfamGuidePointTable iop = new AfamGuidePointTable(_case, this, ioApp);
                iop.Restore(saveStream);
                _guidePointTables.Add(ioApp, iop);
            }

            //Restore the Component Table

            nCutTables = ios.ReadInt32();
            // Any non-zero Int32 means a component table follows.
            if (nCutTables == 0)
            {
                _componentTable = null;
            }
            else
            {
                _componentTable = new AfamPropertiesForCutsTable(_case, this);
                _componentTable.Restore(saveStream);
                _componentTable.TableChanged += new TableChangedEventHandler(componentTable_TableChanged);
            }

            //Restore the Distillation Table
            nCutTables = ios.ReadInt32();
            if (nCutTables == 0)
            {
                _distillationTable = null;
            }
            else
            {
                _distillationTable = new AfamPropertiesForCutsTable(_case, this);
                _distillationTable.Restore(saveStream);
                _distillationTable.TableChanged += new TableChangedEventHandler(distillationTable_TableChanged);
            }

            // Bulk options are always recreated. They are restored when ver is above 0 and the
            // stored flag is true, and otherwise filled with defaults as CreateBulkOptions would.
            _bulkOptions = new AfamBulkOptions(this, _case.AAMRunMode);

            if (ver > 0)
            {
                if (ios.ReadBoolean())// is not null
                {
                    _bulkOptions.Restore(saveStream);
                }
                else
                {
                    _bulkOptions.Initialize();
                }
            }
            else
            {
                _bulkOptions.Initialize();
            }
        }
        #endregion

        #region PRIVATE METHODS
        /// <summary>
        /// Generates the guide points for all the assays for real and virtual type properties
        /// </summary>
        private void GenerateGuidePoints()
        {
            //Generate the Guide Points once, but not while the assay is being processed
            if ((_guidePointTables.Count > 0) || (_desc.Status == AfamAssayStatus.Processing))
            {
                return;
            }

            // One guide-point table per global property that CanHaveGuidePoints and has no
            // ParameterName; if none qualify, the count stays 0 and the scan repeats on the next
            // call.
            foreach (IAfamProperty iap in AfamPropertyList.GetTable().Properties)
            {
                if (iap.CanHaveGuidePoints && iap.ParameterName == null)
                {
                    AfamPropertyInstance api = new AfamPropertyInstance(_case, this, null, iap.Name);
                    AfamGuidePointTable agpt = new AfamGuidePointTable(_case, this, api);
                    this._guidePointTables.Add(api, agpt);
                }
            }

            // Reached only when the early return above was not taken.
            SetDirty();
        }

        /// <summary>
        /// Create the new merged table
        /// </summary>
        private void CreateMergedTable()
        {

            // Reuses the existing merged table through Reset rather than replacing it, so a caller
            // holding the MergedRawData object sees the rebuilt content.
            if (_mergedTable == null)
            {
                _mergedTable = new AfamPropertiesForCutsTable(_case, this);
            }
            else
            {
                _mergedTable.Reset();
            }

            foreach (String nm in _cutTables.Keys)
            {
                // These two keys stay registered but are never merged and are not resubscribed
                // here.
                if (nm == "InputByCSV" || nm == "InputGCByCSV")
                {
                    continue;
                }
                IAfamPropertiesForCutsTable tbl = _cutTables[nm];
                AfamPropertiesForCutsTable rtbl = tbl as AfamPropertiesForCutsTable;
                // Each merged table is subscribed here; raw_TableChanged removes these
                // subscriptions before calling this method so they do not pile up.
                if (_tableChanged == null)
                {
                    _tableChanged = new TableChangedEventHandler(raw_TableChanged);
                }
                rtbl.TableChanged += this._tableChanged;
                _mergedTable.Merge(tbl);
            }
        }

        private void UpdateMergedTable(IAfamPropertiesForCutsTable newTable)
        {
            if (_mergedTable == null)
            {
                return;
            }
            _mergedTable.Merge(newTable);
            SetInputChanged();
        }

        #region Hide Raw Data
        /// <summary>
        /// Replaces raw data with recut copies over generated cuts before the base class runs its
        /// own step.
        /// </summary>
        public override void HideRawData()
        {
            HideRawDataNew();

            base.HideRawData();
        }

        private void HideRawDataOld()
        {
            IAfamCutSet ics = new AfamCutSet("Library Cuts", _case, this);
            IAfamCutDescription openEndedCut = ics.CreateCut();
            openEndedCut.Name = "Whole Crude";
            openEndedCut.LowerTemperature.ValueSI = -12345;
            openEndedCut.UpperTemperature.ValueSI = 12345;

            IAfamCutDescription cut = ics.CreateCut();
            cut.Name = "Off Gases";
            cut.LowerTemperature.ValueSI = -12345;
            cut.UpperTemperature.ValueSI = 70;

            cut = ics.CreateCut();
            cut.Name = "Light Naphtha";
            cut.LowerTemperature.ValueSI = 70;
            cut.UpperTemperature.ValueSI = 110;

            cut = ics.CreateCut();
            cut.Name = "Heavy Naphtha";
            cut.LowerTemperature.ValueSI = 110;
            cut.UpperTemperature.ValueSI = 221.1;

            cut = ics.CreateCut();
            cut.Name = "Light Distillate";
            cut.LowerTemperature.ValueSI = 221.1;
            cut.UpperTemperature.ValueSI = 304.4;

            cut = ics.CreateCut();
            cut.Name = "Heavy Distillate";
            cut.LowerTemperature.ValueSI = 304.4;
            cut.UpperTemperature.ValueSI = 371.1;

            cut = ics.CreateCut();
            cut.Name = "Gas Oil";
            cut.LowerTemperature.ValueSI = 371.1;
            cut.UpperTemperature.ValueSI = 537.8;

            openEndedCut = ics.CreateCut();
            openEndedCut.Name = "Residue";
            openEndedCut.LowerTemperature.ValueSI = 537.8;
            openEndedCut.UpperTemperature.ValueSI = 12345;

            CopyToMerged(ics);
        }

        /// <summary>
        /// Builds a cut set of one Whole Crude cut plus numbered cuts spanning the assay's IBP to
        /// FBP, then recuts the data onto it with CopyToMerged.
        /// </summary>
        private void HideRawDataNew()
        {
            IAfamCutSet ics = new AfamCutSet("Library Cuts", _case, this);
            IAfamCutDescription wholeCrudeCut = ics.CreateCut();
            wholeCrudeCut.Name = "Whole Crude";
            // IBP and FBP come from the inherited _ibp and _fbp values in SI units.
            double assayIBP = _ibp.ValueSI;
            double assayFBP = _fbp.ValueSI;
            wholeCrudeCut.LowerTemperature.ValueSI = -12345;
            wholeCrudeCut.UpperTemperature.ValueSI = 12345;

            // dibp rounds IBP up: below 36 it is 36, strictly between 36 and 100 it goes up to the
            // next 10, and strictly between 100 and 1000 it goes up to the next 100. At exactly
            // 36, exactly 100, or 1000 and above it stays -273.15.
            double dibp = -273.15;
            if (assayIBP < 36)
            {
                dibp = 36;
            }
            else if (36 < assayIBP && assayIBP < 100)
            {
                dibp = Math.Ceiling(assayIBP / 10) * 10;
            }
            else if (100 < assayIBP && assayIBP < 1000)
            {
                dibp = Math.Ceiling(assayIBP / 100) * 100;
            }

            // dfbp rounds FBP down: below 2000 to a multiple of 100, strictly between 2000 and
            // 10000 to a multiple of 1000, above 10000 to a multiple of 10000; exactly 2000 or
            // 10000 keeps 2000.
            double dfbp = 2000;
            if (assayFBP < 2000)
            {
                dfbp = Math.Floor(assayFBP / 100) * 100;
            }
            else if (2000 < assayFBP && assayFBP < 10000)
            {
                dfbp = Math.Floor(assayFBP / 1000) * 1000;
            }
            else if (assayFBP > 10000)
            {
                dfbp = Math.Floor(assayFBP / 10000) * 10000;
            }

            // N is the number of equal-width cuts between the rounded IBP and FBP.
            int N = 17;

            double a = 40; 

            if (assayIBP > 36)
            {
                a = dibp;
            }

            // Example: IBP 55 and FBP 650 give dibp 60, dfbp 600, a 60 and step (600 - 60) / 17,
            // about 31.76.
            double step = (dfbp - a) / N;

            List<double> lowL = new List<double>();
            List<double> highL = new List<double>();


            // The first cut ends at 40 when IBP is below 36 and at dibp otherwise, and the N equal
            // cuts start from that same point.
            if (assayIBP < 36)
            {
                lowL.Add(-12345);
                highL.Add(40);
                for (int i = 0; i < N; i++)
                {
                    double low = 40 + i * step;
                    double high = 40 + (i + 1) * step;

                    lowL.Add(low);
                    highL.Add(high);
                }

                // When FBP exceeds dfbp by more than 50, the top is split into a 50-wide cut and
                // an open cut above it; otherwise one cut covers dfbp upward.
                if ((assayFBP - dfbp) > 50)
                {
                    lowL.Add(dfbp);
                    highL.Add(dfbp + 50);
                    lowL.Add(dfbp + 50);
                    highL.Add(12345);
                }
                else
                {
                    lowL.Add(dfbp);
                    highL.Add(12345);
                }
            }
            else
            {
                lowL.Add(-12345);
                highL.Add(dibp);
                for (int i = 0; i < N; i++)
                {
                    double low = dibp + i * step;
                    double high = dibp + (i + 1) * step;

                    lowL.Add(low);
                    highL.Add(high);
                }

                // For IBP 55 and FBP 650 the gap is exactly 50, so one cut runs from 600 upward,
                // giving Cut1 below 60, Cut2 to Cut18 from 60 to 600, and Cut19 above 600.
                if ((assayFBP - dfbp) > 50)
                {
                    lowL.Add(dfbp);
                    highL.Add(dfbp + 50);
                    lowL.Add(dfbp + 50);
                    highL.Add(12345);
                }
                else
                {
                    lowL.Add(dfbp);
                    highL.Add(12345);
                }
            }

            // Cuts are named Cut1, Cut2 and so on in list order, after the Whole Crude cut already
            // in the set.
            int total = lowL.Count();

            for (int i = 0; i < total; i++)

            {
                IAfamCutDescription id = ics.CreateCut();
                double low = lowL[i];
                double high = highL[i];
                id.Name = "Cut" + (i + 1).ToString();
                id.LowerTemperature.ValueSI = low;
                id.UpperTemperature.ValueSI = high;
            }

            CopyToMerged(ics);
        }
        #endregion

        #region Use Valid Micro-Cut

        /// <summary>
        /// Same rounding as HideRawDataNew but with 20 equal cuts, and the outermost cuts end at
        /// the actual IBP and FBP instead of fixed bounds; CopyAllTable then recuts every table
        /// onto this set before the base step.
        /// </summary>
        public override void ShowValidMicroCutData(double assayIBP, double assayFBP)
        {
            IAfamCutSet ics = new AfamCutSet("HYSYSLib Cuts", _case, this);

            double dibp = -273.15;
            if (assayIBP < 36)
            {
                dibp = 36;
            }
            else if (36 < assayIBP && assayIBP < 100)
            {
                dibp = Math.Ceiling(assayIBP / 10) * 10;
            }
            else if (100 < assayIBP && assayIBP < 1000)
            {
                dibp = Math.Ceiling(assayIBP / 100) * 100;
            }

            double dfbp = 2000;
            if (assayFBP < 2000)
            {
                dfbp = Math.Floor(assayFBP / 100) * 100;
            }
            else if (2000 < assayFBP && assayFBP < 10000)
            {
                dfbp = Math.Floor(assayFBP / 1000) * 1000;
            }
            else if (assayFBP > 10000)
            {
                dfbp = Math.Floor(assayFBP / 10000) * 10000;
            }

            int N = 20;

            double a = 40;

            if (assayIBP > 36)
            {
                a = dibp;
            }

            // Example: IBP 20 and FBP 780 give dibp 36, dfbp 700, a 40 and step (700 - 40) / 20 =
            // 33.
            double step = (dfbp - a) / N;

            List<double> lowL = new List<double>();
            List<double> highL = new List<double>();


            // With IBP below 36 the first cut runs from IBP to 40. For IBP 20 and FBP 780, Cut1 is
            // 20 to 40 and Cut2 to Cut21 step by 33 from 40 to 700. Since 780 - 700 = 80 exceeds
            // 50, Cut22 is 700 to 750 and Cut23 is 750 to 780.
            if (assayIBP < 36)
            {
                lowL.Add(assayIBP);
                highL.Add(40);
                for (int i = 0; i < N; i++)
                {
                    double low = 40 + i * step;
                    double high = 40 + (i + 1) * step;

                    lowL.Add(low);
                    highL.Add(high);
                }

                if ((assayFBP - dfbp) > 50)
                {
                    lowL.Add(dfbp);
                    highL.Add(dfbp + 50);
                    lowL.Add(dfbp + 50);
                    highL.Add(assayFBP);
                }
                else
                {
                    lowL.Add(dfbp);
                    highL.Add(assayFBP);
                }
            }
            else
            {
                lowL.Add(assayIBP);
                highL.Add(dibp);
                for (int i = 0; i < N; i++)
                {
                    double low = dibp + i * step;
                    double high = dibp + (i + 1) * step;

                    lowL.Add(low);
                    highL.Add(high);
                }

                if ((assayFBP - dfbp) > 50)
                {
                    lowL.Add(dfbp);
                    highL.Add(dfbp + 50);
                    lowL.Add(dfbp + 50);
                    highL.Add(assayFBP);
                }
                else
                {
                    lowL.Add(dfbp);
                    highL.Add(assayFBP);
                }
            }

            int total = lowL.Count();

            for (int i = 0; i < total; i++)

            {
                IAfamCutDescription id = ics.CreateCut();
                double low = lowL[i];
                double high = highL[i];
                id.Name = "Cut" + (i + 1).ToString();
                id.LowerTemperature.ValueSI = low;
                id.UpperTemperature.ValueSI = high;
            }

            // CopyAllTable recuts the component and distillation data onto these same cuts as
            // well.
            CopyAllTable(ics);
            base.ShowValidMicroCutData(assayIBP, assayFBP);
        }

        #endregion
        /// <summary>
        /// Replaces all raw tables with recut versions: characterized input goes over the given
        /// cuts, and characterized component and distillation data go over one whole-range cut,
        /// each cleaned by RemoveInvalidCutandProp.
        /// </summary>
        private void CopyToMerged(IAfamCutSet cuts)
        {
            // All earlier cut tables are dropped; at most an Input table is registered again
            // below.
            _cutTables = new Dictionary<string, IAfamPropertiesForCutsTable>();

            //deal with input
            String genMicroByWt;
            String genDGByWt;
            // With characterized data, the merged table and the Input cut table each get a copy of
            // the recut result; without it the merged table is cleared.
            if (_characterizationTable != null)
            {
                AfamPropertiesForCutsTable recut = new AfamPropertiesForCutsTable(_case, this);
                recut.Properties.Merge(_characterizationTable.Properties);
                recut.Cuts.Merge(cuts);
                // Order matters: unit values are cleared before ReCut, and invalid cuts are
                // removed from the recut result before it is copied out.
                this.RemovePropertyInstanceUnitValue(recut);
                this.ReCut(recut);
                this.RemoveInvalidCutandProp(recut, cuts);
                this._mergedTable = new AfamPropertiesForCutsTable(_case, this);
                _mergedTable.MergeAndOverwrite(recut);
                AfamPropertiesForCutsTable inputTable = new AfamPropertiesForCutsTable(_case, this);
                inputTable.MergeAndOverwrite(recut);
                inputTable.TableChanged += this._tableChanged;
                _cutTables.Add("Input", inputTable);

                // The recut table replaces the characterization table, so a later call recuts from
                // already cleaned data.
                this._characterizationTable = recut;
            }
            else
            {
                this._mergedTable = null;
            }



            //deal with component cuts
            genMicroByWt = "VolumeComposition";//default

            // Picks which composition basis to clear later: isMoleRelated turns false if any
            // VolumeComposition cell has a value, and isWtRelated turns false if any
            // MassComposition cell does. For example, volume-only input selects MassComposition,
            // so the volume values survive, while mass-only, mixed or empty input keeps the
            // default and volume values are cleared.
            if (this._componentTable != null)
            {
                List<IAfamPropertyInstance> propInstances2 = _componentTable.Properties.PropertyInstancesForProperty("VolumeComposition").ToList<IAfamPropertyInstance>();
                List<IAfamPropertyInstance> propInstances3 = _componentTable.Properties.PropertyInstancesForProperty("MassComposition").ToList<IAfamPropertyInstance>();
                bool isMoleRelated = true;
                bool isWtRelated = true;
                foreach (IAfamCutDescription icd in _componentTable.Cuts.Cuts)
                {
                    foreach (IAfamPropertyInstance ipt in propInstances2)
                    {
                        IAfamPropertyValue ipv = this._componentTable[icd, ipt];
                        if (ipv != null) isMoleRelated = false;
                    }
                    foreach (IAfamPropertyInstance ipt in propInstances3)
                    {
                        IAfamPropertyValue ipv = this._componentTable[icd, ipt];
                        if (ipv != null) isWtRelated = false;
                    }
                }
                if (isWtRelated && !isMoleRelated)
                    genMicroByWt = "MassComposition";

                // The old component table is dropped here; it is rebuilt below only when
                // characterized components with cuts and properties exist.
                _componentTable = null;
            }

            if (_characterizedComponents != null

                && _characterizedComponents.Cuts.Length > 0 && _characterizedComponents.Properties.Length > 0)
            {

                // Component data is recut onto a single Whole Crude cut, not onto the passed cuts.
                AfamPropertiesForCutsTable recut = new AfamPropertiesForCutsTable(_case, this);
                IAfamCutSet cuts1 = new AfamCutSet("Component Cuts", _case, this);
                IAfamCutDescription wholeCrudeCut = cuts1.CreateCut();
                wholeCrudeCut.Name = "Whole Crude";
                wholeCrudeCut.LowerTemperature.ValueSI = -12345;
                wholeCrudeCut.UpperTemperature.ValueSI = 12345;
                recut.Cuts.Merge(cuts1);
                recut.Properties.Merge(_characterizedComponents.Properties);
                this.RemovePropertyInstanceUnitValue(recut);
                this.ReCut(recut);
                this.RemoveInvalidCutandProp(recut, cuts1);
                this._componentTable = new AfamPropertiesForCutsTable(_case, this);
                _componentTable.MergeAndOverwrite(recut);
                this._characterizedComponents = recut;

                //Remove all Mole Comps
                List<IAfamPropertyInstance> molCmpProps= _componentTable.Properties.PropertyInstancesForProperty("MoleComposition").ToList<IAfamPropertyInstance>();

                // Every MoleComposition cell is cleared, then every cell of the basis chosen
                // above.
                foreach (IAfamPropertyInstance iprop in molCmpProps)
                {
                    foreach (IAfamCutDescription icd in _componentTable.Cuts.Cuts)
                    {
                        this._componentTable[icd, iprop] = null;
                    }
                }

                //Remove all GenMicro by vsivalues
                List<IAfamPropertyInstance> molCmpPropsVSIvalues = _componentTable.Properties.PropertyInstancesForProperty(genMicroByWt).ToList<IAfamPropertyInstance>();

                foreach (IAfamPropertyInstance iprop in molCmpPropsVSIvalues)
                {
                    foreach (IAfamCutDescription icd in _componentTable.Cuts.Cuts)
                    {
                        this._componentTable[icd, iprop] = null;
                    }
                }

            }

            //deal with distillation cuts
            //in HYSYS, distillation data based on vol, so vol as default
            genDGByWt = "Distillation Vol @ X Pct";

            // Same choice for distillation: volume-only input selects the mass property for
            // clearing and keeps the volume values; any other mix clears the volume property.
            if (this._distillationTable != null)
            {
                List<IAfamPropertyInstance> propInstances4 = _distillationTable.Properties.PropertyInstancesForProperty("Distillation Vol @ X Pct").ToList<IAfamPropertyInstance>();
                List<IAfamPropertyInstance> propInstances5 = _distillationTable.Properties.PropertyInstancesForProperty("Distillation Mass @ X Pct").ToList<IAfamPropertyInstance>();
                bool isByVol = true;
                bool isByWt = true;
                foreach (IAfamCutDescription icd in _distillationTable.Cuts.Cuts)
                {
                    foreach (IAfamPropertyInstance ipt in propInstances4)
                    {
                        IAfamPropertyValue ipv = this._distillationTable[icd, ipt];
                        if (ipv != null) isByVol = false;
                    }
                    foreach (IAfamPropertyInstance ipt in propInstances5)
                    {
                        IAfamPropertyValue ipv = this._distillationTable[icd, ipt];
                        if (ipv != null) isByWt = false;
                    }
                }
                if (isByWt && !isByVol)
                    genDGByWt = "Distillation Mass @ X Pct";

                _distillationTable = null;
            }

            if (_characterizedDistillation != null

                && _characterizedDistillation.Cuts.Length > 0 && _characterizedDistillation.Properties.Length > 0)
            {

                // Distillation data is likewise recut onto one Whole Crude cut and then loses the
                // values of the chosen basis.
                AfamPropertiesForCutsTable recut = new AfamPropertiesForCutsTable(_case, this);
                IAfamCutSet cuts1 = new AfamCutSet("Component Cuts", _case, this);
                IAfamCutDescription wholeCrudeCut = cuts1.CreateCut();
                wholeCrudeCut.Name = "Whole Crude";
                wholeCrudeCut.LowerTemperature.ValueSI = -12345;
                wholeCrudeCut.UpperTemperature.ValueSI = 12345;
                recut.Cuts.Merge(cuts1);
                recut.Properties.Merge(_characterizedDistillation.Properties);
                this.RemovePropertyInstanceUnitValue(recut);
                this.ReCut(recut);
                this.RemoveInvalidCutandProp(recut, cuts1);
                this._distillationTable = new AfamPropertiesForCutsTable(_case, this);
                _distillationTable.MergeAndOverwrite(recut);
                this._characterizedDistillation = recut;

                //Remove either DistVol or DistWt
                List<IAfamPropertyInstance> molCmpProps = _distillationTable.Properties.PropertyInstancesForProperty(genDGByWt).ToList<IAfamPropertyInstance>();

                foreach (IAfamPropertyInstance iprop in molCmpProps)
                {
                    foreach (IAfamCutDescription icd in _distillationTable.Cuts.Cuts)
                    {
                        this._distillationTable[icd, iprop] = null;
                    }
                }

            }
        }

        /// <summary>
        /// Like CopyToMerged, but component and distillation data are recut onto the same cuts as
        /// the input, and only MoleComposition values are cleared afterwards.
        /// </summary>
        private void CopyAllTable(IAfamCutSet cuts)
        {
            _cutTables = new Dictionary<string, IAfamPropertiesForCutsTable>();

            //deal with input
            if (_characterizationTable != null)
            {
                AfamPropertiesForCutsTable recut = new AfamPropertiesForCutsTable(_case, this);
                recut.Properties.Merge(_characterizationTable.Properties);
                recut.Cuts.Merge(cuts);
                this.RemovePropertyInstanceUnitValue(recut);
                this.ReCut(recut);
                this.RemoveInvalidCutandProp(recut, cuts);
                this._mergedTable = new AfamPropertiesForCutsTable(_case, this);
                _mergedTable.MergeAndOverwrite(recut);
                AfamPropertiesForCutsTable inputTable = new AfamPropertiesForCutsTable(_case, this);
                inputTable.MergeAndOverwrite(recut);
                inputTable.TableChanged += this._tableChanged;
                _cutTables.Add("Input", inputTable);
                this._characterizationTable = recut;
            }
            else
            {
                this._mergedTable = null;
            }



            //deal with component cuts

            _componentTable = null;


            // The component table stays null unless characterized components with cuts and
            // properties exist.
            if (_characterizedComponents != null

                && _characterizedComponents.Cuts.Length > 0 && _characterizedComponents.Properties.Length > 0)
            {

                AfamPropertiesForCutsTable recut = new AfamPropertiesForCutsTable(_case, this);
                recut.Cuts.Merge(cuts);
                recut.Properties.Merge(_characterizedComponents.Properties);
                this.RemovePropertyInstanceUnitValue(recut);
                this.ReCut(recut);
                this.RemoveInvalidCutandProp(recut, cuts);
                this._componentTable = new AfamPropertiesForCutsTable(_case, this);
                _componentTable.MergeAndOverwrite(recut);
                this._characterizedComponents = recut;

                //Remove all Mole Comps
                List<IAfamPropertyInstance> molCmpProps = _componentTable.Properties.PropertyInstancesForProperty("MoleComposition").ToList<IAfamPropertyInstance>();

                foreach (IAfamPropertyInstance iprop in molCmpProps)
                {
                    foreach (IAfamCutDescription icd in _componentTable.Cuts.Cuts)
                    {
                        this._componentTable[icd, iprop] = null;
                    }
                }
            }


            //deal with distillation

            _distillationTable = null;

            // Distillation keeps both volume and mass values here, unlike in CopyToMerged.
            if (_characterizedDistillation != null
                && _characterizedDistillation.Cuts.Length > 0 && _characterizedDistillation.Properties.Length > 0)
            {

                AfamPropertiesForCutsTable recut = new AfamPropertiesForCutsTable(_case, this);
                recut.Cuts.Merge(cuts);
                recut.Properties.Merge(_characterizedDistillation.Properties);
                this.RemovePropertyInstanceUnitValue(recut);
                this.ReCut(recut);
                this.RemoveInvalidCutandProp(recut, cuts);
                this._distillationTable = new AfamPropertiesForCutsTable(_case, this);
                _distillationTable.MergeAndOverwrite(recut);
                this._characterizedDistillation = recut;
            }
        }

        /// <summary>
        /// Cuts that contains invalid property values will be removed.
        /// </summary>
        private void RemoveInvalidCutandProp(AfamPropertiesForCutsTable recut, IAfamCutSet cuts)
        {
            // Removes cuts whose yield is zero or negative from both the table and the cut set,
            // then clears cells that hold FEMPTY or lie outside their property's limits.
            if (recut == null) return;

            IEnumerable<IAfamPropertyInstance> instances = null;

            string[] yields = { "CutYieldByWt", "CutYieldByVol"};

            List<IAfamCutDescription> HYSYSCutsToRemove = new List<IAfamCutDescription>();

            // Only the first instance of each yield property is checked; a cut flagged by either
            // yield is listed once.
            for (int j = 0; j < yields.Count();j++)
            {
                instances = recut.Properties.PropertyInstancesForProperty(yields[j]);

                if (instances != null && instances.Count() > 0)
                {
                    IAfamPropertyInstance CutYieldProp = instances.First();


                    foreach (KeyValuePair<IAfamCutDescription, IAfamPropertyValue> de in recut.ValuesForProperty(CutYieldProp))
                    {

                        IAfamCutDescription icd = de.Key;
                        IAfamPropertyValue ipv = de.Value;
                        // Example: a cut with CutYieldByVol 0 is removed, while a yield of 0.5
                        // keeps it; non-SI values never remove a cut.
                        if (ipv.VType == AfamValueType.SIValue && ipv.ValueSI <= 0)
                        {
                            if (!HYSYSCutsToRemove.Contains(icd))
                            {
                                HYSYSCutsToRemove.Add(icd);

                            }
                        }
                    }
                }
            }


            foreach (IAfamCutDescription ic in HYSYSCutsToRemove)
            {
                
                // Each cut is checked for membership before removal, since it may be absent from
                // either set.
                if (recut.Cuts.Cuts.Contains(ic))               
                {
                    recut.Cuts.RemoveCut(ic);
                }
                // Removing from the caller's cut set as well means later recuts that reuse the set
                // skip these cuts.
                if (cuts.Cuts.Contains(ic))
                {
                    cuts.RemoveCut(ic);
                }
            }
            
            //Check for -32767 values and bad values for all properties
            for (int i = 0; i < recut.Cuts.Cuts.Count(); i++)
            {
                // Cells are visited by cut and property index after the removals, so indices refer
                // to the reduced cut list.
                for (int j = 0; j < recut.Properties.PropertyInstances.Count(); j++)
                {
                    IAfamPropertyValue ipv = recut[i, j];
                    if (ipv != null)
                    {
                        if (ipv.VType == AfamValueType.SIValue)
                        {
                            if (ipv.ValueSI == FEMPTY)
                            {
                                recut[i, j] = null;
                            }

                            //Check for Bad Property Values w.r.t the property lower and upper Limits
                            double pvalue = ipv.ValueSI;
                            // The limit check uses the value read before any clearing, so a FEMPTY
                            // cell is tested too but is already null. Example: a value of 1.5 with
                            // limits 0 and 1 is cleared.
                            IAfamPropertyInstance ip = recut.Properties.PropertyInstances.ElementAt(j);
                            if (ip != null)
                            {
                                if (ip.Property != null)
                                {
                                    if (pvalue < ip.Property.LowerLimit || pvalue > ip.Property.UpperLimit)
                                    {
                                        recut[i, j] = null;
                                    }
                                }
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the unit value of each instance whose property defines units.
        /// </summary>
        private void RemovePropertyInstanceUnitValue(AfamPropertiesForCutsTable recut)
        {
            if (recut != null)
            {
                foreach (IAfamPropertyInstance ipi in recut.Properties.PropertyInstances)
                {
                    if (ipi.Property.Units != null)
                    {
                        ipi.UnitValue = null;
                    }
                }
            }
        }

        /// <summary>
        /// Generates the microcuts from the merged cuts using the properties in the PropertyList.
        /// </summary>
        protected override void GenerateMicroProps()
        {
            // Fills the inherited micro table's property list from the global property list; the
            // micro table must already exist, since its Properties are read without a null check.
            if (_mergedTable == null)
            {
                CreateMergedTable();
            }

            IAfamPropertyInstanceList toProps = _microTable.Properties;
            IAfamPropertyInstance pi;
            // Starts empty so the first property never matches it.
            string lastProp = "";

            AfamPropertyList apl = AfamPropertyList.GetTable();

            IAfamPropertyInstanceList mergedInstances = _mergedTable.Properties;
            IAfamPropertyInstanceList componentInstances = null;
            if (_componentTable != null)
                componentInstances = _componentTable.Properties;

            foreach (IAfamProperty ip in apl.Properties)
            {
                if (ip.GenerateMicrocut)
                {
                    // lastProp skips a property whose name equals the one handled just before it,
                    // so adjacent duplicates in the global list add nothing.
                    if (lastProp.CompareTo(ip.Name) != 0)
                    {
                        // A property without ParameterName gets one instance with no value copied.
                        if (ip.ParameterName == null)//single valued props(IBP, FBP)
                        {
                            pi = toProps.CreatePropertyInstance(ip.Name);
                        }
                        else
                        {
                            IEnumerable<IAfamPropertyInstance> props = null;
                            // Parameterised instances come from the component table for
                            // ComponentClass properties and from the merged table otherwise; a
                            // missing component table yields no source.
                            if (ip.PropertyClass == AfamPropertyClass.ComponentClass)
                            {
                                if (componentInstances != null)
                                {
                                    props = componentInstances.PropertyInstancesForProperty(ip.Name);
                                }
                            }
                            else
                            {
                                props = mergedInstances.PropertyInstancesForProperty(ip.Name);
                            }
                            
                            if (props != null &&  props.Count()>0)
                            {
                                foreach (IAfamPropertyInstance pip in props)
                                {
                                    // One micro instance per source instance that has a value,
                                    // with the value copied according to its type.
                                    if (pip.Parameter != null && pip.Parameter.VType != AfamValueType.NOVALUE)
                                    {
                                        pi = toProps.CreatePropertyInstance(ip.Name);
                                        switch (pip.Parameter.VType)
                                        {
                                            case AfamValueType.SIValue:
                                                pi.Parameter.ValueSI = pip.Parameter.ValueSI;
                                                break;
                                            case AfamValueType.RelativeValue:
                                                pi.Parameter.Relationship = pip.Parameter.Relationship;
                                                pi.Parameter.RelativeValueSI = pip.Parameter.RelativeValueSI;
                                                break;
                                            case AfamValueType.Text:
                                                pi.Parameter.StringValue = pip.Parameter.StringValue;
                                                break;
                                            case AfamValueType.IntegerValue:
                                                pi.Parameter.IntegerValue = pip.Parameter.IntegerValue;
                                                break;
                                            case AfamValueType.BooleanValue:
                                                pi.Parameter.BooleanValue = pip.Parameter.BooleanValue;
                                                break;
                                        }
                                    }
                                }
                            }
                            else//props can be null 
                            {
                                // Skipping here leaves lastProp unchanged, so a same-named
                                // property right after can still be tried.
                                continue;
                            }
                        }

                        lastProp = ip.Name;

                    }
                }
            }
        }
        #endregion
    }

}
