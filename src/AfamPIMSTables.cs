/*
 * Holds a named set of tables for one case: PIMS table assays, crude setups, property info, buy
 * tables, crude distribution tables, fractionation models, and a string-to-string map of JSON
 * text. Callers add and remove entries by code through paired Create and Remove methods, and read
 * the live lists straight from the properties. Save writes a versioned binary layout to a stream
 * and hands that same stream to each child's Save in turn. Restore reads the fields back in the
 * same order. For layouts at version 1 or lower, Restore instead fills the five crude lists by
 * copying them from the first assay's cut crude data.
 */
using System.Collections.Generic;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;
using BelneLia.TorroRex.PropCalculatorWrapper;

namespace BelneLia.TorroRex.AfamData
{
    internal class AfamPIMSTables : IAfamPIMSTables, IAfamObject
    {
        #region Private Fields
        /// <summary>
        /// Assays and buy tables created here, and property info built by copy or restore, are
        /// bound to this case. CreatePropertyInfo uses the case passed to it instead.
        /// </summary>
        private AfamCase _case;
        public const double FEMPTY = -32767.0;
        #endregion
        #region Constructors
        /// <summary>
        /// Starts with every list and the JSON map empty and the name null. Save writes a null name
        /// as an empty string, so after a save and restore the name is empty rather than null.
        /// </summary>
        public AfamPIMSTables(AfamCase theCase)
        {
            _case = theCase;
            _pIMSTableAssays = new List<IAfamPIMSTableAssays>();
            _setupList = new List<IAfamCutCrudesSetUp>();
            _propInfoList = new List<IAfamCutCrudesPropertyInfo>();
            _buyTable = new List<IAfamCutCrudesBuyTable>();
            _crdDistTable = new List<IAfamCutCrudesCrdDistTable>();
            _crdFractionationList = new List<IAfamCutCrudesFracModelInfo>();
            _dicPIMSDataJson = new Dictionary<string, string>();
        }

        /// <summary>
        /// Assays, setups, property info and buy tables are rebuilt through their copy
        /// constructors, with assays and property info bound to theCase rather than to other's
        /// case. Crude distribution tables and fractionation models are added as the same instances
        /// other holds, so an edit to one shows in both. The JSON map is copied entry by entry into
        /// a new dictionary. A null list in other gives an empty list here.
        /// </summary>
        public AfamPIMSTables(AfamCase theCase, AfamPIMSTables other)
        {
            _pIMSTableName = other.PIMSTableName;
            _case = theCase;
            
            _pIMSTableAssays = new List<IAfamPIMSTableAssays>();
            if (other._pIMSTableAssays != null)
                foreach (IAfamPIMSTableAssays item in other._pIMSTableAssays)
                {
                    _pIMSTableAssays.Add(new AfamPIMSTableAssays(theCase, item as AfamPIMSTableAssays));
                }

            _setupList = new List<IAfamCutCrudesSetUp>();
            if (other._setupList != null)
                foreach (IAfamCutCrudesSetUp item in other._setupList)
                {
                    _setupList.Add(new AfamCutCrudesSetUp(item as AfamCutCrudesSetUp));
                }

            _propInfoList = new List<IAfamCutCrudesPropertyInfo>();
            if (other._propInfoList != null)
                foreach (IAfamCutCrudesPropertyInfo item in other._propInfoList)
                {
                    _propInfoList.Add(new AfamCutCrudesPropertyInfo(theCase, item as AfamCutCrudesPropertyInfo));
                }

            _buyTable = new List<IAfamCutCrudesBuyTable>();
            if (other._buyTable != null)
                foreach (IAfamCutCrudesBuyTable item in other._buyTable)
                {
                    _buyTable.Add(new AfamCutCrudesBuyTable(item as AfamCutCrudesBuyTable));
                }

            _crdDistTable = new List<IAfamCutCrudesCrdDistTable>();
            if (other._crdDistTable != null)
                foreach (IAfamCutCrudesCrdDistTable item in other._crdDistTable)
                {
                    _crdDistTable.Add(item as AfamCutCrudesCrdDistTable);
                }

            _crdFractionationList = new List<IAfamCutCrudesFracModelInfo>();
            if (other._crdFractionationList != null)
                foreach (IAfamCutCrudesFracModelInfo item in other._crdFractionationList)
                {
                    _crdFractionationList.Add(item as AfamCutCrudesFracModelInfo);
                }
            _dicPIMSDataJson = new Dictionary<string, string>();
            if (other._dicPIMSDataJson != null)
                foreach(KeyValuePair<string,string> item in other._dicPIMSDataJson)
                {
                    _dicPIMSDataJson.Add(item.Key, item.Value);
                }
        }
        #endregion


        #region Public Methods
        /// <summary>
        /// Writes, in order: the Int32 version 3; the name; then for each of the six lists a bool
        /// saying whether the list exists, followed when true by an Int32 count and each item's own
        /// Save output. The JSON map comes last as an Int32 count and key/value string pairs, with
        /// no leading bool; a null map writes a count of 0. The dver argument is only passed on to
        /// the children. Restore must read in exactly this order, so adding a field means changing
        /// both methods and the version they agree on.
        /// </summary>
        public void Save(System.IO.Stream saveStream, double dver = -1.0)
        {
            const int iVersion = 3;
            // Children write to saveStream directly rather than through w. The Flush calls push
            // this writer's bytes out so they sit ahead of each child's bytes in the stream.
            System.IO.BinaryWriter w = new System.IO.BinaryWriter(saveStream);
            w.Write(iVersion);

            // Write(string) stores a length prefix and then the text, so an empty string is what a
            // null name becomes on disk.
            if (_pIMSTableName != null)
                w.Write(_pIMSTableName);
            else
                w.Write("");
            w.Flush();

            // The branches are written in the reverse order of the lists below, but the layout is
            // the same: a bool flag, then the count and items when true.
            if (_pIMSTableAssays == null)
                w.Write(false);
            else
            {
                w.Write(true);
                w.Write(_pIMSTableAssays.Count());
                for (int i = 0; i < _pIMSTableAssays.Count(); i++)
                {
                    ((IAfamPIMSTableAssays)(_pIMSTableAssays[i]) as IAfamObject).Save(saveStream, dver);
                }
            }
            w.Flush();

            if (_setupList != null)
            {
                w.Write(true);
                int count = _setupList.Count();
                w.Write(count);
                for (int i = 0; i < count; i++)
                {
                    ((IAfamCutCrudesSetUp)_setupList[i] as IAfamObject).Save(saveStream, dver);
                }
            }
            else
                w.Write(false);
            w.Flush();

            if (_propInfoList != null)
            {
                w.Write(true);
                int count = _propInfoList.Count();
                w.Write(count);
                for (int i = 0; i < count; i++)
                {
                    ((IAfamCutCrudesPropertyInfo)_propInfoList[i] as IAfamObject).Save(saveStream, dver);
                }
            }
            else
                w.Write(false);
            w.Flush();

            if (_buyTable != null)
            {
                w.Write(true);
                int count = _buyTable.Count();
                w.Write(count);
                for (int i = 0; i < count; i++)
                {
                    ((IAfamCutCrudesBuyTable)_buyTable[i] as IAfamObject).Save(saveStream, dver);
                }
            }
            else
                w.Write(false);
            w.Flush();

            if (_crdDistTable != null)
            {
                w.Write(true);
                int count = _crdDistTable.Count();
                w.Write(count);
                for (int i = 0; i < count; i++)
                {
                    ((IAfamCutCrudesCrdDistTable)_crdDistTable[i] as IAfamObject).Save(saveStream, dver);
                }
            }
            else
                w.Write(false);
            w.Flush();

            if (_crdFractionationList != null)
            {
                w.Write(true);
                int count = _crdFractionationList.Count();
                w.Write(count);
                for (int i = 0; i < count; i++)
                {
                    ((IAfamCutCrudesFracModelInfo)_crdFractionationList[i] as IAfamObject).Save(saveStream, dver);
                }
            }
            else
                w.Write(false);
            w.Flush();


            // Unlike the lists, the map has no presence flag, and Restore for version 3 reads the
            // count directly.
            if (_dicPIMSDataJson != null)
            {
                int count = _dicPIMSDataJson.Count();
                w.Write(count);
                for (int i = 0; i < count; i++)
                {
                    // Each entry is written as a key string followed by its value string, in the
                    // dictionary's enumeration order.
                    w.Write(_dicPIMSDataJson.ElementAt(i).Key);
                    w.Write(_dicPIMSDataJson.ElementAt(i).Value);
                }
            }
            else
                w.Write(0);
            
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Reads the layout Save writes, using the leading version number to decide what follows.
        /// Records at version 1 or lower hold only the name and assays. Version 2 adds the five
        /// crude lists, and version 3 adds the JSON map. Each child's Restore reads from the same
        /// stream as r, so the read order has to mirror Save exactly.
        /// </summary>
        public void Restore(System.IO.Stream saveStream)
        {
            System.IO.BinaryReader r = new System.IO.BinaryReader(saveStream);
            int iVersion = r.ReadInt32();

            // A name that was null when saved comes back as an empty string.
            _pIMSTableName = r.ReadString();

            // Both branches leave a list in place, so PIMSTableAssays is not null after Restore.
            if (r.ReadBoolean())
            {
                int count = r.ReadInt32();
                _pIMSTableAssays = new List<IAfamPIMSTableAssays>();
                for (int i = 0; i < count; i++)
                {
                    // Each assay is bound to _case before its own Restore reads its fields from
                    // the stream.
                    AfamPIMSTableAssays item = new AfamPIMSTableAssays(_case);
                    (item as IAfamObject).Restore(saveStream);
                    _pIMSTableAssays.Add(item);
                }
            }
            else
                _pIMSTableAssays = new List<IAfamPIMSTableAssays>();

            /// earlier version of PIMSassays does not have the following list, read their value from cutcrude data
            if (iVersion > 1)
            {
                // For version 2 and later, items read here are appended to the list this instance
                // already holds. Only a false flag replaces the list with a new empty one.
                if (r.ReadBoolean())
                {
                    int count = r.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        AfamCutCrudesSetUp item = new AfamCutCrudesSetUp();
                        (item as IAfamObject).Restore(saveStream);
                        _setupList.Add(item);
                    }
                }
                else
                    _setupList = new List<IAfamCutCrudesSetUp>();

                if (r.ReadBoolean())
                {
                    int count = r.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        AfamCutCrudesPropertyInfo item = new AfamCutCrudesPropertyInfo(_case);
                        (item as IAfamObject).Restore(saveStream);
                        _propInfoList.Add(item);
                    }
                }
                else
                    _propInfoList = new List<IAfamCutCrudesPropertyInfo>();

                if (r.ReadBoolean())
                {
                    int count = r.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        // Buy tables are bound to _case, while setups, distribution tables and
                        // fractionation models are created without a case.
                        AfamCutCrudesBuyTable item = new AfamCutCrudesBuyTable(_case);

                        (item as IAfamObject).Restore(saveStream);
                        _buyTable.Add(item);
                    }
                }
                else
                    _buyTable = new List<IAfamCutCrudesBuyTable>();

                if (r.ReadBoolean())
                {
                    int count = r.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        AfamCutCrudesCrdDistTable item = new AfamCutCrudesCrdDistTable();
                        (item as IAfamObject).Restore(saveStream);
                        _crdDistTable.Add(item);
                    }
                }
                else
                    _crdDistTable = new List<IAfamCutCrudesCrdDistTable>();

                if (r.ReadBoolean())
                {
                    int count = r.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        AfamCutCrudesFracModelInfo item = new AfamCutCrudesFracModelInfo();
                        (item as IAfamObject).Restore(saveStream);
                        _crdFractionationList.Add(item);
                    }
                }
                else
                    _crdFractionationList = new List<IAfamCutCrudesFracModelInfo>();
            }
            else if (PIMSTableAssays.Count > 0)
            {
                // need to assisgn values from the very existing case...
                _setupList = new List<IAfamCutCrudesSetUp>();
                // This branch covers version 1 or lower with at least one assay. Each crude list
                // is rebuilt from copies of the matching list in the first assay's CutCrudes, so
                // the cut crude data of later assays is not read.
                for (int i = 0; i < _pIMSTableAssays[0].CutCrudes.SetupList.Count(); i++)
                {
                    AfamCutCrudesSetUp newItem = new AfamCutCrudesSetUp((AfamCutCrudesSetUp)_pIMSTableAssays[0].CutCrudes.SetupList[i]);
                    _setupList.Add(newItem);
                }

                _propInfoList = new List<IAfamCutCrudesPropertyInfo>();
                for (int i = 0; i < _pIMSTableAssays[0].CutCrudes.PropInfoList.Count(); i++)
                {
                    AfamCutCrudesPropertyInfo newItem = new AfamCutCrudesPropertyInfo(_case, (AfamCutCrudesPropertyInfo)_pIMSTableAssays[0].CutCrudes.PropInfoList[i]);
                    _propInfoList.Add(newItem);
                }

                _buyTable = new List<IAfamCutCrudesBuyTable>();
                for (int i = 0; i < _pIMSTableAssays[0].CutCrudes.BuyTable.Count(); i++)
                {
                    AfamCutCrudesBuyTable newItem = new AfamCutCrudesBuyTable((AfamCutCrudesBuyTable)_pIMSTableAssays[0].CutCrudes.BuyTable[i]);
                    _buyTable.Add(newItem);
                }

                _crdDistTable = new List<IAfamCutCrudesCrdDistTable>();
                for (int i = 0; i < _pIMSTableAssays[0].CutCrudes.CrdDistTable.Count(); i++)
                {
                    AfamCutCrudesCrdDistTable newItem = new AfamCutCrudesCrdDistTable((AfamCutCrudesCrdDistTable)_pIMSTableAssays[0].CutCrudes.CrdDistTable[i]);
                    _crdDistTable.Add(newItem);
                }

                _crdFractionationList = new List<IAfamCutCrudesFracModelInfo>();
                for (int i = 0; i < _pIMSTableAssays[0].CutCrudes.CrdFractionationList.Count(); i++)
                {
                    AfamCutCrudesFracModelInfo newItem = new AfamCutCrudesFracModelInfo((AfamCutCrudesFracModelInfo)_pIMSTableAssays[0].CutCrudes.CrdFractionationList[i], null);
                    _crdFractionationList.Add(newItem);
                }
            }
            else
            {
                // This branch covers version 1 or lower with no assays, and it leaves all five
                // crude lists empty.
                _setupList = new List<IAfamCutCrudesSetUp>();
                _propInfoList = new List<IAfamCutCrudesPropertyInfo>();
                _buyTable = new List<IAfamCutCrudesBuyTable>();
                _crdDistTable = new List<IAfamCutCrudesCrdDistTable>();
                _crdFractionationList = new List<IAfamCutCrudesFracModelInfo>();
            }

            // Records below version 3 carry no map, so the map this instance already holds is kept
            // as it stands.
            if (iVersion > 2)
            {
                _dicPIMSDataJson = new Dictionary<string, string>();
                int count = r.ReadInt32();
                for(int i=0;i<count;i++)
                {
                    string key = r.ReadString();
                    string val = r.ReadString();
                    // When a key repeats in the stream, the first value read is kept and later
                    // ones are skipped.
                    if (!_dicPIMSDataJson.ContainsKey(key))
                    { 
                        _dicPIMSDataJson.Add(key, val);
                    }
                }
                
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Builds an assay bound to _case with the given name. It is added unless the list's
        /// Contains, which relies on the assay type's equality, already finds a match. The new
        /// object is returned either way, so the result does not show whether it was stored.
        /// </summary>
        public IAfamPIMSTableAssays CreatePIMSTableAssay(string Name)
        {
            IAfamPIMSTableAssays retVal = new AfamPIMSTableAssays(_case) as IAfamPIMSTableAssays;
            retVal.PIMSTableAssayName = Name;
            if (!_pIMSTableAssays.Contains(retVal))
                _pIMSTableAssays.Add(retVal);
            return retVal;
        }

        /// <summary>
        /// Removes only the first assay whose name equals Name under ordinary case-sensitive
        /// comparison, skipping null entries. It returns false when the list is null or nothing
        /// matches.
        /// </summary>
        public bool RemovePIMSTableAssay(string Name)
        {
            if (_pIMSTableAssays == null)
                return false;

            for (int i = 0; i < _pIMSTableAssays.Count(); i++)
            {
                if (_pIMSTableAssays[i] != null && _pIMSTableAssays[i].PIMSTableAssayName == Name)
                {
                    _pIMSTableAssays.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Follows the same pattern as CreatePIMSTableAssay, keyed by crude code; setups take no
        /// case.
        /// </summary>
        public IAfamCutCrudesSetUp CreateSetup(string PIMSCrudeCode)
        {
            IAfamCutCrudesSetUp retVal = new AfamCutCrudesSetUp() as IAfamCutCrudesSetUp;
            retVal.PIMSCrudeCode = PIMSCrudeCode;
            if (!_setupList.Contains(retVal))
                _setupList.Add(retVal);
            return retVal;
        }

        /// <summary>
        /// Removes only the first setup with this exact crude code, so a second setup with the same
        /// code stays in the list.
        /// </summary>
        public bool RemoveSetup(string PIMSCrudeCode)
        {
            if (_setupList == null)
                return false;

            for (int i = 0; i < _setupList.Count(); i++)
            {
                if (_setupList[i] != null && _setupList[i].PIMSCrudeCode == PIMSCrudeCode)
                {
                    _setupList.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike the other Create methods, this one binds the new property info to the case passed
        /// in, cast to AfamCase, rather than to _case. An IAfamCase of any other class makes the
        /// cast throw InvalidCastException.
        /// </summary>
        public IAfamCutCrudesPropertyInfo CreatePropertyInfo(string PIMSPropertyCode, IAfamCase thisCase)
        {
            IAfamCutCrudesPropertyInfo retVal = new AfamCutCrudesPropertyInfo((AfamCase)thisCase) as IAfamCutCrudesPropertyInfo;
            retVal.PIMSPropertyCode = PIMSPropertyCode;
            if (!_propInfoList.Contains(retVal))
                _propInfoList.Add(retVal);
            return retVal;
        }

        /// <summary>
        /// Removes the first entry with an exactly equal property code and returns whether one was
        /// found.
        /// </summary>
        public bool RemovePropertyInfo(string PIMSPropertyCode)
        {
            if (_propInfoList == null)
                return false;

            for (int i = 0; i < _propInfoList.Count(); i++)
            {
                if (_propInfoList[i] != null && _propInfoList[i].PIMSPropertyCode == PIMSPropertyCode)
                {
                    _propInfoList.RemoveAt(i);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The new buy table is bound to _case; it is added and returned as in the other Create
        /// methods.
        /// </summary>
        public IAfamCutCrudesBuyTable CreateBuyTable(string PIMSAssayCode)
        {
            IAfamCutCrudesBuyTable retVal = new AfamCutCrudesBuyTable(_case) as IAfamCutCrudesBuyTable;
            retVal.PIMSAssayCode = PIMSAssayCode;
            if (!_buyTable.Contains(retVal))
                _buyTable.Add(retVal);
            return retVal;
        }

        /// <summary>
        /// Removes the first entry with an exactly equal assay code and returns whether one was
        /// found.
        /// </summary>
        public bool RemoveBuyTable(string PIMSAssayCode)
        {
            if (_buyTable == null)
                return false;

            for (int i = 0; i < _buyTable.Count(); i++)
            {
                if (_buyTable[i] != null && _buyTable[i].PIMSAssayCode == PIMSAssayCode)
                {
                    _buyTable.RemoveAt(i);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// When isSorted is false, the table is appended. When isSorted is true, it is inserted
        /// right after the last existing table whose name shares its first three characters
        /// ignoring case, which keeps names with a common prefix together; with no such table it is
        /// appended. For example, existing names ABC1, XYZ1 and abc2 with new name Abc9 give the
        /// key ABC and matches at indexes 0 and 2. insertIndex is then 2, so the new table goes in
        /// at index 3.
        /// </summary>
        public IAfamCutCrudesCrdDistTable CreateCrdDistTable(string CrdDistName, bool isSorted)
        {
            IAfamCutCrudesCrdDistTable retVal = new AfamCutCrudesCrdDistTable() as IAfamCutCrudesCrdDistTable;
            retVal.CrdDistName = CrdDistName;
            if (!_crdDistTable.Contains(retVal))
            {
                if (!isSorted) // Add To End
                    _crdDistTable.Add(retVal);
                else
                {
                    // A name shorter than three characters is compared whole, and so is every
                    // shorter existing table name compared below.
                    string keystring = CrdDistName.Substring(0, System.Math.Min(3, CrdDistName.Length)).ToUpperInvariant();

                    int insertIndex = -1;
                    // The loop runs to the end instead of stopping at the first match, so
                    // insertIndex ends on the last member of the prefix group.
                    for (int i = 0; i < _crdDistTable.Count(); i++)
                    {
                        string existingName = _crdDistTable.ElementAt(i).CrdDistName;
                        if (existingName.Substring(0, System.Math.Min(3, existingName.Length)).ToUpperInvariant() == keystring)
                        {
                            insertIndex = i;
                        }
                    }

                    if (insertIndex >= 0)
                    {
                        // When the group ends the list, insertIndex + 1 equals Count and Insert
                        // simply appends.
                        _crdDistTable.Insert(insertIndex + 1, retVal);
                    }
                    else
                        _crdDistTable.Add(retVal);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Removes the first table whose name matches exactly, case-sensitively, and returns
        /// whether one was found.
        /// </summary>
        public bool RemoveCrdDistTable(string CrdDistName)
        {
            if (_crdDistTable == null)
                return false;

            for (int i = 0; i < _crdDistTable.Count(); i++)
            {
                if (_crdDistTable[i] != null && _crdDistTable[i].CrdDistName == CrdDistName)
                {
                    _crdDistTable.RemoveAt(i);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Creates a fractionation model with no case, keyed by cut code, and adds and returns it
        /// as in the other Create methods.
        /// </summary>
        public IAfamCutCrudesFracModelInfo CreateFracModel(string PIMSCutCode)
        {
            IAfamCutCrudesFracModelInfo retVal = new AfamCutCrudesFracModelInfo() as IAfamCutCrudesFracModelInfo;
            retVal.PIMSCutCode = PIMSCutCode;
            if (!_crdFractionationList.Contains(retVal))
                _crdFractionationList.Add(retVal);
            return retVal;
        }

        /// <summary>
        /// Removes the first model with an exactly equal cut code and returns whether one was
        /// found.
        /// </summary>
        public bool RemoveFracModel(string PIMSCutCode)
        {
            if (_crdFractionationList == null)
                return false;

            for (int i = 0; i < _crdFractionationList.Count(); i++)
            {
                if (_crdFractionationList[i] != null && _crdFractionationList[i].PIMSCutCode == PIMSCutCode)
                {
                    _crdFractionationList.RemoveAt(i);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the Default Swing Cut Properties
        /// </summary>
        public Dictionary<string, int> GetDefaultSwingCutOption()
        {
            // Maps each property code to an option. The option is 0 when the linked assay
            // property's name is MONClear or RONClear, and 1 when it is one of the six
            // interpolation names. Otherwise it is 2, which includes the case where no assay
            // property instance is linked. Name matching is exact and case-sensitive.
            string[] defaultPropClosestCut = { "MONClear", "RONClear" };
            string[] defaultPropInterpolation = { "FreezePoint", "PourPoint", "CloudPoint", "FlashPoint", "RVP", "TVP" };

            Dictionary<string, int> retVal = new Dictionary<string, int>();

            // A null list yields null rather than an empty map, so callers need to handle both
            // results.
            if (_propInfoList == null)
                return null;

            for (int i = 0; i < _propInfoList.Count(); i++)
            {
                int option = 2; //Default
                IAfamCutCrudesPropertyInfo item = _propInfoList.ElementAt(i);
                string code = item.PIMSPropertyCode;

                if (item.AssayManagerPropInstance != null)
                {
                    string propertyName = item.AssayManagerPropInstance.Property.Name;
                    if (defaultPropClosestCut.Contains(propertyName))
                    {
                        option = 0;
                    }
                    else
                        if (defaultPropInterpolation.Contains(propertyName))
                    {
                        option = 1;
                    }
                }

                // When two entries share a code, the first entry's option is kept. For example,
                // codes A (RONClear), B (no instance) and A (RVP) give A=0 and B=2.
                if (!retVal.ContainsKey(code))
                    retVal.Add(code, option);
            }

            return retVal;
        }

        /// <summary>
        /// Set Json Value
        /// </summary>
        public bool SetPIMSDataJson(string key, string value)
        {
            // Returns false only when there is no map. Otherwise the key is inserted or its value
            // overwritten, and true is returned.
            if (_dicPIMSDataJson == null)
                return false;

            if (!_dicPIMSDataJson.ContainsKey(key))
            {
                _dicPIMSDataJson.Add(key, value);
            }
            else
                _dicPIMSDataJson[key] = value;

            return true;
        }

        /// <summary>
        /// Remove Json Value
        /// </summary>
        public bool RemovePIMSDataJson(string key)
        {
            // A false result means either that there is no map or that the key is absent; the two
            // cases are not told apart.
            if (_dicPIMSDataJson == null)
                return false;

            if (!_dicPIMSDataJson.ContainsKey(key))
                return false;

            _dicPIMSDataJson.Remove(key);
            return true;
        }

        /// <summary>
        /// Clear the Json value
        /// </summary>
        public bool ClearPIMSDataJson()
        {
            // The map is emptied in place, so the next Save writes a count of 0 for it.
            if (_dicPIMSDataJson == null)
                return false;
            _dicPIMSDataJson.Clear();
            return true;
        }

        /// <summary>
        /// Get the Json value
        /// </summary>
        public string GetPIMSDataJson(string key)
        {
            // A missing key and a missing map both return an empty string, which looks the same as
            // a stored empty value.
            string ret = string.Empty;
            if (_dicPIMSDataJson == null || !_dicPIMSDataJson.ContainsKey(key))
                return ret;

            ret = _dicPIMSDataJson[key];
            return ret;
        }
        #endregion
        #region IAfamObject Implementation
        /// <summary>
        /// Each instance gets its own new Guid, including one built by the copy constructor or
        /// filled by Restore, because Save neither copies nor writes this value.
        /// </summary>
        private System.Guid _ident = System.Guid.NewGuid();
        public System.Guid uuid
        {
            get
            {
                return _ident;
            }
        }
        #endregion
        #region IAfamPIMSTables Implementation
        protected string _pIMSTableName;
        public string PIMSTableName
        {
            get
            {
                return _pIMSTableName;
            }
            set
            {
                _pIMSTableName = value;
            }
        }

        /// <summary>
        /// The property hands out the live list, so callers that add or remove through it change
        /// what Save writes and what the Remove methods search.
        /// </summary>
        protected List<IAfamPIMSTableAssays> _pIMSTableAssays;
        public List<IAfamPIMSTableAssays> PIMSTableAssays
        {
            get
            {
                return _pIMSTableAssays;
            }
        }

        protected List<IAfamCutCrudesSetUp> _setupList;
        public List<IAfamCutCrudesSetUp> SetupList
        {
            get
            {
                return _setupList;
            }
        }

        protected List<IAfamCutCrudesPropertyInfo> _propInfoList;
        public List<IAfamCutCrudesPropertyInfo> PropInfoList
        {
            get
            {
                return _propInfoList;
            }
        }

        protected List<IAfamCutCrudesBuyTable> _buyTable;
        public List<IAfamCutCrudesBuyTable> BuyTable
        {
            get
            {
                return _buyTable;
            }
        }

        protected List<IAfamCutCrudesCrdDistTable> _crdDistTable;
        public List<IAfamCutCrudesCrdDistTable> CrdDistTable
        {
            get { return _crdDistTable; }
        }

        protected List<IAfamCutCrudesFracModelInfo> _crdFractionationList;
        public List<IAfamCutCrudesFracModelInfo> CrdFractionationList
        {
            get
            {
                return _crdFractionationList;
            }
        }

        /// <summary>
        /// Matches the version number Save writes at the head of each record.
        /// </summary>
        private const int _internalVersion = 3;
        /// <summary>
        /// A map of text values keyed by string, persisted from version 3 on. Keys are unique, and
        /// setting an existing key overwrites its value.
        /// </summary>
        protected Dictionary<string, string> _dicPIMSDataJson;

        public BelneLia.TorroRex.Infrastructure.IAfamObjectDifference[] Compare(BelneLia.TorroRex.Infrastructure.IAfamObject other, string[] currentPath)
        {
            throw new System.NotImplementedException();
        }

        public System.Guid ObjectType
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        #endregion
    }
}
