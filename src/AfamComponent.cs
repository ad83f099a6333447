/*
 * Represents one chemical component in a component list: either backed by a row of a shared
 * ComponentsTable or defined by the user with no table row. The constructor looks the name up in
 * the table and copies standard and MC-specific columns from that row. Other properties are read
 * on demand through GetProperty, which takes table values and caches edited ones in
 * _propertyValues. Edits to user data are reported to the owning AfamComponentList so it can
 * re-key or mark the component changed, and editing a built-in property value turns the source to
 * Modified. Save and Restore write and read a versioned binary record, and Restore relies on the
 * table already held from construction.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;
using System.IO;

namespace BelneLia.TorroRex.AfamData
{
    class AfamComponent : IAfamComponent, IAfamObject
    {
        /// <summary>
        /// The name is the lookup key into table.Components. A null table, or a name not found
        /// there, makes this a User component: its display name comes from the parent list and the
        /// constructor returns before reading any column. That path calls into parent, so parent
        /// must be non-null there.
        /// </summary>
        public AfamComponent(string name, ComponentsTable table, AfamComponentList parent)
            : base()
        {
            _name = name;
            _formula = null;
            _casNumber = null;
            // -1 stands for no HYSYS id until a table row supplies one.
            _hysysID = -1;
            _compTable = table;
            // Taken from the table when there is one; without a table it keeps its default.
            if (_compTable != null)
                _bp = _compTable.RealMissing;
            _parentList = parent;
            if (_degK == null)
            { // cache the common part that we need to create BoilingPoint
                // _degK is static, so this lookup runs only while it is still null, which is for
                // the first component constructed, and every instance shares the result.
                _degK = AfamUnitTable.GetTable().FindDimension("Temperature").FindValue("K");
            }

            if (_compTable == null)
            {
                _tableIndex = -1;
            }
            else
            {
                _tableIndex = _compTable.Components.IndexOf(name);
            }
            // A negative row index is the sign of a user-defined component everywhere else in the
            // class.
            if (_tableIndex < 0)
            {
                _source = AfamComponentSource.User;
                _displayName = _parentList.GetDisplayNameFromUser(name);
                return;
            }
            else
            {
                // Every column below is copied only when hasValue reports a value for this row, so
                // a missing cell leaves the field at its default: null, -1, or its field
                // initializer.
                int j = _compTable.FindProperty("Group");
                if (_compTable.hasValue(_tableIndex, j))
                {
                    _groupName = _compTable.getStringValue(_tableIndex, j);
                }
                // Get the standard properities
                int i = _compTable.Properties.IndexOf("Normal Boiling Point");
                if (_compTable.hasValue(_tableIndex, i))
                {
                    // Temperature columns pass the "Temperature" dimension name, as MaxBP does
                    // below; StdDeviation and MCCompStdDev pass null.
                    _bp = _compTable.getRealValue(_tableIndex, i, "Temperature");
                }
                i = _compTable.Properties.IndexOf("Formula");
                if (_compTable.hasValue(_tableIndex, i))
                {
                    _formula = _compTable.getStringValue(_tableIndex, i);
                }
                i = _compTable.Properties.IndexOf("CASNumber");
                if (_compTable.hasValue(_tableIndex, i))
                {
                    _casNumber = _compTable.getStringValue(_tableIndex, i);
                }
                i = _compTable.Properties.IndexOf("HysysID");
                if (_compTable.hasValue(_tableIndex, i))
                {
                    _hysysID = _compTable.getIntegerValue(_tableIndex, i);
                }
                i = _compTable.Properties.IndexOf("StdDeviation");
                if (_compTable.hasValue(_tableIndex, i))
                {
                    _stdDeviation = _compTable.getRealValue(_tableIndex, i, null);
                }
                i = _compTable.Properties.IndexOf("DisplayName");
                if (_compTable.hasValue(_tableIndex, i))
                {
                    _displayName = _compTable.getStringValue(_tableIndex, i);
                    // An empty DisplayName cell falls back to the component's own name.
                    if (_displayName == string.Empty || (_source == AfamComponentSource.User))
                        _displayName = _name;
                }
                i = _compTable.Properties.IndexOf("HysysName");
                if (_compTable.hasValue(_tableIndex, i))
                {
                    _hysysName = _compTable.getStringValue(_tableIndex, i);
                }
                i = _compTable.Properties.IndexOf("MaxBP");
                if (_compTable.hasValue(_tableIndex, i))
                {
                    _maxBP = _compTable.getRealValue(_tableIndex, i, "Temperature");
                }
                //MC specific fields.
                i = _compTable.Properties.IndexOf("MCCompMappingID");
                // The MC fields are read only here: Restore does not reload them and Save does not
                // write them, so they always come from the table row at construction.
                if (_compTable.hasValue(_tableIndex, i))
                {
                    _mcCompID = _compTable.getStringValue(_tableIndex, i);
                }
                i = _compTable.Properties.IndexOf("MCClassMapping");
                if (_compTable.hasValue(_tableIndex, i))
                {
                    _mcClassMapping = _compTable.getStringValue(_tableIndex, i);
                }
                i = _compTable.Properties.IndexOf("MCCarbonNumber");
                if (_compTable.hasValue(_tableIndex, i))
                {
                    _mcCarbonNumber = _compTable.getIntegerValue(_tableIndex, i);
                }
                i = _compTable.Properties.IndexOf("MCBranchCount");
                if (_compTable.hasValue(_tableIndex, i))
                {
                    _mcBranchCount = _compTable.getIntegerValue(_tableIndex, i);
                }
                i = _compTable.Properties.IndexOf("MCBranchType");
                if (_compTable.hasValue(_tableIndex, i))
                {
                    _mcBranchType = _compTable.getStringValue(_tableIndex, i);
                }
                i = _compTable.Properties.IndexOf("MCSpecialClassType");
                if (_compTable.hasValue(_tableIndex, i))
                {
                    _mcSpecialClassType = _compTable.getStringValue(_tableIndex, i);
                }
                i = _compTable.Properties.IndexOf("MCCompStdDev");
                if (_compTable.hasValue(_tableIndex, i))
                {
                    _mcCompStdDev = _compTable.getRealValue(_tableIndex, i, null);
                }
            }

        }

        public AfamComponentSource Source
        {
            get { return _source; }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                // Renaming goes through the parent list with the old and new names so it can
                // re-key the component; built-in names are fixed to their table row. The name
                // changes only after the list accepts it, so a refused name leaves it as it was.
                if (_source != AfamComponentSource.User)
                    throw new NotSupportedException("Unable to set Name for a Built-in component");
                else
                {
                    string oldName = _name;
                    _parentList.UpdateComponent(AfamComponentList.AfamComponentUpdateType.Name, this, oldName, value);
                    _name = value;
                }
            }
        }

        /// <summary>
        /// Lazy iterator, so the table is read when the caller enumerates, not when the property is
        /// fetched. User components yield their own added aliases, or nothing if none were added.
        /// Table components yield the Aliases cell split on ';' followed by the TranslatedAliases
        /// cell split the same way. Split keeps empty pieces, so "a;;b" yields "a", "", "b".
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> Aliases
        {
            get
            {
                string[] stlTok;
                if (_source == AfamComponentSource.User)
                {
                    if (_aliases != null)
                        foreach (string s in _aliases)
                            yield return s;
                    yield break;
                }
                else
                {
                    int i = _compTable.Properties.IndexOf("Aliases");
                    if (_compTable.hasValue(_tableIndex, i))
                    {
                        string s = _compTable.getStringValue(_tableIndex, i);// get aliases
                        if (s != null)
                        {
                            stlTok = s.Split(';');
                            foreach (string s2 in stlTok)
                                yield return s2;
                        }

                    }
                    i = _compTable.Properties.IndexOf("TranslatedAliases");
                    if (_compTable.hasValue(_tableIndex, i))
                    {
                        string s = _compTable.getStringValue(_tableIndex, i);// get translated aliases
                        if (s != null)
                        {
                            stlTok = s.Split(';');
                            foreach (string s2 in stlTok)
                                yield return s2;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each get builds a new value object seeded with _bp and subscribed to
        /// bp_PropertyValueChanged. Setting ValueSI on the returned object is how a caller changes
        /// the boiling point. The seed is assigned before subscribing, so seeding does not run the
        /// handler.
        /// </summary>
        public IAfamPropertyValue BoilingPoint
        {
            get
            {
                AfamPropertyValue val = new AfamPropertyValue(AfamPropertyList.GetTable().Find("CentroidBoilTemp"), null);
                val.ValueSI = _bp;
                val.PropertyValueChanged += bp_PropertyValueChanged;
                return val;
            }
        }

        /// <summary>
        /// Built-in and modified components reject the change by throwing from inside the value's
        /// change event. For user components, only a value that differs from _bp is stored and
        /// reported to the parent list.
        /// </summary>
        private void bp_PropertyValueChanged(object sender, EventArgs e)
        {
            if (_source != AfamComponentSource.User)
                throw new NotSupportedException("Unable to set BoilingPoint for a Built-in component");
            IAfamPropertyValue val = sender as IAfamPropertyValue;
            if (_bp != val.ValueSI)
            {
                _bp = val.ValueSI;
                _parentList.ComponentModified(this);
            }
        }

        public string CASNumber
        {
            get
            {
                return _casNumber;
            }
            set
            {
                if (_source != AfamComponentSource.User)
                    throw new NotSupportedException("Unable to set CASNumber for a Built-in component");
                else
                {
                    // Only a differing value notifies the parent, so assigning the same string
                    // again raises no modification.
                    if (_casNumber != value)
                    {
                        _casNumber = value;
                        _parentList.ComponentModified(this);
                    }
                }
            }
        }

        public string Formula
        {
            get
            {
                return _formula;
            }
            set
            {
                if (_source != AfamComponentSource.User)
                    throw new NotSupportedException("Unable to set Formula for a Built-in component");
                else
                {
                    // Same rule as CASNumber: user components only, and the parent is told only on
                    // a real change.
                    if (_formula != value)
                    {
                        _formula = value;
                        _parentList.ComponentModified(this);
                    }
                }
            }
        }

        public int HysysID
        {
            get
            {
                return _hysysID;
            }
            set
            {
                // Unlike Formula or CASNumber, this setter has no source check and does not notify
                // the parent list.
                _hysysID = value;
            }
        }

        public string PIMSTag
        {
            get
            {
                return _PIMSTag;
            }
            set
            {
                _PIMSTag = value;
            }
        }

        public string DisplayName
        {
            get
            {
                // A null or empty display name falls back to the name only for user components; a
                // table-backed component returns its stored value, which may be null.
                if (_displayName == String.Empty || _displayName == null)
                    if (_source == AfamComponentSource.User)
                        return _name;
                return _displayName;
            }
            set
            {
                _displayName = value;
            }
        }

        public string HysysDisplayName
        {
            get
            {
                return _hysysName;
            }
            set
            {
                _hysysName = value;
            }
        }

        /// <summary>
        /// Aliases are allowed only on user components. The list is created on first use,
        /// duplicates are not checked, and the parent list receives an empty string as the old
        /// value.
        /// </summary>
        public void AddAlias(string alias)
        {
            if (_source != AfamComponentSource.User)
                throw new NotSupportedException("Unable to add an Alias for a Built-in component");
            if (_aliases == null)
                _aliases = new List<string>(1);
            _aliases.Add(alias);
            _parentList.UpdateComponent(AfamComponentList.AfamComponentUpdateType.AddAlias, this, "", alias);
        }

        public string GroupName
        {
            get
            {
                return _groupName;
            }
            set
            {
                if (_source != AfamComponentSource.User)
                    throw new NotSupportedException("Unable to set GroupName for a Built-in component");
                else
                {
                    string oldGroup = _groupName;
                    _groupName = value;
                    // The parent is told only when a previous group existed, so the first
                    // assignment from null just stores the new group.
                    if (oldGroup != null)
                        _parentList.UpdateComponent(AfamComponentList.AfamComponentUpdateType.GroupChanged, this, oldGroup, _groupName);
                }
            }
        }

        /// <summary>
        /// Returns null for a null property and the cached value when one exists. A user component
        /// (no row) gets a new empty value, which is cached and subscribed so later edits land in
        /// _propertyValues. A table component gets a fresh, uncached value: empty if the column is
        /// absent or holds RealMissing, otherwise seeded from the row. Each call therefore returns
        /// a new object, and edits come back through propertyValueChanged.
        /// </summary>
        public IAfamPropertyValue GetProperty(IAfamProperty property)
        {

            if (property == null)
            {
                return null;
            }

            if (_propertyValues.ContainsKey(property.Name))
                return _propertyValues[property.Name];

            AfamPropertyValue val = new AfamPropertyValue(property, null);
            if (_tableIndex < 0)
            {
                val.PropertyValueChanged += propertyValueChanged;
                _propertyValues.Add(property.Name, val);
                return val;
            }

            int i = _compTable.Properties.IndexOf(property.Name);
            if (i < 0)
            {
                val.PropertyValueChanged += propertyValueChanged;
                return val;
            }
            double dVal = _compTable.getRealValue(_tableIndex, i, property.UnitDimensionName);
            // RealMissing is the table's sentinel for an empty numeric cell; such a value is
            // returned unseeded rather than holding the sentinel.
            if (dVal == _compTable.RealMissing)
            {
                val.PropertyValueChanged += propertyValueChanged;
                return val;
            }
            // The seed is assigned before subscribing, so loading the table value does not count
            // as an edit.
            val.ValueSI = dVal;
            val.PropertyValueChanged += propertyValueChanged;

            return val;
        }

        /// <summary>
        /// Handles an edit to any value handed out by GetProperty. The sender is cast directly, so
        /// it must be an AfamPropertyValue.
        /// </summary>
        private void propertyValueChanged(object sender, System.EventArgs e)
        {

            AfamPropertyValue val = (AfamPropertyValue)sender;
            IAfamProperty property = val.Property;
            int i = _compTable.Properties.IndexOf(property.Name);
            // For a Built_in component, a property listed in _ROProperties that has a table value
            // is reset to that value and the edit goes no further. The check applies only to
            // Built_in, so once a component is Modified these properties can be edited.
            if (_source == AfamComponentSource.Built_in && _ROProperties.Contains(property.Name))
            {
                double dVal = _compTable.getRealValue(_tableIndex, i, property.UnitDimensionName);
                if (dVal != _compTable.RealMissing)
                {
                    val.ValueSI = dVal;
                    return;
                }
            }
            {
                // The first accepted edit on a built-in component marks it Modified, which changes
                // the source tag Save writes.
                if (_source == AfamComponentSource.Built_in)
                    _source = AfamComponentSource.Modified;
                // The first edit of a property stores a new object carrying the edited value.
                // Later edits arriving through a different object are copied into that stored one.
                if (!_propertyValues.ContainsKey(property.Name))
                {
                    // Stores a copy built from the edited value rather than the sender; later
                    // edits to the sender are copied into it below.
                    AfamPropertyValue apv = new AfamPropertyValue(property, null) { ValueSI = val.ValueSI };
                    _propertyValues.Add(property.Name, apv);
                }
                else if (!ReferenceEquals(_propertyValues[property.Name], val))
                    _propertyValues[property.Name].ValueSI = val.ValueSI;

                // Each accepted edit notifies the parent list, even when the value did not change.
                _parentList.ComponentModified(this);
            }
        }

        /// <summary>
        /// Names unknown to the global property table give null rather than an exception.
        /// </summary>
        public IAfamPropertyValue GetPropertyByName(String name)
        {
            IAfamProperty property = AfamPropertyList.GetTable().Find(name);
            if (property == null)
            {
                return null;
            }
            return GetProperty(property);
        }

        public double StdDeviation
        {
            get
            {
                return _stdDeviation;
            }
            set
            {
                // There is no source check here; the parent hears of a change through its own
                // std-deviation call, which carries the new value.
                if (value != _stdDeviation)
                {
                    _stdDeviation = value;
                    _parentList.ComponentModifiedStdDev(this, _stdDeviation);
                }
            }
        }

        public double MaxBP
        {
            get
            {
                return _maxBP;
            }
            set
            {
                // Works like StdDeviation: only a differing value is stored and reported, through
                // ComponentModifiedMaxBP.
                if (value != _maxBP)
                {
                    _maxBP = value;
                    _parentList.ComponentModifiedMaxBP(this, _maxBP);
                }
            }
        }

        public string MCCompMappingID
        {
            get
            {
                return _mcCompID;
            }
        }

        public string MCClassMapping
        {
            get
            {
                return _mcClassMapping;
            }
        }

        public int MCCarbonNumber
        {
            get
            {
                return _mcCarbonNumber;
            }
        }

        public int MCBranchCount
        {
            get
            {
                return _mcBranchCount;
            }
        }

        public string MCBranchType
        {
            get
            {
                return _mcBranchType;
            }
        }

        public string MCSpecialClassType
        {
            get
            {
                return _mcSpecialClassType;
            }
        }

        public double MCCompStdDev
        {
            get
            {
                return _mcCompStdDev;
            }
        }

        public bool IsPredictable
        {
            get
            {
                bool bIsPredictable = false;
                // True only when the IsPredictable column exists, the component has a table row,
                // and the cell equals "YES" ignoring case. For example, "yes" gives true and "Y"
                // gives false; user components always give false.
                if (_compTable.Properties.IndexOf("IsPredictable") > -1 && _tableIndex > -1)
                {
                    string predictable = _compTable.getStringValue(_tableIndex, _compTable.Properties.IndexOf("IsPredictable"));
                    if (!string.IsNullOrEmpty(predictable) && predictable.ToUpperInvariant().Equals("YES")) bIsPredictable = true;
                }

                return bIsPredictable;
            }
        }

        /// <summary>
        /// Returns an array with a,b,c,d,e,viscMinT, and viscMaxT
        /// </summary>
        /// <returns></returns>
        public double[] ViscParams()
        {
            // Slots follow the order of propertyNames. A column absent from the table, or a
            // component with no row, leaves its slot at 0.0. A present column whose cell is empty
            // or not a number makes the whole result null. For example, with ViscA "1.2", ViscB's
            // column absent and the other five parsing, the result starts [1.2, 0, ...].
            double[] returnvalue = new double[7];
            string[] propertyNames = { "ViscA", "ViscB", "ViscC", "ViscD", "ViscE", "ViscTmin", "ViscTmax" };
            for (int i = 0; i < propertyNames.Count(); i++)
            {
                if (_compTable.Properties.IndexOf(propertyNames[i]) > -1 && _tableIndex > -1)
                {
                    string tryparse = _compTable.getStringValue(_tableIndex,  _compTable.Properties.IndexOf(propertyNames[i]));
                    if (string.IsNullOrEmpty(tryparse))
                    {
                        //Did not have value for this property, so exit so other calculation can get value rather than having a constant value set
                        return null;
                    }
                    double val = 0.0;
                    // The invariant culture makes "1.5" parse the same under any current culture;
                    // NumberStyles.Any also accepts signs, thousands separators and exponents.
                    bool tryparseresult = double.TryParse(tryparse, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out val);
                    if (tryparseresult)//If was not able to convert string to a number, then this means it was not a number this means couldn't determine value, so exit so other calculation can get value rather than having a constant value set
                    {
                        returnvalue[i] = val;
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            return returnvalue;
        }

        public Guid uuid
        {
            get { return _ident; }
        }

        /// <summary>
        /// Save component information
        /// </summary>
        /// <param name="saveStream"></param>
        public void Save(System.IO.Stream saveStream, double dver = -1)
        {
            /*
             * Even version changes need to be backwards compatible (except for version 0 when these few changes were made)
             * */
            BinaryWriter saveFile = new BinaryWriter(saveStream);
            // Record order: version, name, source tag, then for User only group, formula, CAS
            // number and display name. Next come the count and pairs of cached property values,
            // the PIMS tag, the alias count and aliases, and the std deviation. The boiling point
            // follows for User only, then the HYSYS name, HYSYS id and max BP. Restore reads in
            // this order and gates later fields on the version, so any new field must be appended
            // and the version raised.
            saveFile.Write(_internalVersion);
            saveFile.Write(_name);

            switch (_source)
            {
                case AfamComponentSource.Built_in:
                    saveFile.Write("BuiltIn");
                    break;
                case AfamComponentSource.Modified:
                    saveFile.Write("Modified");
                    break;
                case AfamComponentSource.User:
                    {
                        saveFile.Write("User");
                        // Nulls are written as "" because BinaryWriter.Write(string) throws on
                        // null.
                        saveFile.Write(_groupName ?? "");
                        saveFile.Write(_formula ?? "");
                        saveFile.Write(_casNumber ?? "");
                        saveFile.Write(_displayName ?? "");
                    }
                    break;
            }
            //Write the Properties that have changed
            saveFile.Write(_propertyValues.Count);
            foreach (KeyValuePair<string, AfamPropertyValue> pair in _propertyValues)
            {
                saveFile.Write(pair.Key);
                // Flushing before each value writes to the raw stream keeps this writer's bytes
                // ahead of the value's bytes on the shared stream.
                saveFile.Flush();
                pair.Value.Save(saveStream, dver);
            }
            // A null tag is saved as "" and Restore turns "" back into null.
            if (_PIMSTag == null) saveFile.Write("");
            else saveFile.Write(_PIMSTag);
            // No aliases are written as a count of 0, which Restore turns back into a null list.
            if (_aliases == null)
                saveFile.Write(0);
            else
            {
                saveFile.Write(_aliases.Count);
                foreach (string s in _aliases)
                    saveFile.Write(s);
            }
            saveFile.Write(_stdDeviation);
            // Only user components carry a saved boiling point; the others take theirs from the
            // table on restore.
            if (_source == AfamComponentSource.User)
                saveFile.Write(_bp);
            saveFile.Flush();
            saveFile.Write(_hysysName ?? "");
            saveFile.Write(_hysysID);
            saveFile.Write(_maxBP);
        }

        /// <summary>
        /// Restore the component information
        /// This is called after the component is created
        /// Use the source to redirect where to get the component information from: the component table or the case file
        /// </summary>
        /// <param name="saveStream"></param>
        public void Restore(System.IO.Stream saveStream)
        {
            BinaryReader reader = new BinaryReader(saveStream);
            // The version decides which later fields are present: above 0, group and aliases;
            // above 1, formula, CAS number, display name and std deviation; above 2, boiling
            // point; above 3, HYSYS name; above 4, HYSYS id; above 5, max BP. For example, a
            // version 3 record has a boiling point but no HYSYS fields or max BP, so those keep
            // their current values.
            int internalVer = reader.ReadInt32();
            string temp = reader.ReadString();
            _name = temp;
            temp = reader.ReadString();
            // Read in the source (Built-in, User, Modified)
            if (temp.CompareTo("User") == 0)
            {
                _source = AfamComponentSource.User;
                if (internalVer > 0)
                    _groupName = reader.ReadString();
                if (internalVer > 1)
                {
                    _formula = reader.ReadString();
                    _casNumber = reader.ReadString();
                    _displayName = reader.ReadString();
                }
            }
            else if (temp.CompareTo("Modified") == 0)
            {
                _source = AfamComponentSource.Modified;
            }
            else
            {
                // Any tag other than "User" or "Modified", including "BuiltIn", is read as
                // Built_in.
                _source = AfamComponentSource.Built_in;
            }
            // Captured from the saved tag before the source can change below, because it decides
            // whether a boiling point double is present in the stream.
            bool bpSaved = (_source == AfamComponentSource.User);
            // Modified and built-in components reload standard fields from the row found by name.
            // Unlike the constructor, this skips the group, HYSYS name and MC fields, and it keeps
            // an empty DisplayName cell as stored.
            if ((_source != AfamComponentSource.User) && (_compTable != null))
            {
                _tableIndex = _compTable.Components.IndexOf(_name);
                if (_tableIndex < 0)
                {
                    // Becomes User after the source tag was read; the boiling point read further
                    // down still follows the saved tag, since Save did not write it for a
                    // non-User source.
                    _source = AfamComponentSource.User;
                }
                else
                {
                    int i = _compTable.Properties.IndexOf("Normal Boiling Point");
                    if (_compTable.hasValue(_tableIndex, i))
                    {
                        _bp = _compTable.getRealValue(_tableIndex, i, "Temperature");
                    }
                    i = _compTable.Properties.IndexOf("Formula");
                    if (_compTable.hasValue(_tableIndex, i))
                    {
                        _formula = _compTable.getStringValue(_tableIndex, i);
                    }
                    i = _compTable.Properties.IndexOf("CASNumber");
                    if (_compTable.hasValue(_tableIndex, i))
                    {
                        _casNumber = _compTable.getStringValue(_tableIndex, i);
                    }
                    i = _compTable.Properties.IndexOf("HysysID");
                    if (_compTable.hasValue(_tableIndex, i))
                    {
                        _hysysID = _compTable.getIntegerValue(_tableIndex, i);
                    }
                    i = _compTable.Properties.IndexOf("StdDeviation");
                    if (_compTable.hasValue(_tableIndex, i))
                    {
                        _stdDeviation = _compTable.getRealValue(_tableIndex, i, null);
                    }
                    i = _compTable.Properties.IndexOf("DisplayName");
                    if (_compTable.hasValue(_tableIndex, i))
                    {
                        _displayName = _compTable.getStringValue(_tableIndex, i);
                    }
                    i = _compTable.Properties.IndexOf("MaxBP");
                    if (_compTable.hasValue(_tableIndex, i))
                    {
                        _maxBP = _compTable.getRealValue(_tableIndex, i, "Temperature");
                    }

                }
            }
            //Read in the different property changes
            int numSaved = reader.ReadInt32();
            for (int i = 0; i < numSaved; i++)
            {
                temp = reader.ReadString();
                // The property is found by its saved name, and each value restores itself from the
                // same stream, so it must consume exactly what its Save wrote. Add throws if the
                // name is already cached, so this expects an empty cache.
                AfamPropertyValue val = new AfamPropertyValue(AfamPropertyList.GetTable().Find(temp), null);
                val.Restore(saveStream);
                _propertyValues.Add(temp, val);
            }
            temp = reader.ReadString();
            if (temp.Length > 0)
            {
                _PIMSTag = temp;
            }
            else
                _PIMSTag = null;
            // Version 0 records carry no alias block, and _aliases is left as it was.
            if (internalVer > 0)
            {
                numSaved = reader.ReadInt32();
                if (numSaved == 0)
                    _aliases = null;
                else
                {
                    _aliases = new List<string>(numSaved);
                    for (int i = 0; i < numSaved; i++)
                    {
                        temp = reader.ReadString();
                        _aliases.Add(temp);
                    }
                }
            }
            if (internalVer > 1)
                _stdDeviation = reader.ReadDouble();

            if (internalVer > 2 && bpSaved)
                _bp = reader.ReadDouble();

            if (internalVer > 3)
                _hysysName = reader.ReadString();

            if (internalVer > 4)
                _hysysID = reader.ReadInt32();

            if (internalVer > 5)
                _maxBP = reader.ReadDouble();
        }

        /// <summary>
        /// Set the list this component belongs to 
        /// </summary>
        /// <param name="list"></param>
        public void SetParent(AfamComponentList list)
        {
            // Replaces the list that receives rename, alias, group and modification notices.
            _parentList = list;
        }


        #region Fields
        /// <summary>
        /// Written first by Save; Restore's version gates go up to "above 5", which matches this
        /// value.
        /// </summary>
        private const int _internalVersion = 6;
        protected string _name;
        protected double _bp;
        protected string _formula;
        protected string _casNumber;
        protected int _hysysID;
        protected ComponentsTable _compTable;
        /// <summary>
        /// -1 means no table row; GetProperty, IsPredictable and ViscParams check it before reading
        /// the row.
        /// </summary>
        protected int _tableIndex;
        /// <summary>
        /// A new Guid is created per instance and is not saved, so a restored component gets a
        /// fresh one.
        /// </summary>
        private Guid _ident = System.Guid.NewGuid();
        protected AfamComponentList _parentList;
        protected string _PIMSTag;
        /// <summary>
        /// -1.0 stays in place until the table or a restore supplies a value.
        /// </summary>
        protected double _stdDeviation = -1.0;
        protected double _maxBP = -273.15;
        public string _groupName;
        protected string _displayName;

        // MC specific variables
        /// <summary>
        /// The model maps with the model library to get parameter to break up a component into hierachry sub-compopnents,
        /// MC specific property
        /// </summary>
        protected string _mcCompID = null;
        /// <summary>
        /// MC specific Property:
        /// The column in the model library table that the component in it maps to, like PARAFFINS, PNA, AROMATICS
        /// </summary>
        protected string _mcClassMapping = null;
        /// <summary>
        /// MC specific Property:
        /// The carbon number for the component
        /// </summary>
        protected int _mcCarbonNumber = default(int);
        /// <summary>
        /// MC specific Property:
        /// The number of branches for the component
        /// </summary>
        protected int _mcBranchCount = default(int);
        /// <summary>
        /// MC specific Property:
        /// The type of branch of the component, like CYC, TOL, XYL
        /// </summary>
        protected string _mcBranchType = null;
        /// <summary>
        /// MC specific Property:
        /// The special class type this component represents. Special class types include Light ends, Hydrogen, Hydrogen Sulferide, Water, and Ammonia
        /// </summary>
        protected string _mcSpecialClassType = null;
        /// <summary>
        /// MC specific variable holding the std dev / component for mc
        /// </summary>
        protected double _mcCompStdDev = -1.0;

        /// <summary>
        /// Holds user-component values and edited values, keyed by property name; Save writes every
        /// entry.
        /// </summary>
        protected Dictionary<string, AfamPropertyValue> _propertyValues = new Dictionary<string, AfamPropertyValue>();
        protected AfamComponentSource _source;
        protected List<string> _aliases = null;
        protected string _hysysName;
        protected static IAfamUnitValue _degK = null;
        /// <summary>
        /// Property names that a Built_in component keeps at their table values when edited; see
        /// propertyValueChanged.
        /// </summary>
        protected static string[] _ROProperties = { "Normal Boiling Point", "MolecularWeight", "Formula", "CASNumber", "HysysID" };
        #endregion Fields



    }
}
