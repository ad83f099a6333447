/*
 * Keeps the catalogue of components for a case: names loaded from the shared ComponentsTable plus
 * user-added ones held as AfamComponent objects, with maps between engine names, aliases, display
 * names and Hysys names, and a sorted map of groups. _componentDirectory is the master index, and
 * its flag says whether a name is served from the table (true) or from _internalComponents
 * (false). A main list can be tied to a separate case list through MergeComponentList; after that,
 * adds, removes, updates and property edits made on the main list are replayed on the case list.
 * Removes and updates mark the current case dirty on whichever list does not forward them. Only
 * the internal components are persisted, by Save and Restore, in a versioned binary layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// The field of a component that UpdateComponent changes.
    /// </summary>
    internal enum AfamComponentField
    {
        /// <summary>
        /// Value 0: the item passed when a component is renamed.
        /// </summary>
        Component = 0,
        /// <summary>
        /// Value 1: the item passed when a component moves to another group.
        /// </summary>
        GroupName = 1
    }

    /// <summary>
    /// A process-wide list comes from GetTable; case lists are built with the bool constructor and
    /// filled by merging, adding or restoring.
    /// </summary>
    internal class AfamComponentList : IAfamComponentList, IAfamObject
    {
        /// <summary>
        /// The item numbers that AfamComponent hands to UpdateComponent.
        /// </summary>
        internal static class AfamComponentUpdateType
        {
            /// <summary>
            /// Mirrors the enum values so UpdateComponent can compare them either way.
            /// </summary>
            public const int Name = (int)AfamComponentField.Component;
            public const int GroupChanged = (int)AfamComponentField.GroupName;
            /// <summary>
            /// Has no enum member; UpdateComponent treats it as a request to register newValue as
            /// an alias.
            /// </summary>
            public const int AddAlias = 2;
        }

        /// <summary>
        /// Group name to the engine names in it; being sorted by the default string comparer,
        /// Groups yields names in that order.
        /// </summary>
        private SortedDictionary<string, List<string>> _groupNames = new SortedDictionary<string, List<string>>();
        /// <summary>
        /// Written first by Save; Restore reads the flag that follows the components only when the
        /// stored version is above 0.
        /// </summary>
        private const int _internalVersion = 1;
        /// <summary>
        /// Shared instance handed out by GetTable; created on first request.
        /// </summary>
        private static AfamComponentList theTable;
        private Guid _ident = Guid.NewGuid();
        /// <summary>
        /// Re-fetched by ResetTable, because ComponentsTable.ResetTable may replace the shared
        /// table.
        /// </summary>
        private ComponentsTable _compTable;
        /// <summary>
        /// Upper-cased engine name to the components held in memory: user-added, merged, restored
        /// or modified ones. These are the only components Save writes.
        /// </summary>
        private Dictionary<string, AfamComponent> _internalComponents = new Dictionary<string, AfamComponent>();
        /// <summary>
        /// True only while AddComponent sets the properties of a new component, so
        /// ComponentModified calls made in that span are ignored.
        /// </summary>
        private bool _suspendSave;
        /// <summary>
        /// Upper-cased alias to upper-cased engine name; FindComponent falls back to it when a name
        /// is not a direct key.
        /// </summary>
        private Dictionary<string, string> _aliasDirectory = new Dictionary<string, string>();
        /// <summary>
        /// Engine name to source flag: true means the component is built from the table on each
        /// lookup, false means it lives in _internalComponents.
        /// </summary>
        private Dictionary<string, bool> _componentDirectory = new Dictionary<string, bool>();
        /// <summary>
        /// Upper-cased engine name to display name; the next map holds the reverse, keeping the
        /// first engine name seen for a display name.
        /// </summary>
        private Dictionary<string, string> _displayDirectory = new Dictionary<string, string>();
        private Dictionary<string, string> _displayNameToEngineDirectory = new Dictionary<string, string>();
        /// <summary>
        /// Upper-cased engine name to Hysys name, consulted ahead of display names when _refFlag is
        /// set; the next map holds the reverse.
        /// </summary>
        private Dictionary<string, string> _hysysDirectory = new Dictionary<string, string>();
        private Dictionary<string, string> _hysysNameToEngineDirectory = new Dictionary<string, string>();
        /// <summary>
        /// Selects Hysys names over display names in the two name-translation methods; it is saved
        /// after the components.
        /// </summary>
        private bool _refFlag;
        /// <summary>
        /// The case list this list forwards changes to; stays null until MergeComponentList is
        /// called with setCaselist true.
        /// </summary>
        private AfamComponentList _caseList;
        /// <summary>
        /// Set for a case list so that it applies forwarded changes and does not forward them
        /// again.
        /// </summary>
        private bool _isCaseList;

        /// <summary>
        /// Returns the shared list, building it from the component table on the first call only.
        /// </summary>
        public static AfamComponentList GetTable()
        {
            if (theTable == null)
            {
                theTable = new AfamComponentList();
            }
            return theTable;
        }

        /// <summary>
        /// Drops every Assay-sourced internal component from all maps, including every alias
        /// pointing to it and its group entry. Other internal components whose names are in the
        /// directory flip back to being served from the table. Afterwards the internal set is
        /// empty, so a following Save writes a count of 0.
        /// </summary>
        public void ResetTable()
        {
            ComponentsTable.ResetTable();
            _compTable = ComponentsTable.GetTable();
            foreach (var caseCompPair in _internalComponents)
            {
                string compName = caseCompPair.Key;
                string dispName = caseCompPair.Value.DisplayName;
                string hysDispName = caseCompPair.Value.HysysDisplayName;
                if (caseCompPair.Value.Source == AfamComponentSource.Assay)
                {
                    if (_componentDirectory.ContainsKey(compName))
                    {
                        _componentDirectory.Remove(compName);
                    }
                    if (_displayDirectory.ContainsKey(compName))
                    {
                        _displayDirectory.Remove(compName);
                    }
                    if (_hysysDirectory.ContainsKey(compName))
                    {
                        _hysysDirectory.Remove(compName);
                    }
                    if (_hysysNameToEngineDirectory.ContainsKey(hysDispName))
                    {
                        _hysysNameToEngineDirectory.Remove(hysDispName);
                    }
                    if (_displayNameToEngineDirectory.ContainsKey(dispName))
                    {
                        _displayNameToEngineDirectory.Remove(dispName);
                    }
                    // Aliases are keyed by alias, so every key has to be scanned to find those
                    // that point at this component.
                    if (_aliasDirectory.ContainsValue(compName))
                    {
                        List<string> aliasesToRemove = new List<string>();
                        // Matches are gathered first and removed afterwards, because removing keys
                        // while enumerating the dictionary's Keys would throw.
                        foreach (string aliasName in _aliasDirectory.Keys)
                        {
                            if (_aliasDirectory[aliasName] == compName)
                            {
                                aliasesToRemove.Add(aliasName);
                            }
                        }
                        foreach (string deadAlias in aliasesToRemove)
                        {
                            _aliasDirectory.Remove(deadAlias);
                        }
                    }
                    string groupName = caseCompPair.Value._groupName;
                    _groupNames[groupName].Remove(compName);
                }
                else if (_componentDirectory.ContainsKey(compName))
                {
                    _componentDirectory[compName] = true;
                }
            }
            // Replaced rather than cleared; any list merged from this one earlier keeps its own
            // dictionary.
            _internalComponents = new Dictionary<string, AfamComponent>();
        }
        /// <summary>
        /// Builds the directory from every table row. Property columns missing from the table
        /// report -1 and are skipped. Names enter the directory as the table gives them, while
        /// alias, display and Hysys keys are upper-cased.
        /// </summary>
        public AfamComponentList()
        {
            _compTable = ComponentsTable.GetTable();
            int groupSeq = _compTable.FindProperty("Group");
            int aliasSeq = _compTable.FindProperty("Aliases");
            int dispSeq = _compTable.FindProperty("DisplayName");
            int hysSeq = _compTable.FindProperty("HysysName");
            int taliasSeq = _compTable.FindProperty("TranslatedAliases");

            for (int ix1 = 0; ix1 < _compTable.NumberOfComponents; ix1++)
            {
                string componentName = _compTable.Components[ix1];
                _componentDirectory.Add(componentName, true);
                if (groupSeq > -1)
                {
                    string groupName = _compTable.getStringValue(ix1, groupSeq);
                    if (groupName == null)
                    {
                        // A component with no group value also skips the alias, display and Hysys
                        // steps below, because continue ends this loop pass.
                        continue;
                    }
                    if (_groupNames.ContainsKey(groupName))
                    {
                        _groupNames[groupName].Add(_compTable.Components[ix1]);
                    }
                    else
                    {
                        List<string> newList = new List<string>();
                        newList.Add(_compTable.Components[ix1]);
                        _groupNames.Add(groupName, newList);
                    }
                }
                if (aliasSeq > -1 && _compTable.hasValue(ix1, aliasSeq))
                {
                    string aliasList = _compTable.getStringValue(ix1, aliasSeq);
                    if (aliasList != null)
                    {
                        // Aliases are semicolon-separated; empty pieces, such as the one after a
                        // trailing ';', are skipped. For example, "ETH;;C2" yields ETH and C2.
                        string[] aliases = aliasList.Split(';');
                        foreach (string alias1 in aliases)
                        {
                            if (alias1 != "")
                            {
                                // When two components share an alias, the first row keeps it.
                                if (!_aliasDirectory.ContainsKey(alias1.ToUpperInvariant()))
                                {
                                    _aliasDirectory.Add(alias1.ToUpperInvariant(), componentName.ToUpperInvariant());
                                }
                            }
                        }
                    }
                }
                if (dispSeq > -1 && _compTable.hasValue(ix1, dispSeq))
                {
                    string displayName = _compTable.getStringValue(ix1, dispSeq);
                    // Add throws if two rows give names that are equal once upper-cased.
                    _displayDirectory.Add(componentName.ToUpperInvariant(), displayName);
                    if (!_displayNameToEngineDirectory.ContainsKey(displayName))
                    {
                        _displayNameToEngineDirectory.Add(displayName, componentName.ToUpperInvariant());
                    }
                }
                if (hysSeq > -1 && _compTable.hasValue(ix1, hysSeq))
                {
                    string hysDisplayName = _compTable.getStringValue(ix1, hysSeq);
                    _hysysDirectory.Add(componentName.ToUpperInvariant(), hysDisplayName);
                    if (!_hysysNameToEngineDirectory.ContainsKey(hysDisplayName))
                    {
                        _hysysNameToEngineDirectory.Add(hysDisplayName, componentName.ToUpperInvariant());
                    }
                }
                if (taliasSeq > -1 && _compTable.hasValue(ix1, taliasSeq))
                {
                    string aliasList = _compTable.getStringValue(ix1, taliasSeq);
                    if (aliasList != null)
                    {
                        string[] aliases = aliasList.Split(';');
                        foreach (string alias1 in aliases)
                        {
                            if (alias1 != "")
                            {
                                // Unlike plain aliases, translated aliases are added without a
                                // duplicate check, so an alias seen before throws here.
                                _aliasDirectory.Add(alias1.ToUpperInvariant(), componentName.ToUpperInvariant());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Case-list constructor: only the table is attached and every map starts empty, to be
        /// filled by MergeComponentList, AddCaseComponent or Restore.
        /// </summary>
        public AfamComponentList(bool isCase)
        {
            _isCaseList = isCase;
            _compTable = ComponentsTable.GetTable();
        }

        /// <summary>
        /// Loads components.dat from the local file folder if it exists. Any error while opening or
        /// reading is swallowed, which can leave the components read so far in place; the stream is
        /// closed either way.
        /// </summary>
        public void RestoreLocal()
        {
            string filePath = AfamCaseManager.LocalFileLocation + "\\components.dat";
            if (File.Exists(filePath))
            {
                FileStream fs = null;
                try
                {
                    fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    Restore(fs);
                }
                catch
                {
                    // restore silently
                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Yields every directory key, whether table-backed or internal, in dictionary order.
        /// </summary>
        public IEnumerable<string> ComponentNames
        {
            get
            {
                foreach (string compName in _componentDirectory.Keys)
                {
                    yield return compName;
                }
            }
        }

        /// <summary>
        /// Table-backed entries are resolved through FindComponent, which can yield null when the
        /// name is not in the table's component list; internal ones come straight from
        /// _internalComponents.
        /// </summary>
        public IEnumerable<IAfamComponent> Components
        {
            get
            {
                foreach (string compName in _componentDirectory.Keys)
                {
                    if (_componentDirectory[compName])
                    {
                        yield return FindComponent(compName);
                    }
                    else
                    {
                        yield return _internalComponents[compName];
                    }
                }
            }
        }

        public bool RefsysFlag
        {
            get
            {
                return _refFlag;
            }
            set
            {
                _refFlag = value;
            }
        }

        /// <summary>
        /// Resolves a name case-insensitively: a direct directory hit comes first, then an alias.
        /// Table-backed names get a fresh AfamComponent on each call, so repeated lookups return
        /// distinct objects; internal names return the stored instance.
        /// </summary>
        public IAfamComponent FindComponent(string name)
        {
            // Only the empty string is caught here; a name that fails both lookups also yields
            // null.
            if (name == string.Empty)
            {
                return null;
            }
            string upperName = name.ToUpperInvariant();
            if (!_componentDirectory.ContainsKey(upperName))
            {
                if (!_aliasDirectory.ContainsKey(upperName))
                {
                    return null;
                }
                upperName = _aliasDirectory[upperName];
            }
            if (_componentDirectory[upperName])
            {
                // Directory keys come from the table as given, so an upper-cased name that is not
                // in the table's list returns null.
                if (_compTable.Components.IndexOf(upperName) < 0)
                {
                    return null;
                }
                return new AfamComponent(upperName, _compTable, this);
            }
            return _internalComponents[upperName];
        }
        /// <summary>
        /// Adds a user component, stored upper-cased, with the given name used as both display and
        /// Hysys name. A name that already exists throws before anything is changed.
        /// </summary>
        public IAfamComponent AddComponent(string name, string casNumber, string formula, string groupName)
        {
            // The name is checked upper-cased against both sources, so "water" collides with an
            // existing "WATER".
            if (_componentDirectory.ContainsKey(name.ToUpperInvariant()) || _internalComponents.ContainsKey(name.ToUpperInvariant()))
            {
                throw new ArgumentException("A component with this name already exists.", "name");
            }
            // A new group name creates its list before the component is placed in it.
            if (!_groupNames.ContainsKey(groupName))
            {
                List<string> nl = new List<string>();
                _groupNames.Add(groupName, nl);
            }
            // Suppresses ComponentModified while the setters below run, so the half-built
            // component is not registered early.
            _suspendSave = true;
            string upperName = name.ToUpperInvariant();
            AfamComponent c = new AfamComponent(upperName, _compTable, this);
            c.CASNumber = casNumber;
            c.Formula = formula;
            c.DisplayName = name;
            c._groupName = groupName;
            c.HysysDisplayName = name;
            _internalComponents.Add(upperName, c);
            _groupNames[groupName].Add(upperName);
            // Flag false: from now on FindComponent serves this name from _internalComponents.
            _componentDirectory.Add(upperName, false);
            if (!_displayDirectory.ContainsKey(upperName))
            {
                _displayDirectory.Add(upperName, name);
            }
            if (!_displayNameToEngineDirectory.ContainsKey(name))
            {
                _displayNameToEngineDirectory.Add(name, upperName);
            }
            _suspendSave = false;
            // A main list with a case list replays the add there, and AddCaseComponent marks the
            // case dirty; with no case list, this method marks nothing dirty.
            if (!_isCaseList && _caseList != null)
            {
                _caseList.AddCaseComponent(c);
            }
            return c;
        }

        /// <summary>
        /// Same steps as the overload above, also storing the Hysys ID on the new component.
        /// </summary>
        public IAfamComponent AddComponent(string name, string casNumber, string formula, string groupName, int hysysID)
        {
            if (_componentDirectory.ContainsKey(name.ToUpperInvariant()) || _internalComponents.ContainsKey(name.ToUpperInvariant()))
            {
                throw new ArgumentException("A component with this name already exists.", "name");
            }
            if (!_groupNames.ContainsKey(groupName))
            {
                List<string> nl = new List<string>();
                _groupNames.Add(groupName, nl);
            }
            _suspendSave = true;
            string upperName = name.ToUpperInvariant();
            AfamComponent c = new AfamComponent(upperName, _compTable, this);
            c.CASNumber = casNumber;
            c.Formula = formula;
            c.DisplayName = name;
            c._groupName = groupName;
            c.HysysDisplayName = name;
            c.HysysID = hysysID;
            _internalComponents.Add(upperName, c);
            _groupNames[groupName].Add(upperName);
            _componentDirectory.Add(upperName, false);
            if (!_displayDirectory.ContainsKey(upperName))
            {
                _displayDirectory.Add(upperName, name);
            }
            if (!_displayNameToEngineDirectory.ContainsKey(name))
            {
                _displayNameToEngineDirectory.Add(name, upperName);
            }
            _suspendSave = false;
            if (!_isCaseList && _caseList != null)
            {
                _caseList.AddCaseComponent(c);
            }
            return c;
        }

        /// <summary>
        /// With setCaselist true, remembers list as the case list and copies all its components;
        /// with false, copies only its Assay-sourced ones. Names already held internally are
        /// skipped. Copied components are re-parented to this list, so their later change notices
        /// reach it.
        /// </summary>
        public void MergeComponentList(AfamComponentList list, bool setCaselist = true)
        {
            if (setCaselist)
            {
                _caseList = list;
            }
            // The foreach casts each item to AfamComponent, so every component list yields must be
            // that type.
            foreach (AfamComponent c in list.Components)
            {
                if (setCaselist || c.Source == AfamComponentSource.Assay)
                {
                    if (!_internalComponents.ContainsKey(c.Name))
                    {
                        _internalComponents.Add(c.Name, c);
                        // Indexer assignment, not Add, so a name already in the directory from the
                        // table is switched to the internal copy without throwing.
                        _componentDirectory[c.Name] = false;
                        if (c.Source == AfamComponentSource.Assay)
                        {
                            if (!_groupNames.ContainsKey(c._groupName))
                            {
                                List<string> nl = new List<string>();
                                _groupNames.Add(c._groupName, nl);
                            }
                            // Only Assay-sourced components are added to group lists here.
                            _groupNames[c._groupName].Add(c.Name);
                        }
                        if (!_displayDirectory.ContainsKey(c.Name.ToUpperInvariant()))
                        {
                            _displayDirectory.Add(c.Name.ToUpperInvariant(), c.DisplayName);
                        }
                        if (!_displayNameToEngineDirectory.ContainsKey(c.DisplayName))
                        {
                            _displayNameToEngineDirectory.Add(c.DisplayName, c.Name.ToUpperInvariant());
                        }
                        if (!_hysysDirectory.ContainsKey(c.Name.ToUpperInvariant()))
                        {
                            _hysysDirectory.Add(c.Name.ToUpperInvariant(), c.HysysDisplayName);
                        }
                        if (!_hysysNameToEngineDirectory.ContainsKey(c.HysysDisplayName))
                        {
                            _hysysNameToEngineDirectory.Add(c.HysysDisplayName, c.Name.ToUpperInvariant());
                        }
                        c.SetParent(this);
                    }
                }
            }
        }

        /// <summary>
        /// Receives a component added on the main list. Dictionary.Add throws if the name is
        /// already internal, and unlike MergeComponentList it marks the current case dirty.
        /// </summary>
        public void AddCaseComponent(AfamComponent c)
        {
            _internalComponents.Add(c.Name, c);
            _componentDirectory[c.Name] = false;
            if (c.Source == AfamComponentSource.Assay)
            {
                if (!_groupNames.ContainsKey(c._groupName))
                {
                    List<string> nl = new List<string>();
                    _groupNames.Add(c._groupName, nl);
                }
                _groupNames[c._groupName].Add(c.Name);
            }
            if (!_displayDirectory.ContainsKey(c.Name.ToUpperInvariant()))
            {
                _displayDirectory.Add(c.Name.ToUpperInvariant(), c.DisplayName);
            }
            if (!_displayNameToEngineDirectory.ContainsKey(c.DisplayName))
            {
                _displayNameToEngineDirectory.Add(c.DisplayName, c.Name.ToUpperInvariant());
            }
            if (!_hysysDirectory.ContainsKey(c.Name.ToUpperInvariant()))
            {
                _hysysDirectory.Add(c.Name.ToUpperInvariant(), c.HysysDisplayName);
            }
            if (!_hysysNameToEngineDirectory.ContainsKey(c.HysysDisplayName))
            {
                _hysysNameToEngineDirectory.Add(c.HysysDisplayName, c.Name.ToUpperInvariant());
            }
            SetDirty();
        }
        /// <summary>
        /// Marks the case held by the case manager as dirty; this assumes the current case is an
        /// AfamCase.
        /// </summary>
        private void SetDirty()
        {
            AfamCase curCase = AfamCaseManager.GetCaseManager().CurrentCase as AfamCase;
            curCase.SetDirty();
        }
        /// <summary>
        /// Accepts an engine name or an alias; null or an unknown name returns false without
        /// changing anything.
        /// </summary>
        public bool RemoveComponent(string name)
        {
            if (name == null)
            {
                return false;
            }
            IAfamComponent c = FindComponent(name);
            if (c == null)
            {
                return false;
            }
            return RemoveComponent(c);
        }

        /// <summary>
        /// Only Assay-sourced components can be removed; any other yields false. The display, Hysys
        /// and alias maps keep their entries for the removed name.
        /// </summary>
        public bool RemoveComponent(IAfamComponent component)
        {
            if (component == null)
            {
                return false;
            }
            if (component.Source != AfamComponentSource.Assay)
            {
                return false;
            }
            string lName = component.Name;
            _componentDirectory.Remove(lName);
            _internalComponents.Remove(lName);
            // Requires an AfamComponent whose group list exists in _groupNames.
            string groupName = (component as AfamComponent)._groupName;
            _groupNames[groupName].Remove(lName);
            // The case list repeats the removal and marks the case dirty; only a list with no case
            // list marks it here.
            if (!_isCaseList && _caseList != null)
            {
                _caseList.RemoveComponent(component);
            }
            else
            {
                SetDirty();
            }
            return true;
        }

        /// <summary>
        /// Applies a change reported by a component, where item is one of the
        /// AfamComponentUpdateType values. An unchanged value, or a component whose GroupName is
        /// null, is ignored entirely, without forwarding or marking dirty.
        /// </summary>
        public void UpdateComponent(int item, AfamComponent c, string oldValue, string newValue)
        {
            if (newValue == oldValue)
            {
                return;
            }
            if (c.GroupName == null)
            {
                return;
            }
            if (item == (int)AfamComponentField.Component)
            {
                string cname = newValue.ToUpperInvariant();
                // A rename that only changes case, such as old "WATER" to new "water", gives cname
                // equal to oldValue, skips the clash check and re-adds the same key.
                if (cname != oldValue && (_internalComponents.ContainsKey(cname) || _componentDirectory.ContainsKey(cname)))
                {
                    throw new ArgumentException("A component with this name already exists.", "newValue");
                }
                // oldValue must already be the upper-cased key for these removals to find it.
                _internalComponents.Remove(oldValue);
                _internalComponents.Add(cname, c);
                _componentDirectory.Remove(oldValue);
                // A renamed component is always internal afterwards, even if it was table-backed.
                _componentDirectory.Add(cname, false);
                string groupName = c.GroupName;
                if (_groupNames.ContainsKey(groupName))
                {
                    List<string> compList = _groupNames[groupName];
                    compList.Remove(oldValue);
                    // The group list receives newValue as passed, not the upper-cased key.
                    compList.Add(newValue);
                }
            }
            else if (item == (int)AfamComponentField.GroupName)
            {
                // Moving out of a group that is not listed skips the removal.
                if (_groupNames.ContainsKey(oldValue))
                {
                    _groupNames[oldValue].Remove(c.Name);
                }
                // Moving into a group that does not exist yet creates that group list.
                if (!_groupNames.ContainsKey(newValue))
                {
                    _groupNames.Add(newValue, new List<string>());
                }
                _groupNames[newValue].Add(c.Name);
            }
            else if (item == AfamComponentUpdateType.AddAlias)
            {
                // Add throws if the alias is already registered for any component.
                _aliasDirectory.Add(newValue.ToUpperInvariant(), c.Name.ToUpperInvariant());
            }

            // Forwarding happens after the local change, so a throw above leaves both lists
            // untouched.
            if (!_isCaseList && _caseList != null)
            {
                _caseList.UpdateComponent(item, c, oldValue, newValue);
            }
            else
            {
                SetDirty();
            }
        }
        public IEnumerable<string> Groups
        {
            get
            {
                foreach (KeyValuePair<string, List<string>> grp in _groupNames)
                {
                    yield return grp.Key;
                }
            }
        }

        /// <summary>
        /// Yields nothing for an unknown group instead of throwing.
        /// </summary>
        public IEnumerable<string> ComponentNamesByGroup(string groupName)
        {
            if (_groupNames.ContainsKey(groupName))
            {
                List<string> complist = _groupNames[groupName];
                foreach (string cname in complist)
                {
                    yield return cname;
                }
            }
        }

        /// <summary>
        /// Builds a fresh AfamComponent bound to the table for each name, including internal names,
        /// instead of returning the stored instances that FindComponent gives.
        /// </summary>
        public IEnumerable<IAfamComponent> ComponentsByGroup(string groupName)
        {
            if (_groupNames.ContainsKey(groupName))
            {
                List<string> complist = _groupNames[groupName];
                foreach (string compname in complist)
                {
                    AfamComponent am = new AfamComponent(compname, _compTable, this);
                    yield return am;
                }
            }
        }

        /// <summary>
        /// Lookup order: the Hysys name when _refFlag is set, then the display name, then an
        /// internal component's DisplayName, else compName unchanged. For example, with _refFlag
        /// false, "water" looks up "WATER" in _displayDirectory.
        /// </summary>
        public string GetDisplayNameByComponentName(string compName)
        {
            string upperName = compName.ToUpperInvariant();
            string retval;
            if (_refFlag && _hysysDirectory != null && _hysysDirectory.TryGetValue(upperName, out retval))
            {
                return retval;
            }
            if (_displayDirectory != null && _displayDirectory.TryGetValue(upperName, out retval))
            {
                return retval;
            }
            if (_internalComponents != null && _internalComponents.ContainsKey(upperName))
            {
                retval = _internalComponents[upperName].DisplayName;
                return retval;
            }
            return compName;
        }

        /// <summary>
        /// Reverse of the method above, but the key is matched exactly, without upper-casing.
        /// TryGetValue sets retval to null on a miss, so an unknown display name returns null, not
        /// the empty string it started as.
        /// </summary>
        public string GetComponentNameByDisplayName(string DisplayName)
        {
            string retval = string.Empty;
            if (_refFlag && _hysysNameToEngineDirectory != null && _hysysNameToEngineDirectory.TryGetValue(DisplayName, out retval))
            {
                return retval;
            }
            if (_displayNameToEngineDirectory != null)
            {
                _displayNameToEngineDirectory.TryGetValue(DisplayName, out retval);
                return retval;
            }
            return retval;
        }
        /// <summary>
        /// Registers an edited component as internal so Save writes it, and replays the call on the
        /// case list. Its directory flag is left as it is, and nothing is marked dirty.
        /// </summary>
        internal void ComponentModified(AfamComponent component)
        {
            if (!_suspendSave)
            {
                if (!_internalComponents.ContainsKey(component.Name))
                {
                    _internalComponents.Add(component.Name, component);
                }
                if (!_isCaseList && _caseList != null)
                {
                    _caseList.ComponentModified(component);
                }
            }

        }

        /// <summary>
        /// Stores the new standard deviation on the internal copy and also writes it into the table
        /// cell as invariant-culture text, when both the row and the column exist.
        /// </summary>
        internal void ComponentModifiedStdDev(AfamComponent component, double newStdDev)
        {
            if (!_suspendSave)
            {
                if (!_internalComponents.ContainsKey(component.Name))
                {
                    _internalComponents.Add(component.Name, component);
                }
                _internalComponents[component.Name].StdDeviation = newStdDev;
                int row = _compTable.FindComponent(component.Name);
                int col = _compTable.FindProperty("StdDeviation");
                if (row >= 0 && col >= 0)
                {
                    _compTable[row, col] = newStdDev.ToString(CultureInfo.InvariantCulture);
                }
                if (!_isCaseList && _caseList != null)
                {
                    _caseList.ComponentModifiedStdDev(component, newStdDev);
                }
            }

        }

        /// <summary>
        /// The component keeps the value as given, while the table cell receives it plus 273.15,
        /// the Celsius-to-Kelvin offset: 100 is written as "373.15".
        /// </summary>
        internal void ComponentModifiedMaxBP(AfamComponent component, double newMaxBP)
        {
            if (!_suspendSave)
            {
                if (!_internalComponents.ContainsKey(component.Name))
                {
                    _internalComponents.Add(component.Name, component);
                }
                _internalComponents[component.Name].MaxBP = newMaxBP;
                int row = _compTable.FindComponent(component.Name);
                int col = _compTable.FindProperty("MaxBP");
                if (row >= 0 && col >= 0)
                {
                    double ddVal = newMaxBP + 273.15;
                    _compTable[row, col] = ddVal.ToString(CultureInfo.InvariantCulture);
                }
                if (!_isCaseList && _caseList != null)
                {
                    _caseList.ComponentModifiedMaxBP(component, newMaxBP);
                }
            }

        }
        #region IAfamObject Members

        /// <summary>
        /// Random per instance, so two lists never share an identity.
        /// </summary>
        public Guid uuid
        {
            get { return _ident; }
        }

        /// <summary>
        /// Always returns an empty array, so two lists never report differences.
        /// </summary>
        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            return new IAfamObjectDifference[0];
        }

        public Guid ObjectType
        {
            get { return Guid.Empty; }
        }

        /// <summary>
        /// Layout: version int, component count int, each internal component's own data, then the
        /// refFlag bool. The writer is flushed before components write to the stream directly, so
        /// the header bytes come first. The writer is not closed, so the caller's stream stays
        /// open.
        /// </summary>
        public void Save(Stream saveStream, double dver = -1)
        {
            BinaryWriter bWriter = new BinaryWriter(saveStream);
            bWriter.Write(_internalVersion);
            // write component count
            bWriter.Write(_internalComponents.Count);
            bWriter.Flush();
            foreach (KeyValuePair<string, AfamComponent> comp in _internalComponents)
            {
                comp.Value.Save(saveStream, dver);
            }
            bWriter.Write(_refFlag);
        }

        /// <summary>
        /// Reads the layout written by Save; version is used only to decide whether the trailing
        /// flag is present.
        /// </summary>
        public void Restore(Stream saveStream)
        {
            BinaryReader bReader = new BinaryReader(saveStream);
            int version = bReader.ReadInt32();
            // component count
            int count = bReader.ReadInt32();
            for (int ix1 = 0; ix1 < count; ix1++)
            {
                // Each component is created unnamed and takes its name from the stream.
                AfamComponent c = new AfamComponent("", _compTable, this);
                c.Restore(saveStream);
                // A duplicate name is still read from the stream, keeping later records aligned,
                // but only the first copy is kept.
                if (!_internalComponents.ContainsKey(c.Name))
                {
                    _internalComponents.Add(c.Name, c);
                    // Indexer assignment lets a restored component override a table entry of the
                    // same name.
                    _componentDirectory[c.Name] = false;
                    if (c.Source == AfamComponentSource.Assay)
                    {
                        if (!_groupNames.ContainsKey(c._groupName))
                        {
                            List<string> nl = new List<string>();
                            _groupNames.Add(c._groupName, nl);
                        }
                        _groupNames[c._groupName].Add(c.Name);
                    }
                    if (!_displayDirectory.ContainsKey(c.Name.ToUpperInvariant()))
                    {
                        _displayDirectory.Add(c.Name.ToUpperInvariant(), c.DisplayName);
                    }
                    if (!_displayNameToEngineDirectory.ContainsKey(c.DisplayName))
                    {
                        _displayNameToEngineDirectory.Add(c.DisplayName, c.Name.ToUpperInvariant());
                    }
                    if (!_hysysDirectory.ContainsKey(c.Name.ToUpperInvariant()))
                    {
                        _hysysDirectory.Add(c.Name.ToUpperInvariant(), c.HysysDisplayName);
                    }
                    if (!_hysysNameToEngineDirectory.ContainsKey(c.HysysDisplayName))
                    {
                        _hysysNameToEngineDirectory.Add(c.HysysDisplayName, c.Name.ToUpperInvariant());
                    }
                }
            }
            if (version > 0) // version 1 components can be reffed by hysys
            {
                _refFlag = bReader.ReadBoolean();
            }
        }

        /// <summary>
        /// Exact-key lookup with no upper-casing; a key not held internally, table-backed names
        /// included, is returned unchanged.
        /// </summary>
        public String GetDisplayNameFromUser(string KeyName)
        {
            if (_internalComponents.ContainsKey(KeyName))
            {
                return _internalComponents[KeyName].DisplayName;
            }
            else
                return KeyName;
        }
        #endregion

    }
}
