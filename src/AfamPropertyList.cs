/*
 * Keeps named property definitions in a dictionary keyed by name and by alias, in one of three
 * roles: a built-in list read from the embedded propertyTable.dat resource, the shared global
 * table, and local lists owned by a case. GetTable builds the global table on first use, and that
 * construction also builds the static base table. Global removal and global save compare against
 * the base table, so an unchanged built-in non-formula property cannot be removed and most
 * unchanged ones are not written. Creating a property in a local list also creates it in the
 * global table when missing there; global creations add a reference to a case's CaseProps and
 * subscribe to change events that copy changed properties into the current case. Save and Restore
 * share a binary layout of a version int, a count and flagged records, while the merge methods
 * copy properties and their groups into another list, renaming clashing formula properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BelneLia.TorroRex.Infrastructure;
using System.Linq;

namespace BelneLia.TorroRex.AfamData
{
    internal class AfamPropertyList : IAfamPropertyList
    {
        /// <summary>
        /// Role of a list: BuiltIn is the copy read from the embedded resource, which Save refuses
        /// to write and removal refuses to shrink; Global is the shared table; Local belongs to one
        /// case. Save, removal, creation and change handling all branch on it.
        /// </summary>
        public enum PropertyListType
        {
            BuiltIn = 0,
            Global,
            Local
        }

        /// <summary>
        /// Identity generated once per instance at construction; Save does not write it, so a
        /// restored list gets a fresh value.
        /// </summary>
        public Guid uuid
        {
            get { return _ident; }
        }

        /// <summary>
        /// Factory definitions read from the embedded resource and shared by every instance; the
        /// first record seen for a name is kept, and the reset methods prefer it over the base
        /// table entry.
        /// </summary>
        private static Dictionary<string, AfamProperty> _propertiesFactoryDefault = new Dictionary<string, AfamProperty>();

        /// <summary>
        /// Written as the first int of every stream Save produces.
        /// </summary>
        const int _internalVersion = 1;
        /// <summary>
        /// Per instance, so each list that runs RestoreList fills the static defaults on its first
        /// call; later calls skip that step, and duplicate names would be ignored anyway.
        /// </summary>
        bool _isFactoryDefault;

        /// <summary>
        /// The shared global table returned by GetTable, set by whichever default or bool
        /// constructor runs first.
        /// </summary>
        private static AfamPropertyList theTable = null;
        /// <summary>
        /// Built-in list built alongside theTable; global removal, global save and the reset
        /// methods look definitions up in it.
        /// </summary>
        private static AfamPropertyList baseTable = null;

        protected IAfamCase _case;

        /// <summary>
        /// Keyed by property name and also by each alias, so several keys can point at one object;
        /// an entry whose key differs from the value's Name is an alias entry, which Properties and
        /// the save methods skip.
        /// </summary>
        protected Dictionary<string, AfamProperty> _properties = new Dictionary<string, AfamProperty>();

        private Guid _ident = Guid.NewGuid();
        /// <summary>
        /// While true, change events do not copy properties into the case list; Restore holds it
        /// true while loading.
        /// </summary>
        private bool _suspendSave;
        private AfamPropertyGroupList _groupList;
        private PropertyListType _listType;

        /// <summary>
        /// Gives a Global list that stays empty, since only the bool constructor loads the
        /// resource; if a table already exists, this list is not registered as the table.
        /// </summary>
        public AfamPropertyList()
        {
            _case = null;
            _suspendSave = false;
            _groupList = new AfamPropertyGroupList(this);
            // A list made with the default constructor that becomes the table also builds the
            // built-in base table, which the global removal and save paths compare against.
            if (theTable == null)
            {
                theTable = this;
                baseTable = new AfamPropertyList(true);
            }
            _listType = PropertyListType.Global;
        }

        /// <summary>
        /// Local list tied to a case; it starts empty, and properties created in it are also
        /// created in the global table when missing there.
        /// </summary>
        public AfamPropertyList(IAfamCase afamCase)
        {
            _case = afamCase;
            _suspendSave = false;
            _groupList = new AfamPropertyGroupList(this);
            _listType = PropertyListType.Local;
        }

        /// <summary>
        /// When no table exists, this instance becomes theTable and the nested call with true
        /// builds baseTable; that nested call finds theTable already set, so it just becomes
        /// BuiltIn and loads the resource. The type is set before RestoreList because Restore
        /// subscribes to change events only for Global lists.
        /// </summary>
        public AfamPropertyList(bool isBase)
        {
            _case = null;
            _suspendSave = false;
            _groupList = new AfamPropertyGroupList(this);
            if (theTable == null)
            {
                theTable = this;
                baseTable = new AfamPropertyList(true);
            }
            if (isBase)
                _listType = PropertyListType.BuiltIn;
            else
                _listType = PropertyListType.Global;
            RestoreList();
        }

        public static AfamPropertyList GetTable()
        {
            if (theTable == null)
            {
                // With no table yet, GetTable builds the global list, which registers itself as
                // the table and builds the built-in base table.
                theTable = new AfamPropertyList(false);
            }
            return theTable;
        }

        /// <summary>
        /// Yields only primary entries, skipping alias keys, so each property appears once even if
        /// it has several aliases; order follows the dictionary.
        /// </summary>
        public IEnumerable<IAfamProperty> Properties
        {
            get
            {
                foreach (KeyValuePair<string, AfamProperty> pair in _properties)
                {
                    if (pair.Key.CompareTo(pair.Value.Name) == 0)
                        yield return pair.Value;
                }
            }
        }

        /// <summary>
        /// For a Global list, a non-formula property that still equals its built-in definition
        /// cannot be removed and false is returned. Otherwise the entry is removed only when the
        /// key is the property's name and holds this exact object, so an equal copy or an alias key
        /// does not match; the loop returns right after Remove, before enumeration continues.
        /// </summary>
        public bool RemoveProperty(IAfamProperty property)
        {
            if (_listType == PropertyListType.BuiltIn)
                return false;

            if (_listType == PropertyListType.Global)
            {
                AfamProperty tableProp = (AfamProperty)baseTable.Find(property.Name);
                if (tableProp != null && !tableProp.IsFormula)
                {
                    if (tableProp.AreEqual((AfamProperty)property))
                        return false;
                }
            }

            foreach (KeyValuePair<string, AfamProperty> pair in _properties)
            {
                if (pair.Key == property.Name && pair.Value == property)
                {
                    return _properties.Remove(pair.Key);
                }
            }
            return false;
        }

        /// <summary>
        /// Same rules as RemoveProperty(IAfamProperty); after removing the entry it also removes
        /// the same-named member of the User Defined group when that group exists.
        /// </summary>
        public bool RemovePropertyFromTheTable(IAfamProperty property)
        {
            if (_listType == PropertyListType.BuiltIn)
                return false;

            if (_listType == PropertyListType.Global)
            {
                AfamProperty tableProp = (AfamProperty)baseTable.Find(property.Name);
                if (tableProp != null && !tableProp.IsFormula)
                {
                    if (tableProp.AreEqual((AfamProperty)property))
                        return false;
                }
            }

            foreach (KeyValuePair<string, AfamProperty> pair in _properties)
            {
                if (pair.Key == property.Name && pair.Value == property)
                {
                    var temp = _properties.Remove(pair.Key);
                    //check if it is used in any Property groups and removed it or not
                    var group = _groupList.Find("User Defined");
                    IAfamProperty newprop = null;
                    if (group != null)
                    {
                        foreach (var prop in group.Properties)
                        {
                            if (prop.Name == property.Name)
                            {
                                newprop = prop;
                                break;
                            }
                        }
                        group.RemoveProperty(newprop);
                    }
                    
                    return temp;
                }
            }
            return false;
        }

        /// <summary>
        /// The built-in check uses Find, so an alias resolves to its property, but the entry is
        /// removed only when the key is the property's own name; a call made with an alias returns
        /// false and alias keys stay in place.
        /// </summary>
        public bool RemoveProperty(string name)
        {
            bool result = false;
            if (_listType == PropertyListType.BuiltIn)
                return false;

            AfamProperty toRemove;

            if (_listType == PropertyListType.Global)
            {
                AfamProperty tableProp = (AfamProperty)baseTable.Find(name);
                if (tableProp != null && !tableProp.IsFormula)
                {
                    if (tableProp.AreEqual((AfamProperty)Find(name)))
                        return false;
                }
            }

            toRemove = null;
            if (_properties.TryGetValue(name, out toRemove) && toRemove.Name.CompareTo(name) == 0)
            {
                result = _properties.Remove(name);
            }
            return result;
        }

        /// <summary>
        /// Adds a plain property to this list only: nothing is copied to the global table, no case
        /// reference is made and no change subscription is added. Returns null when the name, or an
        /// alias key equal to it, is taken.
        /// </summary>
        public IAfamProperty CreatePropertyParallel(string name)
        {
            if (_properties.ContainsKey(name))
                return null;

            var prop = new AfamProperty();
            prop.Name = name;
            _properties[name] = prop;
            return prop;
        }

        /// <summary>
        /// Returns null if the key is taken. A Local list also creates the name in the global table
        /// when missing; that nested call makes a separate object there and, being Global,
        /// references it from the current case's CaseProps and subscribes to its changes. A Global
        /// list does the same for its own new object.
        /// </summary>
        public IAfamProperty CreateProperty(string name)
        {
            if (_properties.ContainsKey(name))
                return null;

            var prop = new AfamProperty();
            prop.Name = name;
            _properties[name] = prop;
            if (_listType == PropertyListType.Local)
            {
                if (GetTable().Find(name) == null)
                {
                    GetTable().CreateProperty(name);
                }
            }
            else if (_listType == PropertyListType.Global)
            {
                AfamCaseManager.GetCaseManager().CurrentCase.CaseProps.AddPropertyRef(name, prop);
            }
            if (_listType == PropertyListType.Global)
                prop.PropertyChanged += list_PropertyChanged;
            return prop;
        }

        /// <summary>
        /// Formula version of CreateProperty: the property carries its group, display formula,
        /// engine formula and the names it depends on, and it is passed on to the global table and
        /// the current case in the same way.
        /// </summary>
        public IAfamProperty CreateFormulaProperty(string name, string group,
            string formulaString, string formulaForEngine, List<string> independentProperties)
        {
            if (_properties.ContainsKey(name))
                return null;

            var prop = new AfamProperty(true, group, formulaString, formulaForEngine, independentProperties);
                        
            prop.Name = name;
            _properties[name] = prop;
            if (_listType == PropertyListType.Local)
            {
                if (GetTable().Find(name) == null)
                {
                    GetTable().CreateFormulaProperty(name, group, formulaString, formulaForEngine, independentProperties);
                }
            }
            else if (_listType == PropertyListType.Global)
            {
                AfamCaseManager.GetCaseManager().CurrentCase.CaseProps.AddPropertyRef(name, prop);
            }
            if (_listType == PropertyListType.Global)
                prop.PropertyChanged += list_PropertyChanged;

            return prop;
        }

        /// <summary>
        /// Same as the overload above, but the given case receives the reference instead of the
        /// case manager's current case, and that case is passed on when the global table is filled.
        /// </summary>
        public IAfamProperty CreateFormulaProperty(string name, string group,
            string formulaString, string formulaForEngine, List<string> independentProperties, AfamCase aCase)
        {
            if (_properties.ContainsKey(name))
                return null;

            var prop = new AfamProperty(true, group, formulaString, formulaForEngine, independentProperties);

            prop.Name = name;
            _properties[name] = prop;
            if (_listType == PropertyListType.Local)
            {
                if (GetTable().Find(name) == null)
                {
                    GetTable().CreateFormulaProperty(name, group, formulaString, formulaForEngine, independentProperties, aCase);
                }
            }
            else if (_listType == PropertyListType.Global)
            {
                aCase.CaseProps.AddPropertyRef(name, prop);
            }
            if (_listType == PropertyListType.Global)
                prop.PropertyChanged += list_PropertyChanged;

            return prop;
        }

        /// <summary>
        /// Creates a User Defined formula property through CreateFormulaProperty, so the name also
        /// reaches the global table or the current case as that method decides, and null comes back
        /// when the name is taken. It then puts the property in the User Defined group, creating
        /// the group if needed, and fills its tag, blending methods, limits and output format.
        /// </summary>
        public IAfamProperty CreateHysysUserProp(string name)
        {
            var cm = AfamCaseManager.GetCaseManager();
            var independentProperties = new List<string>();
            independentProperties.Add("CurveFitData: : : : ");

            var prop = (AfamProperty)CreateFormulaProperty(name, "User Defined", "1*CurveFitData",
                                                           "1*CurveFitData: : : : ", independentProperties);
            if (prop == null)
                return null;

            var group = _groupList.Find("User Defined");
            if (group == null)
                group = _groupList.CreateGroup("User Defined");
            group.AddProperty(prop);

            // Gives a tag not yet used in this list; with AAA and AA1 already present the result
            // is AA2, as traced in MergePIMSTag.
            var tag = MergePIMSTag("AAA", this);

            prop.PIMSTag = tag;
            prop.AddBlendingMethod("MassBlend");
            prop.AddBlendingMethod("VolumeBlend");
            prop.AddBlendingMethod("MoleBlend");
            prop.BlendingMethod = "MoleBlend";
            prop.LowerLimit = -1e20;
            prop.UpperLimit = 1e20;
            prop.OutputFormat = "%6.2f";
            return prop;
        }

        #region combine multiple lists
        /// <summary>
        /// Copying between lists goes through MergeInto or MergeUserInto instead.
        /// </summary>
        public void Merge(IAfamPropertyList other)
        {
            throw new NotSupportedException("Merge is not supported");
        }

        /// <summary>
        /// Copies every entry, alias keys included, into the target by reference, so both lists
        /// then share the same AfamProperty objects. The cast requires the target to be an
        /// AfamPropertyList.
        /// </summary>
        public void MergeInto(IAfamPropertyList other)
        {
            var otherList = (AfamPropertyList)other;

            foreach (KeyValuePair<string, AfamProperty> pair in _properties)
            {
                AfamProperty prop = pair.Value;
                if (otherList._properties.ContainsKey(pair.Key))
                {
                    otherList._properties[pair.Key] = prop;

                    // Here an empty group name is skipped, while the new-key branch below skips
                    // only null.
                    if (!string.IsNullOrEmpty(pair.Value.GroupName))
                    {
                        var group = otherList._groupList.Find(pair.Value.GroupName);
                        if (group != null)
                            group.ModifyProperty(prop);
                    }
                }
                else
                { // place it in the target list
                    otherList._properties.Add(pair.Key, prop);
                    // A new key joins its named group, creating it; a property with no group lands
                    // in User Defined only when it is a formula.
                    if (pair.Value.GroupName != null)
                    {
                        // Add it to a group (create group if it doesn't exist
                        var group = otherList._groupList.Find(pair.Value.GroupName);
                        if (group == null)
                            group = otherList._groupList.CreateGroup(pair.Value.GroupName);
                        group.AddProperty(prop);
                    }
                    else
                    {
                        // Is it a formula variable?
                        if (prop.IsFormula)
                        {
                            var groupName = "User Defined";
                            var group = otherList._groupList.Find(groupName);
                            if (group == null)
                                group = otherList._groupList.CreateGroup(groupName);
                            group.AddProperty(prop);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies only formula properties, looked up by Name rather than by key. A name new to the
        /// target is added to its group or to User Defined; an existing name whose CompareTo gives
        /// -1 is added again under a fresh name and tag, and other existing names are left alone.
        /// </summary>
        public void MergeUserInto(IAfamPropertyList other)
        {
            var otherList = (AfamPropertyList)other;

            foreach (KeyValuePair<string, AfamProperty> pair in _properties)
            {
                AfamProperty prop = pair.Value;
                var name = prop.Name;
                if (prop.IsFormula)
                {
                    if (otherList._properties.ContainsKey(name))
                    {
                        var check = prop.CompareTo(otherList._properties[name]); // if ==-1, mismatch                       
                        if (check == -1)
                        {
                            // Renaming changes the same object this list still holds under its old
                            // key, so afterwards its key here no longer matches its Name.
                            var newName = MergePropertyName(name, otherList._properties.Keys.ToList());
                            var newPIMSTag = MergePIMSTag(prop.PIMSTag, otherList);
                            prop.Name = newName;
                            prop.PIMSTag = newPIMSTag;
                            otherList._properties.Add(newName, prop);
                            if (pair.Value.GroupName != null)
                            {
                                // Add it to a group (create group if it doesn't exist)
                                var group = otherList._groupList.Find(pair.Value.GroupName);
                                if (group == null)
                                    group = otherList._groupList.CreateGroup(pair.Value.GroupName);
                                group.AddProperty(prop);
                            }
                        }                        
                    }
                    else
                    { // place it in the target list
                        otherList._properties.Add(name, prop);
                        if (pair.Value.GroupName != null)
                        {
                            // Add it to a group (create group if it doesn't exist
                            var group = otherList._groupList.Find(pair.Value.GroupName);
                            if (group == null)
                                group = otherList._groupList.CreateGroup(pair.Value.GroupName);
                            group.AddProperty(prop);
                        }
                        else
                        {
                            var groupName = "User Defined";
                            var group = otherList._groupList.Find(groupName);
                            if (group == null)
                                group = otherList._groupList.CreateGroup(groupName);
                            group.AddProperty(prop);
                        }
                    }
                    // Runs for every formula entry, added or not; the handler belongs to this list
                    // and returns early unless this list is Global too.
                    if (otherList._listType == PropertyListType.Global)               
                        prop.PropertyChanged += list_PropertyChanged;
                }
            }
        }

        #endregion combine other to this list
            
        /// <summary>
        /// Replaces the tail of the original tag with the counter until the result is unused in the
        /// list: AAA with AAA taken gives AA1, then AA2, and from counter 10 two characters are
        /// replaced, giving A10. The tag never grows longer; once the counter has as many digits as
        /// the tag has characters, the loop stops and returns the last candidate, or the unchanged
        /// tag if none was tried.
        /// </summary>
        private string MergePIMSTag(string tag, AfamPropertyList list)
        {
            string newPIMSTag = tag;
            int counter = 1;
            List<String> pimsList = list.PIMSList();

            while (pimsList.Contains(newPIMSTag))
            {
                if (tag.Length - (counter.ToString().Length) < 1)
                {
                    break;
                }
                newPIMSTag = tag.Substring(0, tag.Length - (counter.ToString().Length)) + counter;

                counter++;
            }
            return newPIMSTag;
        }

        /// <summary>
        /// Builds a name not in propNames: a trailing -number is stripped, the base is cut to 10
        /// characters, and -1, -2 and so on are appended. Example: Sulfur-2 already present gives
        /// base Sulfur and first candidate Sulfur-1. A name not present is returned unchanged.
        /// </summary>
        private string MergePropertyName(string name, List<string> propNames)
        {
            var newPropertyName = name;
            var basePropName = name;
            int count = 1;

            // Hack to keep names shorter if possible
            if (basePropName.Contains("-"))
            {
                // Only the text after the first hyphen is tested, so A-B-3 keeps its full base
                // because B-3 does not parse.
                string suffix = basePropName.Substring(basePropName.IndexOf("-") + 1).Trim();
                int suffixNum = 0;
                if (Int32.TryParse(suffix, out suffixNum))
                {
                    basePropName = basePropName.Substring(0, basePropName.IndexOf("-")).Trim();
                }
            }
            // Hack to keep names weithin max character limit for a variable
            if (basePropName.Length > 10)
            {
                basePropName = basePropName.Substring(0, 10);
            }

            while (propNames.Contains(newPropertyName))
            {
                // From count 10 the suffix has two digits, so the base drops to 9 characters and
                // the candidate stays at 12 characters, the same as a 10-character base with a
                // one-digit suffix.
                if (count == 10)
                {
                    if (basePropName.Length > 9)
                    {
                        basePropName = basePropName.Substring(0, 9);
                    }
                }

                newPropertyName = basePropName + "-" + count++;
            }

            return newPropertyName;
        }

      /// <summary>
       /// If a property doesn't already exist then add the prop
       /// otherwise keep the existing property.
       /// </summary>
       /// <param name="prop">property to add</param>
        public void MergeSingleProp(AfamProperty prop)
        {
            // Keyed by the property's Name; an existing entry wins even if it is a different
            // object, which is what list_PropertyChanged relies on when copying into the case
            // list.
            if (_properties.ContainsKey(prop.Name))
                return;
            _properties.Add(prop.Name, prop);
        }

      /// <summary>
      /// Finds a property in the list using a given name.
      /// </summary>
      /// <param name="name">Case-sensitive name of the property to search</param>
      /// <returns>The property if found or null</returns>
        public IAfamProperty Find(string name)
        {
            AfamProperty prop = null;

            // A direct key lookup finds names and registered alias keys; only on a miss are the
            // AliasList values of every property scanned, using string.Compare's
            // culture-sensitive, case-sensitive comparison and returning the first match in
            // dictionary order.
            if (!_properties.TryGetValue(name, out prop))
            {
                prop = null;
                foreach (var afamProp in _properties.Values)
                {
                    foreach (string alias in afamProp.AliasList)
                    {
                        if (string.Compare(alias, name) == 0)
                        {
                            prop = afamProp;
                            break;
                        }
                    }
                    if (prop != null)
                    {
                        break;
                    }
                }
            }
            return prop;
        }     

      /// <summary>
      /// Tells whether the requested property is a builtin property or a user defined one
      /// </summary>
      /// <param name="name">case sensitive name of the property to check</param>
      /// <returns>true if it's a builtin property, false otherwise</returns>
        public bool IsBuiltIn(string name)
        {            
            AfamProperty prop = null;

            if (!_properties.TryGetValue(name, out prop))
            {
                prop = null;
                foreach (var afamProp in _properties.Values)
                {
                    foreach (string alias in afamProp.AliasList)
                    {
                        if (string.Compare(alias, name) == 0)
                        {
                            prop = afamProp;
                            break;
                        }
                    }
                    if (prop != null)
                    {
                        break;
                    }
                }
            }
            // Uses the same lookup as Find; an unknown name gives false, and any found property
            // outside the User Defined group counts as built-in, including one with no group.
            if (prop == null)
                return false;
            if (prop.GroupName == "User Defined")
                return false;
            return true;
        }

        /// <summary>
        /// Returns the first entry in dictionary order whose tag compares equal, alias entries
        /// included; a null argument returns null.
        /// </summary>
        public IAfamProperty FindByPIMSTag(string pimsTag)
        {
            if (pimsTag == null)
                return null;

            foreach (var kvp in _properties)
            {
                if (pimsTag.CompareTo(kvp.Value.PIMSTag) == 0)
                    return kvp.Value;
            }
            return null;
        }

        /// <summary>
        /// One tag per dictionary key, so a property with aliases contributes its tag several times
        /// and null tags are included; MergePIMSTag only tests membership.
        /// </summary>
        public List<String>PIMSList()
        {
            var list = new List<String>();
            foreach (var value in _properties.Values)
            {
                list.Add(value.PIMSTag);
            }
            return list;                
        }
        public IAfamPropertyGroupList GroupList
        {
            get { return _groupList; }
        }

        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            throw new NotSupportedException("Compare is not supported");
        }

        public Guid ObjectType
        {
            get { throw new NotSupportedException("ObjectType is not supported"); }
        }

        /// <summary>
        /// Stores the given object under the name, replacing any entry already there, so the name
        /// then points at the caller's object; the Create methods of a Global list call this on a
        /// case's CaseProps. The argument must be an AfamProperty.
        /// </summary>
        public bool AddPropertyRef(string name, IAfamProperty prop)
        {
            if (Properties == null)
                return false;
            if (_properties.ContainsKey(name))
            {
                _properties[name] = (AfamProperty)prop;
                return true;
            }
            _properties.Add(name, (AfamProperty)prop);
            return true;
        }

        /// <summary>
        /// Dispatches on the role: Local writes every entry and Global writes only entries that
        /// differ from the built-in table, while a BuiltIn list throws. dver is passed through to
        /// each property's Save.
        /// </summary>
        public void Save(Stream saveStream, double dver = -1)
        {
            if (_listType == PropertyListType.BuiltIn)
                throw new NotSupportedException("Cannot save the built-in PropertyList");

            if (_listType == PropertyListType.Local)
                LocalSave(saveStream, dver);

            if (_listType == PropertyListType.Global)
                GlobalSave(saveStream, dver);
        }

        /// <summary>
        /// Layout: version int, record count, then for each record a true flag followed by the
        /// property's own data, which Restore reads back.
        /// </summary>
        private void GlobalSave(Stream saveStream, double dver = -1)
        {
            BinaryWriter writer = new BinaryWriter(saveStream);

            //save only the independent properties that
            //are different from the factory definition ones;
            //comparing on name, value, lower limit, upper limit,
            //dimenstion, and blending methods

            //list of properties that need to be saved
            List<AfamProperty> propsToBeSaved = new List<AfamProperty>();
            // Primary entries are found by a case-insensitive match of key and Name, unlike the
            // exact test in Properties.
            foreach (KeyValuePair<string, AfamProperty> pair in _properties)
            {
                //skip alias pairs which only have key-value pair in the _property list, no group info
                if (pair.Key.ToUpperInvariant().CompareTo(pair.Value.Name.ToUpperInvariant()) != 0)
                    continue;

                AfamProperty currentProp = pair.Value;
                AfamProperty tableProp = (AfamProperty)baseTable.Find(currentProp.Name);

                //if it's a new added property that doesn't exist in factory default propertyList.dat, 
                //then save it and add to propsToBeSaved
                if (tableProp == null)
                {
                    propsToBeSaved.Add(currentProp);
                    continue;
                }

                //if any AfamProperty object's properties have been changed
                //then save it
                if (!currentProp.AreEqual(tableProp))
                {
                    if (!propsToBeSaved.Contains(currentProp))
                        propsToBeSaved.Add(currentProp);
                }

                // A default unit present on one side only forces a save even when AreEqual
                // reported a match.
                if ((currentProp.DefaultUnit != null && tableProp.DefaultUnit == null) ||
                    (currentProp.DefaultUnit == null && tableProp.DefaultUnit != null))
                {
                    propsToBeSaved.Add(currentProp);
                    continue;
                }

                //if it's a formula property, whether modified or not, save it
                if (currentProp.IsFormula)
                {
                    if (!propsToBeSaved.Contains(currentProp))
                        propsToBeSaved.Add(currentProp);
                }
                if (currentProp.FormulaMethods.Count() != 0)
                {
                    if (!propsToBeSaved.Contains(currentProp))
                        propsToBeSaved.Add(currentProp);
                }
            }           
            writer.Write(_internalVersion);

            //save number of changed properties
            writer.Write(propsToBeSaved.Count);
            // The writer is flushed, not disposed, before the stream is handed to each property,
            // so its bytes come before the property data and the caller's stream stays open.
            writer.Flush();

            foreach (AfamProperty property in propsToBeSaved)
            {
                writer.Write(true);
                writer.Flush();
                property.Save(saveStream, dver);
            }
            writer.Flush();
            
        }


        /// <summary>
        /// Writes the full key count, aliases included, and one flag per key: true plus the
        /// property data for a primary entry, false alone for an alias key, so Restore's counted
        /// loop reads exactly one flag per key. Restore rebuilds alias keys from each restored
        /// property's AliasList.
        /// </summary>
        private void LocalSave(Stream saveStream, double dver = -1)
        {
            BinaryWriter writer = new BinaryWriter(saveStream);
            writer.Write(_internalVersion);
            writer.Write(_properties.Count);
            writer.Flush();
            foreach (KeyValuePair<string, AfamProperty> pair in _properties)
            {
                //skip alias pairs which only have key-value pair in the _property list, no group info
                if (pair.Key.ToUpperInvariant().CompareTo(pair.Value.Name.ToUpperInvariant()) == 0)
                {
                    writer.Write(true);
                    writer.Flush();
                    pair.Value.Save(saveStream, dver);
                }
                else
                    writer.Write(false);
            }
            writer.Flush();
        }

        /// <summary>
        /// Reads the layout both save methods write; the embedded resource uses the same layout. A
        /// record whose name is already a key replaces that entry, and each alias in the new
        /// AliasList then becomes a key for it, overwriting any entry with that key.
        /// </summary>
        public void Restore(Stream saveStream)
        {
            // Held true so change events fired while loading are not copied into the case list.
            _suspendSave = true;
            var reader = new BinaryReader(saveStream);
            var internalVersion = reader.ReadInt32();
            var propertyCount = reader.ReadInt32();
            int i = 0;
            while (i < propertyCount)
            {
                if (reader.ReadBoolean()) 
                {
                    var newProp = new AfamProperty();
                    newProp.Restore(saveStream);

                    if (_properties.ContainsKey(newProp.Name))
                    {
                        // The old object is taken out of its group too, so the group does not keep
                        // a property this list no longer stores.
                        var oldProp = _properties[newProp.Name];                       
                        _properties.Remove(newProp.Name);                        
                        if (oldProp.GroupName != null)
                        {
                            var group = _groupList.Find(oldProp.GroupName);
                            if (group != null)
                            {                               
                                group.RemoveProperty(oldProp);
                            }
                        }
                    }
                   
                    _properties[newProp.Name] = newProp;

                    // Only the Global list listens, and list_PropertyChanged checks the role
                    // again.
                    if (_listType == PropertyListType.Global)
                        newProp.PropertyChanged += list_PropertyChanged;

                    var aliasList = newProp.AliasList;             
         
                    if (aliasList != null)
                    {
                        foreach (var alias in aliasList)
                        {
                            _properties[alias] = newProp;
                        }
                    }

                    // The property joins its group, which is created on first use.
                    if (newProp.GroupName != null)
                    {
                        // Add it to a group (create group if it doesn't exist)
                        var group = _groupList.Find(newProp.GroupName);
                        if (group == null)
                            group = _groupList.CreateGroup(newProp.GroupName);
                        group.AddProperty(newProp);
                    }                                       
                }
                i++;
            }
            _suspendSave = false;
        }

        /// <summary>
        /// Reacts to a change in a Global list by adding the property to the current case's
        /// CaseProps through MergeSingleProp, which keeps any entry already stored under that name;
        /// with no current case, nothing happens.
        /// </summary>
        void list_PropertyChanged(object sender, PropEventArgs e)
        {
            if (_listType != PropertyListType.Global)
                return;
            if (_suspendSave)
                return;
            //Add the prop to oppropertylist while its value is changed.
            var prop = e.Prop;
            if (AfamCaseManager.GetCaseManager().CurrentCase != null)
            {
                var opCaseProps = (AfamPropertyList)AfamCaseManager.GetCaseManager().CurrentCase.CaseProps;
                opCaseProps.MergeSingleProp(prop);
            }                        
        }

        /// <summary>
        /// Discards all entries and groups and reloads from the embedded resource; if this instance
        /// ran RestoreList before, the static factory defaults are not reread.
        /// </summary>
        public void ResetPropertyList()
        {

            _properties = new Dictionary<string, AfamProperty>();
            _groupList = new AfamPropertyGroupList(this);
            RestoreList();           
        }
        
        /// <summary>
        /// Reads the embedded resource a second time only to fill the static factory-default
        /// dictionary; the properties go nowhere else, and a missing resource leaves the dictionary
        /// as it is.
        /// </summary>
        public void RestoreListDefault()
        {
            Stream baseList = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("BelneLia.TorroRex.AfamData.propertyTable.dat");
            if (baseList == null)
            {
                return;
            }
            BinaryReader tableReader = new BinaryReader(baseList);
            var internalVersion = tableReader.ReadInt32();
            var propertyCount = tableReader.ReadInt32();
            int i = 0;
            while (i < propertyCount)
            {
                if (tableReader.ReadBoolean())
                {
                    var newProp = new AfamProperty();
                    newProp.Restore(baseList);                    
                    //save factory default config.
                    if (!_propertiesFactoryDefault.ContainsKey(newProp.Name))
                        _propertiesFactoryDefault.Add(newProp.Name, newProp);
                }
                i++;
            }
        }

        /// <summary>
        /// Loads the embedded resource into this list, leaving the list unchanged if the resource
        /// is missing; the first call on each instance also fills the factory defaults.
        /// </summary>
        public void RestoreList()
        {
            Stream baseList = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("BelneLia.TorroRex.AfamData.propertyTable.dat");
            if (baseList == null)
            {
                return;                
            }
            Restore(baseList);           
            if (!_isFactoryDefault)
            {
                RestoreListDefault();
                _isFactoryDefault = true;
            }           
        }

      /// <summary>
      /// property to control if changes to properties will be saved on recalculate of assay (only check is AfamPropertyList_PropertyChange)
      /// </summary>
        public bool SuspendSave
        {
            get { return _suspendSave; }
            set { _suspendSave = value; }
        }

        /// <summary>
        /// Registers another key for the same object; Dictionary.Add throws if the alias is already
        /// a key. Alias keys are skipped by Properties and by both save methods.
        /// </summary>
        public void CreateAlias(string alias, AfamProperty property)
        {
            _properties.Add(alias, property);
        }

        /// <summary>
        /// Copies the definition back into the given object in place and leaves formula properties
        /// alone; the source is the factory default for the name when present, otherwise the base
        /// table entry. Being static, it depends on baseTable having been built.
        /// </summary>
        public static void ResetProperty(AfamProperty prop)
        {
            if (prop.IsFormula)
                return;
            //Reset to table
            var tabProp = baseTable.Find(prop.Name) as AfamProperty;
            if (_propertiesFactoryDefault.ContainsKey(prop.Name))
            {
                tabProp = _propertiesFactoryDefault[prop.Name];
            }
            prop.Duplicate(tabProp, true);
        }

        //create a property value
        public IAfamPropertyValue newValue()
        {
            return new AfamPropertyValue();
        }

        /// <summary>
        /// Puts a fresh copy of the definition under the name, preferring the factory default over
        /// the base table, and removes the entry when neither has it. Only the name key changes, so
        /// alias keys and other holders of the old object keep it, and the new object gets no
        /// change subscription.
        /// </summary>
        public void ResetTableProperty(string propName)
        {
            if (_properties.ContainsKey(propName))
            {
                var newProp = new AfamProperty();
                var tabProp = baseTable.Find(propName) as AfamProperty;
                if (_propertiesFactoryDefault.ContainsKey(propName))
                {
                    tabProp = _propertiesFactoryDefault[propName];
                }
                if (tabProp != null)
                {
                    newProp.Duplicate(tabProp);
                    _properties[propName] = newProp;
                }
                //Remove from table
                else
                    _properties.Remove(propName);
            }
        }

        /// <summary>
        /// Returns the names in the User Defined group in its enumeration order, or null, not an
        /// empty array, when the group does not exist.
        /// </summary>
        public string[] GetUserProperties()
        {
            var group1 = _groupList.Find("User Defined");
            if (group1 == null)
                return null;
            
            string[] rlist = new string[group1.Properties.Count()];
            int i = 0;
         
            foreach (IAfamProperty prop in group1.Properties)
            {
                rlist[i] = prop.Name;
                i = i + 1;
            }
            return rlist;
        }

        /// <summary>
        /// Renames a property in this list, in the current case's CaseProps, in every assay's
        /// ReferencedProperties and in the case's PureCaseProps. Each ChangeName result is ignored,
        /// so a list lacking the name is skipped quietly; a current case must exist.
        /// </summary>
        public void ChangeHysysName(string oldName, string newName)
        {
            ChangeName(oldName, newName);

            IAfamCase case1 = AfamCaseManager.GetCaseManager().CurrentCase;
            ((AfamPropertyList)(case1.CaseProps)).ChangeName(oldName, newName);
            IEnumerable<IAfamAssay> assayps1 = case1.Assays;
            foreach (IAfamAssay assay1 in assayps1)
            {
                ((AfamPropertyList)assay1.ReferencedProperties).ChangeName(oldName, newName);
            }

            if (case1.PureCaseProps.ContainsKey(oldName))
            {
                case1.PureCaseProps.Add(newName, case1.PureCaseProps[oldName]);
                case1.PureCaseProps.Remove(oldName);
            }
        }

        /// <summary>
        /// Find also resolves aliases, so when oldName is an alias only that alias key is replaced
        /// and the key under the real name stays. Dictionary.Add throws if newName is already a
        /// key, and by then the property's name has already been updated.
        /// </summary>
        public bool ChangeName( string oldName, string newName )
        {
            var prop = (AfamProperty)this.Find(oldName);
            if (prop == null)
                return false;

            prop.UpdateName(newName);
            _properties.Remove(oldName);
            _properties.Add(newName, prop);

            return true;
        }   
    
    }

}
