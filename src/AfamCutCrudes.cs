/*
 * Holds the cut-crude configuration for one case. It keeps lists of setups, pure components, cut
 * info, property info, buy tables, crude distribution tables and fractionation models, plus
 * property-by-cut tables in three shapes, a tower list, an SCD calibration and per-property
 * swing-cut options. The Create and Remove methods edit those collections by string code, and the
 * list properties hand out the live collections for direct edits. Save writes everything to a
 * stream behind a leading version number, and Restore reads it back in the same order, using that
 * number to decide which later sections are present, so the two must change together. The second
 * constructor builds a deep copy bound to another case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;
using System.IO;

namespace BelneLia.TorroRex.AfamData
{
    internal class AfamCutCrudes : IAfamCutCrudes, IAfamObject
    {
        public const double FEMPTY = -32767.0d;
        protected string _name;
        protected bool _isSharpSep;
        protected List<IAfamCutCrudesSetUp> _setupList;
        protected List<IAfamCutCrudesPureComp> _pureCompList;
        protected List<IAfamCutCrudesCutInfo> _cutInfoList;
        protected List<IAfamCutCrudesPropertyInfo> _propInfoList;
        /// <summary>
        /// Boolean grid indexed [cut][property], as the cutIndex/propIndex loops in Save and
        /// Restore use it; Save takes the column count from row 0 and reads that many cells from
        /// every row.
        /// </summary>
        protected bool[][] _propertyCutTable;
        /// <summary>
        /// Name-keyed form of the cut/property grid: the outer key is a cut name and the inner key
        /// a property name, as CreatePropertyCutTableDic builds it. Null on a new object until
        /// created, set, copied or restored from a version 2 or later stream.
        /// </summary>
        protected Dictionary<string, Dictionary<string, bool>> _propertyCutTableDic;
        /// <summary>
        /// Per-cell detail objects keyed the same way, cut then property. Null on a new object
        /// until CreatePropertyCutTableInfoDic, the setter, the copy constructor or Restore fills
        /// it; CreatePropertyCutTableInfo and RemovePropertyCutTableInfo need it non-null.
        /// </summary>
        protected Dictionary<string, Dictionary<string, IAfamPropertyCutTableInfo>> _propertyCutTableInfoDic;
        protected List<IAfamCutCrudesBuyTable> _buyTable;
        protected List<IAfamCutCrudesCrdDistTable> _crdDistTable;
        protected List<IAfamCutCrudesFracModelInfo> _crdFractionationList;

        /// <summary>
        /// Maps the dver argument of Save to the stream version written first, and Save then writes
        /// only the sections Restore reads for that version. For dver 33 the value 2 means Restore
        /// stops after the name-keyed grid; 34 and 35 write 5, which covers cell info, map mode and
        /// tower list.
        /// </summary>
        private static Dictionary<double, int> _versionMap = new Dictionary<double, int>
        {
            { 33.0d, 2 },
            { 34.0d, 5 },
            { 35.0d, 5 }
        };
        /// <summary>
        /// Version written when dver is negative or not a key of _versionMap; Restore's highest
        /// branch is ver &gt; 6, so 7 reads every section.
        /// </summary>
        private const int _internalVersion = 7;
        protected AfamCase _case;
        /// <summary>
        /// Only two states survive a save: All is written as false, any other mode as true, which
        /// Restore turns into Particular.
        /// </summary>
        private AFAMCutCrudesPropertyCutMapMode _propertyCutMapMode;
        /// <summary>
        /// Fresh for every instance, copies included; Save does not write it, so a restored object
        /// keeps the identity it was constructed with.
        /// </summary>
        private Guid _ident = Guid.NewGuid();
        /// <summary>
        /// Created empty here and never saved, restored or taken from a source object, so each
        /// instance has its own empty result list.
        /// </summary>
        private IAfamCutCrudesResultList _resultList = new AFAMCutCrudesResultList();
        /// <summary>
        /// Starts as an empty list; the copy constructor replaces it only when the source's list is
        /// non-null, and Restore of a version 5 or later stream may set it to null.
        /// </summary>
        private IAfamCutCrudesTowerList _towerList = new AFAMCutCrudesTowerList();
        /// <summary>
        /// Left null by both constructors; built lazily by the SCDCalib getter or
        /// InitializeSCDCalib, or read by Restore from a version 6 or later stream.
        /// </summary>
        private IAfamCutCrudesSCDCalibTowerList _SCDCalib;
        /// <summary>
        /// Property tag to method index; SetSwingCutOption can only change tags already present.
        /// </summary>
        protected Dictionary<string, int> _userPropertySwingCutOption;

        /// <summary>
        /// Leaves the three cut tables null and every list empty, so the Create methods can add to
        /// the lists at once; the map mode starts as All.
        /// </summary>
        public AfamCutCrudes(AfamCase thisCase)
        {
            _name = null;
            _isSharpSep = true;
            _setupList = new List<IAfamCutCrudesSetUp>();
            _pureCompList = new List<IAfamCutCrudesPureComp>();
            _cutInfoList = new List<IAfamCutCrudesCutInfo>();
            _propInfoList = new List<IAfamCutCrudesPropertyInfo>();
            _propertyCutTable = null;
            _propertyCutTableDic = null;
            _propertyCutTableInfoDic = null;
            _buyTable = new List<IAfamCutCrudesBuyTable>();
            _crdDistTable = new List<IAfamCutCrudesCrdDistTable>();
            _crdFractionationList = new List<IAfamCutCrudesFracModelInfo>();
            _case = thisCase;
            _propertyCutMapMode = AFAMCutCrudesPropertyCutMapMode.PropertyCutMapModeAll;
            _userPropertySwingCutOption = new Dictionary<string, int>();
        }

        /// <summary>
        /// Deep-copies other into a new object bound to thisCase. Each list element goes through
        /// its type's copy constructor, the jagged bool table is copied row by row keeping each
        /// row's length, and both nested dictionaries get new inner dictionaries. Property info
        /// objects are rebuilt against thisCase rather than other's case.
        /// </summary>
        public AfamCutCrudes(AfamCase thisCase, AfamCutCrudes other)
        {
            _name = other._name;
            _isSharpSep = other._isSharpSep;
            _setupList = new List<IAfamCutCrudesSetUp>();
            if (other._setupList != null)
                foreach (IAfamCutCrudesSetUp item in other._setupList)
                    _setupList.Add(new AfamCutCrudesSetUp(item as AfamCutCrudesSetUp));
            _pureCompList = new List<IAfamCutCrudesPureComp>();
            if (other._pureCompList != null)
                foreach (IAfamCutCrudesPureComp item in other._pureCompList)
                    _pureCompList.Add(new AfamCutCrudesPureComp(item as AfamCutCrudesPureComp));
            _cutInfoList = new List<IAfamCutCrudesCutInfo>();
            if (other._cutInfoList != null)
                foreach (IAfamCutCrudesCutInfo item in other._cutInfoList)
                    _cutInfoList.Add(new AfamCutCrudesCutInfo(item as AfamCutCrudesCutInfo));
            _propInfoList = new List<IAfamCutCrudesPropertyInfo>();
            if (other._propInfoList != null)
                foreach (IAfamCutCrudesPropertyInfo item in other._propInfoList)
                    _propInfoList.Add(new AfamCutCrudesPropertyInfo(thisCase, item as AfamCutCrudesPropertyInfo));
            _propertyCutTable = null;
            if (other._propertyCutTable != null)
            {
                int cutCount = other._propertyCutTable.Count();
                _propertyCutTable = new bool[cutCount][];
                for (int i = 0; i < other._propertyCutTable.Count(); i++)
                {
                    _propertyCutTable[i] = new bool[other._propertyCutTable[i].Count()];
                    for (int j = 0; j < other._propertyCutTable[i].Count(); j++)
                        _propertyCutTable[i][j] = other._propertyCutTable[i][j];
                }
            }
            _propertyCutTableDic = null;
            if (other._propertyCutTableDic != null)
            {
                _propertyCutTableDic = new Dictionary<string, Dictionary<string, bool>>();
                foreach (KeyValuePair<string, Dictionary<string, bool>> item0 in other._propertyCutTableDic)
                {
                    var cutRow = new Dictionary<string, bool>();
                    foreach (KeyValuePair<string, bool> item1 in item0.Value)
                        cutRow.Add(item1.Key, item1.Value);
                    _propertyCutTableDic.Add(item0.Key, cutRow);
                }
            }
            _propertyCutTableInfoDic = null;
            if (other._propertyCutTableInfoDic != null)
            {
                _propertyCutTableInfoDic = new Dictionary<string, Dictionary<string,IAfamPropertyCutTableInfo>>();
                foreach (KeyValuePair<string, Dictionary<string, IAfamPropertyCutTableInfo>> item0 in other._propertyCutTableInfoDic)
                {
                    var cutRow = new Dictionary<string, IAfamPropertyCutTableInfo>();
                    foreach (KeyValuePair<string, IAfamPropertyCutTableInfo> item1 in item0.Value)
                    {
                        // Each cell goes through the AfamPropertyCutTableInfo copy constructor
                        // instead of being shared by reference between the two objects.
                        IAfamPropertyCutTableInfo cellCopy = new AfamPropertyCutTableInfo(item1.Value as AfamPropertyCutTableInfo);
                        cutRow.Add(item1.Key, cellCopy);
                    }
                    _propertyCutTableInfoDic.Add(item0.Key, cutRow);
                }
            }
            _buyTable = new List<IAfamCutCrudesBuyTable>();
            if (other._buyTable != null)
                foreach (IAfamCutCrudesBuyTable item in other._buyTable)
                    _buyTable.Add(new AfamCutCrudesBuyTable(item as AfamCutCrudesBuyTable));
            _crdDistTable = new List<IAfamCutCrudesCrdDistTable>();
            if (other._crdDistTable != null)
                foreach (IAfamCutCrudesCrdDistTable item in other._crdDistTable)
                    _crdDistTable.Add(new AfamCutCrudesCrdDistTable(item as AfamCutCrudesCrdDistTable));
            _crdFractionationList = new List<IAfamCutCrudesFracModelInfo>();
            if (_crdFractionationList != null)
                foreach (IAfamCutCrudesFracModelInfo item in other._crdFractionationList)
                    _crdFractionationList.Add(new AfamCutCrudesFracModelInfo(item as AfamCutCrudesFracModelInfo));
            _propertyCutMapMode = other._propertyCutMapMode;
            // _resultList, _ident and _SCDCalib are not taken from other: the first two come from
            // the field initializers, and the calibration stays null until the SCDCalib getter
            // builds one against this object.
            _case = thisCase;
            // When other has no tower list, the copy keeps the empty list from its field
            // initializer rather than null.
            if (other._towerList != null)
            {
                _towerList = new AFAMCutCrudesTowerList(other._towerList);
            }
            // Entries are copied into a new dictionary, so the two objects can change their
            // options independently.
            _userPropertySwingCutOption = new Dictionary<string, int>();
            if (other._userPropertySwingCutOption != null)
            {
                foreach (var item in other._userPropertySwingCutOption)
                    _userPropertySwingCutOption.Add(item.Key, item.Value);
            }
        }

        /// <summary>
        /// Writes a version int, the name and the sharp-separation flag, then each list, the bool
        /// grid, the name-keyed grid and the version-dependent tail sections, in that order. dver
        /// selects the target format. The default -1 means the newest layout, and it also passes
        /// the dver &lt; 0 checks on the tail blocks. Restore must read exactly this order.
        /// </summary>
        public void Save(Stream saveStream, double dver = -1)
        {
            BinaryWriter bs = new BinaryWriter(saveStream);
            if (dver > -1 && _versionMap.ContainsKey(dver))
            {
                bs.Write(_versionMap[dver]);
            }
            else
            {
                bs.Write(_internalVersion);
            }
            // A null name is written as an empty string, so after Restore the name is empty rather
            // than null.
            if (_name != null)
                bs.Write(_name);
            else
                bs.Write("");
            bs.Write(_isSharpSep);
            bs.Flush();
            // Each list section is a bool presence flag, an int count, then each element's own
            // Save with the same dver; a null list writes only false.
            if (_setupList != null)
            {
                bs.Write(true);
                int count = _setupList.Count();
                bs.Write(count);
                for (int i = 0; i < count; i++)
                    _setupList[i].Save(saveStream, dver);
            }
            else
                bs.Write(false);
            if (_pureCompList != null)
            {
                bs.Write(true);
                int count = _pureCompList.Count();
                bs.Write(count);
                for (int i = 0; i < count; i++)
                    _pureCompList[i].Save(saveStream, dver);
            }
            else
                bs.Write(false);
            if (_cutInfoList != null)
            {
                bs.Write(true);
                int count = _cutInfoList.Count();
                bs.Write(count);
                for (int i = 0; i < count; i++)
                    _cutInfoList[i].Save(saveStream, dver);
            }
            else
                bs.Write(false);
            if (_propInfoList != null)
            {
                bs.Write(true);
                int count = _propInfoList.Count();
                bs.Write(count);
                for (int i = 0; i < count; i++)
                    _propInfoList[i].Save(saveStream, dver);
            }
            else
                bs.Write(false);
            // Grid layout: flag, row count, column count from row 0, then the values row by row. A
            // grid with zero rows writes 0 and 0. Example: 2 cuts by 3 properties writes 2, 3 and
            // six bools in the order [0][0], [0][1], [0][2], [1][0], [1][1], [1][2].
            if (_propertyCutTable != null)
            {
                bs.Write(true);
                int cuts = _propertyCutTable.Count();
                int props = 0;
                if (cuts > 0)
                    props = _propertyCutTable[0].Count();
                bs.Write(cuts);
                bs.Write(props);
                for (int cutIndex = 0; cutIndex < cuts; cutIndex++)
                    for (int propIndex = 0; propIndex < props; propIndex++)
                        bs.Write(_propertyCutTable[cutIndex][propIndex]);
            }
            else
                bs.Write(false);
            if (_buyTable != null)
            {
                bs.Write(true);
                int count = _buyTable.Count();
                bs.Write(count);
                for (int i = 0; i < count; i++)
                    _buyTable[i].Save(saveStream, dver);
            }
            else
                bs.Write(false);
            if (_crdDistTable != null)
            {
                bs.Write(true);
                int count = _crdDistTable.Count();
                bs.Write(count);
                for (int i = 0; i < count; i++)
                    _crdDistTable[i].Save(saveStream, dver);
            }
            else
                bs.Write(false);
            if (_crdFractionationList != null)
            {
                bs.Write(true);
                int count = _crdFractionationList.Count();
                bs.Write(count);
                for (int i = 0; i < count; i++)
                    _crdFractionationList[i].Save(saveStream, dver);
            }
            else
                bs.Write(false);
            bs.Flush();
            // Written for every version: flag, outer count, then for each cut its key, its inner
            // count and each property key with its bool, in dictionary enumeration order.
            if (_propertyCutTableDic != null)
            {
                bs.Write(true);
                int count0 = _propertyCutTableDic.Count();
                bs.Write(count0);
                for (int i = 0; i < count0; i++)
                {
                    var tmpKey = _propertyCutTableDic.ElementAt(i).Key;
                    var tmpValue = _propertyCutTableDic.ElementAt(i).Value;
                    int count1 = tmpValue.Count();
                    bs.Write(tmpKey);
                    bs.Write(count1);
                    for (int j = 0; j < count1; j++)
                    {
                        bs.Write(tmpValue.ElementAt(j).Key);
                        bs.Write(tmpValue.ElementAt(j).Value);
                    }
                }
            }
            else
                bs.Write(false);
            bs.Flush();
            // Sections for format 34 and up, and for the newest layout. Restore reads them when
            // the stored version is above 2, 3 and 4 respectively, which is why _versionMap gives
            // 34 and 35 version 5.
            if (dver >= 34.0d || dver < 0.0d)
            {
                // No presence flag here: a null dictionary and an empty one both write count 0,
                // and Restore leaves the field untouched when it reads 0.
                if (_propertyCutTableInfoDic != null)
                {
                    bs.Write(_propertyCutTableInfoDic.Count());
                    if (_propertyCutTableInfoDic.Count() > 0)
                    {
                        foreach (string key0 in _propertyCutTableInfoDic.Keys)
                        {
                            bs.Write(key0);
                            bs.Write(_propertyCutTableInfoDic[key0].Count());
                            if (_propertyCutTableInfoDic[key0].Count() > 0)
                            {
                                foreach (string key1 in _propertyCutTableInfoDic[key0].Keys)
                                {
                                    bs.Write(key1);
                                    ((IAfamObject)_propertyCutTableInfoDic[key0][key1]).Save(saveStream, dver);
                                }
                            }
                        }
                    }
                }
                else
                    bs.Write(0);
                if (_propertyCutMapMode == AFAMCutCrudesPropertyCutMapMode.PropertyCutMapModeAll)
                    bs.Write(false);
                else
                    bs.Write(true);
                // Tower list section: a presence flag followed by the list's own Save output.
                if (_towerList != null)
                {
                    bs.Write(true);
                    ((IAfamObject)_towerList).Save(saveStream, dver);
                    bs.Flush();
                }
                else
                {
                    bs.Write(false);
                }
            }
            // Format 36 and up, or the newest layout, adds the SCD calibration, written as a flag
            // plus its Save called with -1, and the swing-cut options as a count followed by tag
            // and int pairs; a null dictionary writes count 0.
            if (dver >= 36.0d || dver < 0.0d)
            {
                if (_SCDCalib != null)
                {
                    bs.Write(true);
                    ((IAfamObject)_SCDCalib).Save(saveStream, -1);
                }
                else
                {
                    bs.Write(false);
                }
                if (_userPropertySwingCutOption != null)
                {
                    int cnt = _userPropertySwingCutOption.Count();
                    bs.Write(cnt);
                    for (int i = 0; i < cnt; i++)
                    {
                        bs.Write(_userPropertySwingCutOption.ElementAt(i).Key);
                        bs.Write(_userPropertySwingCutOption.ElementAt(i).Value);
                    }
                }
                else
                {
                    bs.Write(0);
                }
                bs.Flush();
            }
        }

        /// <summary>
        /// Reads the layout Save writes; the leading int decides which tail sections follow, so a
        /// stream saved for format 33 (version 2) ends after the name-keyed grid. Restored items
        /// are added to whatever the lists already hold, so on a freshly constructed object the
        /// lists end up with exactly the saved contents. Property info and buy tables are built
        /// against this object's _case.
        /// </summary>
        public void Restore(Stream saveStream)
        {
            BinaryReader bs = new BinaryReader(saveStream);
            // Sections up to the fractionation list are read for every version; ver decides only
            // the ones after it.
            int ver = bs.ReadInt32();

            // Strings are length-prefixed, matching BinaryWriter.Write(string) in Save.
            _name = bs.ReadString();
            _isSharpSep = bs.ReadBoolean();
            // A false flag replaces the list with a new empty one, so a list saved as null comes
            // back empty.
            if (bs.ReadBoolean())
            {
                int nSetup = bs.ReadInt32();
for(int i = 0; i <nSetup; i++)
{
    IAfamCutCrudesSetUp setup = new AfamCutCrudesSetUp();
    ((IAfamObject) setup).Restore(saveStream);
    _setupList.Add(setup);
}
            }
            else
                _setupList = new List<IAfamCutCrudesSetUp>();
            if (bs.ReadBoolean())
            {
                int nPC = bs.ReadInt32();
for(int i=0;i<nPC;i++)
{
    IAfamCutCrudesPureComp pc = new AfamCutCrudesPureComp();
    ((IAfamObject) pc).Restore(saveStream);
    _pureCompList.Add(pc);
}
            }
            else
                _pureCompList = new List<IAfamCutCrudesPureComp>();
            if (bs.ReadBoolean())
            {
                int nCI = bs.ReadInt32();
for(int i=0;i<nCI;i++)
{
    IAfamCutCrudesCutInfo ci = new AfamCutCrudesCutInfo();
    ((IAfamObject) ci).Restore(saveStream);
    _cutInfoList.Add(ci);
}
            }
            else
                _cutInfoList = new List<IAfamCutCrudesCutInfo>();
            if (bs.ReadBoolean())
            {
                int nPI = bs.ReadInt32();
for(int i=0;i<nPI;i++)
{
    IAfamCutCrudesPropertyInfo pi = new AfamCutCrudesPropertyInfo(_case);
    ((IAfamObject) pi).Restore(saveStream);
    _propInfoList.Add(pi);
}
            }
            else
                _propInfoList = new List<IAfamCutCrudesPropertyInfo>();
            // Rebuilds a rectangular cuts-by-props grid; a false flag sets _propertyCutTable to
            // null.
            if (bs.ReadBoolean())
            {
                int cuts = bs.ReadInt32();
                int props = bs.ReadInt32();
                _propertyCutTable = new bool[cuts][];
for(int i=0;i<cuts;i++)
    _propertyCutTable[i] = new bool[props];
for(int cutIndex=0;cutIndex<cuts;cutIndex++)
    for(int propIndex=0;propIndex<props;propIndex++)
        _propertyCutTable[cutIndex][propIndex] = bs.ReadBoolean();
            }
            else
                _propertyCutTable = null;
            if (bs.ReadBoolean())
            {
                int nBT= bs.ReadInt32();
for(int i=0;i<nBT;i++)
{
    IAfamCutCrudesBuyTable bt =  new AfamCutCrudesBuyTable(_case);
     ((IAfamObject) bt).Restore(saveStream);
    _buyTable.Add(bt);
}
            }
            else
                _buyTable = new List<IAfamCutCrudesBuyTable>();
            if (bs.ReadBoolean())
            {
                int nCDT = bs.ReadInt32();
for(int i=0;i<nCDT;i++)
{
    IAfamCutCrudesCrdDistTable cdt = new AfamCutCrudesCrdDistTable();
    ((IAfamObject) cdt).Restore(saveStream);
    _crdDistTable.Add(cdt);
}
            }
            else
                _crdDistTable = new List<IAfamCutCrudesCrdDistTable>();
            if (bs.ReadBoolean())
            {
                int nCFL = bs.ReadInt32();
for(int i=0;i<nCFL;i++)
{
    IAfamCutCrudesFracModelInfo fracModel = new AfamCutCrudesFracModelInfo();
    ((IAfamObject) fracModel).Restore(saveStream);
    _crdFractionationList.Add(fracModel);
}
            }
            else
                _crdFractionationList = new List<IAfamCutCrudesFracModelInfo>();
            // Version 2 or up
            if (ver > 1)
            {
                // A false flag gives an empty dictionary, not null, so a grid saved as null
                // restores as empty. Version 1 streams skip this block and keep whatever the field
                // held, which is null on a new object.
                if (bs.ReadBoolean())
                {
                    _propertyCutTableDic = new Dictionary<string, Dictionary<string, bool>>();
                    int count0 = bs.ReadInt32();
                    for (int i = 0; i < count0; i++)
                    {
                        Dictionary<string, bool> ad = new Dictionary<string, bool>();
                        string key0 = bs.ReadString();
                        int count1 = bs.ReadInt32();
                        for (int j = 0; j < count1; j++)
                        {
                            string key1 = bs.ReadString();
                            bool value1 = bs.ReadBoolean();
                            ad.Add(key1, value1);
                        }
                        _propertyCutTableDic.Add(key0, ad);
                    }
                }
                else
                    _propertyCutTableDic = new Dictionary<string, Dictionary<string, bool>>();
            }
            // Version 3 or up
            if (ver > 2)
            {
                // A count of 0 leaves the field as it was; otherwise a new dictionary replaces it,
                // and each cell restores itself from the stream right after its property key.
                int n2 = bs.ReadInt32();
                if (n2 > 0)
                {
                    _propertyCutTableInfoDic = new Dictionary<string, Dictionary<string, IAfamPropertyCutTableInfo>>();
                    for (int i2 = 0; i2 < n2; i2++)
                    {
                        string key0 = bs.ReadString();
                        Dictionary<string, IAfamPropertyCutTableInfo> cutRow = new Dictionary<string, IAfamPropertyCutTableInfo>();
                        int n3 = bs.ReadInt32();
                        for (int j2 = 0; j2 < n3; j2++)
                        {
                            string key1 = bs.ReadString();
                            AfamPropertyCutTableInfo cellInfo = new AfamPropertyCutTableInfo();
                            cellInfo.Restore(saveStream);
                            cutRow.Add(key1, cellInfo);
                        }
                        _propertyCutTableInfoDic.Add(key0, cutRow);
                    }
                }
            }
            // Version 4 or up
            if (ver > 3)
            {
                // Streams below version 4 keep the current mode, which is All on a new object.
                if (bs.ReadBoolean())
                    _propertyCutMapMode = AFAMCutCrudesPropertyCutMapMode.PropertyCutMapModeParticular;
                else
                    _propertyCutMapMode = AFAMCutCrudesPropertyCutMapMode.PropertyCutMapModeAll;
            }
            // Version 5 or up
            if (ver > 4)
            {
                // A false flag sets the tower list to null, which the constructors never do;
                // streams below version 5 keep the empty list from the initializer.
                if (bs.ReadBoolean())
                {
                    _towerList = new AFAMCutCrudesTowerList();
                    ((IAfamObject)_towerList).Restore(saveStream);
                }
                else
                    _towerList = null;
            }
            // Version 6 or up
            if (ver > 5)
            {
                // The calibration is built against _case and this object before it reads its data;
                // below version 6 it stays null until the SCDCalib getter builds it.
                if (bs.ReadBoolean())
                {
                    _SCDCalib = new AFAMCutCrudesSCDCalibTowerList(_case, this);
                    ((IAfamObject)_SCDCalib).Restore(saveStream);
                }
                else
                    _SCDCalib = null;
            }
            // Version 7 or up
            if (ver > 6)
            {
                // Replaces the dictionary outright; Dictionary.Add throws if the stream holds the
                // same tag twice.
                _userPropertySwingCutOption = new Dictionary<string, int>();
                int count = bs.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    string tag = bs.ReadString();
                    int method = bs.ReadInt32();
                    _userPropertySwingCutOption.Add(tag, method);
                }
            }
        }

        /// <summary>
        /// Returns false, adding nothing, when the dictionary is null or the tag is absent. A new
        /// tag has to be added through the dictionary returned by UserPropertySwingCutOption.
        /// </summary>
        public bool SetSwingCutOption(string PropertyTag, int methodidx)
        {
            if (_userPropertySwingCutOption == null || !_userPropertySwingCutOption.ContainsKey(PropertyTag))
                return false;
            _userPropertySwingCutOption[PropertyTag] = methodidx;
            return true;
        }
        /// <summary>
        /// Empties the dictionary in place rather than replacing it, so references obtained from
        /// UserPropertySwingCutOption see the cleared state; returns false only when the dictionary
        /// is null.
        /// </summary>
        public bool ClearUpSwingCutOption()
        {
            if (_userPropertySwingCutOption == null)
                return false;
            _userPropertySwingCutOption.Clear();
            return true;
        }
        /// <summary>
        /// Returns the live dictionary, not a copy.
        /// </summary>
        public Dictionary<string, int> UserPropertySwingCutOption
        {
            get { return _userPropertySwingCutOption; }
        }
        /// <summary>
        /// Builds a new setup with the given code and appends it unless List.Contains finds an
        /// equal one, which depends on the setup type's equality. The new object is returned in
        /// both cases, so it may not be the one held in the list.
        /// </summary>
        public IAfamCutCrudesSetUp CreateSetup(string PIMSCrudeCode)
        {
            IAfamCutCrudesSetUp setup = new AfamCutCrudesSetUp();
            setup.PIMSCrudeCode = PIMSCrudeCode;
            if (!_setupList.Contains(setup))
                _setupList.Add(setup);
            return setup;
        }

        /// <summary>
        /// Removes only the first entry whose code matches by ordinal, case-sensitive string
        /// comparison, skipping null entries; returns false when the list is null or nothing
        /// matches.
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
        /// Same add-unless-Contains pattern as CreateSetup, keyed by component code.
        /// </summary>
        public IAfamCutCrudesPureComp CreatePureComp(string PIMSGCCode)
        {
            IAfamCutCrudesPureComp pureComp = new AfamCutCrudesPureComp();
            pureComp.PIMSGCCode = PIMSGCCode;
            if (!_pureCompList.Contains(pureComp))
                _pureCompList.Add(pureComp);
            return pureComp;
        }

        /// <summary>
        /// Same first-match removal as RemoveSetup.
        /// </summary>
        public bool RemovePureComp(string PIMSGCCode)
        {
            if (_pureCompList == null)
                return false;
            for (int i = 0; i < _pureCompList.Count(); i++)
            {
                if (_pureCompList[i] != null && _pureCompList[i].PIMSGCCode == PIMSGCCode)
                {
                    _pureCompList.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same add-unless-Contains pattern as CreateSetup, keyed by cut code.
        /// </summary>
        public IAfamCutCrudesCutInfo CreateCutInfo(string PIMSCutCode)
        {
            IAfamCutCrudesCutInfo cutInfo = new AfamCutCrudesCutInfo();
            cutInfo.PIMSCutCode = PIMSCutCode;
            if (!_cutInfoList.Contains(cutInfo))
                _cutInfoList.Add(cutInfo);
            return cutInfo;
        }

        /// <summary>
        /// Inserts at index instead of appending; List.Insert throws unless index is between 0 and
        /// the current count, and nothing is inserted when Contains finds a match.
        /// </summary>
        public IAfamCutCrudesCutInfo CreateCutInfoAt(string PIMSCutCode, int index)
        {
            IAfamCutCrudesCutInfo cutInfo = new AfamCutCrudesCutInfo();
            cutInfo.PIMSCutCode = PIMSCutCode;
            if (!_cutInfoList.Contains(cutInfo))
                _cutInfoList.Insert(index, cutInfo);
            return cutInfo;
        }

        /// <summary>
        /// Same first-match removal as RemoveSetup.
        /// </summary>
        public bool RemoveCutInfo(string PIMSCutCode)
        {
            if (_cutInfoList == null)
                return false;
            for (int i = 0; i < _cutInfoList.Count(); i++)
            {
                if (_cutInfoList[i] != null && _cutInfoList[i].PIMSCutCode == PIMSCutCode)
                {
                    _cutInfoList.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The direct cast throws InvalidCastException for any IAfamCase that is not an AfamCase.
        /// </summary>
        public IAfamCutCrudesPropertyInfo CreatePropertyInfo(string PIMSPropertyCode, IAfamCase thisCase)
        {
            IAfamCutCrudesPropertyInfo propInfo = new AfamCutCrudesPropertyInfo((AfamCase)thisCase);
            propInfo.PIMSPropertyCode = PIMSPropertyCode;
            if (!_propInfoList.Contains(propInfo))
                _propInfoList.Add(propInfo);
            return propInfo;
        }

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
        /// Replaces _propertyCutTable with a new nCut by nProp grid of false cells and returns it;
        /// negative sizes make the array creation throw. Example: (2, 3) gives two rows of three
        /// false cells.
        /// </summary>
        public bool[][] CreatePropertyCutTable(int nCut, int nProp)
        {
            bool[][] result = new bool[nCut][];
            for (int i = 0; i < nCut; i++)
                result[i] = new bool[nProp];
            for (int i = 0; i < nCut; i++)
                for (int j = 0; j < nProp; j++)
                    result[i][j] = false;
            _propertyCutTable = result;
            return result;
        }

        /// <summary>
        /// Drops duplicate names first, keeping first-occurrence order, so Dictionary.Add cannot
        /// throw on a repeat; the result replaces _propertyCutTableDic. Example: cuts A, B, A and
        /// properties x, y give rows A and B, each holding x and y set to false.
        /// </summary>
        public Dictionary<string, Dictionary<string, bool>> CreatePropertyCutTableDic(List<string> CutNames, List<string> PropNames)
        {
            List<string> cutNames = new List<string>();
            List<string> propNames = new List<string>();
            for (int i = 0; i < CutNames.Count; i++)
            {
                if (!cutNames.Contains(CutNames[i]))
                    cutNames.Add(CutNames[i]);
            }
            for (int i = 0; i < PropNames.Count; i++)
            {
                if (!propNames.Contains(PropNames[i]))
                    propNames.Add(PropNames[i]);
            }
            Dictionary<string, Dictionary<string, bool>> result = new Dictionary<string, Dictionary<string, bool>>();
            for (int i = 0; i < cutNames.Count; i++)
            {
                Dictionary<string, bool> ad = new Dictionary<string, bool>();
                for (int j = 0; j < propNames.Count; j++)
                {
                    ad.Add(propNames[j], false);
                }
                result.Add(cutNames[i], ad);
            }
            _propertyCutTableDic = result;
            return result;
        }

        /// <summary>
        /// Same de-duplication as CreatePropertyCutTableDic, but each cell gets its own new
        /// AfamPropertyCutTableInfo; any existing dictionary and its cells are replaced.
        /// </summary>
        public Dictionary<string, Dictionary<string, IAfamPropertyCutTableInfo>> CreatePropertyCutTableInfoDic(List<string> CutNames, List<string> PropNames)
        {
            List<string> cutNames = new List<string>();
            List<string> propNames = new List<string>();
            for (int i = 0; i < CutNames.Count; i++)
            {
                if (!cutNames.Contains(CutNames[i]))
                    cutNames.Add(CutNames[i]);
            }
            for (int i = 0; i < PropNames.Count; i++)
            {
                if (!propNames.Contains(PropNames[i]))
                    propNames.Add(PropNames[i]);
            }
            Dictionary<string, Dictionary<string, IAfamPropertyCutTableInfo>> result = new Dictionary<string, Dictionary<string, IAfamPropertyCutTableInfo>>();
            for (int i = 0; i < cutNames.Count; i++)
            {
                Dictionary<string, IAfamPropertyCutTableInfo> ad = new Dictionary<string, IAfamPropertyCutTableInfo>();
                for (int j = 0; j < propNames.Count; j++)
                {
                    IAfamPropertyCutTableInfo cellInfo = new AfamPropertyCutTableInfo();
                    ad.Add(propNames[j], cellInfo);
                }
                result.Add(cutNames[i], ad);
            }
            _propertyCutTableInfoDic = result;
            return result;
        }

        /// <summary>
        /// An unknown cut gets a new row holding only this property, and a known cut gains the cell
        /// only if it is absent. Returns null, leaving the existing cell as it is, when the pair is
        /// already present.
        /// </summary>
        public IAfamPropertyCutTableInfo CreatePropertyCutTableInfo(string PIMSCutCode, string PIMSPropertyCode)
        {
            if (!_propertyCutTableInfoDic.ContainsKey(PIMSCutCode))
            {
                Dictionary<string, IAfamPropertyCutTableInfo> sub = new Dictionary<string, IAfamPropertyCutTableInfo>();
                AfamPropertyCutTableInfo prop = new AfamPropertyCutTableInfo();
                sub.Add(PIMSPropertyCode, prop);
                _propertyCutTableInfoDic.Add(PIMSCutCode, sub);
                return prop;
            }
            else
            {
                if (_propertyCutTableInfoDic[PIMSCutCode].ContainsKey(PIMSPropertyCode))
                    return null;
                else
                {
                    AfamPropertyCutTableInfo prop = new AfamPropertyCutTableInfo();
                    _propertyCutTableInfoDic[PIMSCutCode].Add(PIMSPropertyCode, prop);
                    return prop;
                }
            }
        }

        /// <summary>
        /// Removes only the cell; a row left with no cells stays in the dictionary.
        /// </summary>
        public bool RemovePropertyCutTableInfo(string PIMSCutCode, string PIMSPropertyCode)
        {
            bool result = false;
            if (_propertyCutTableInfoDic.ContainsKey(PIMSCutCode))
            {
                if (_propertyCutTableInfoDic[PIMSCutCode].ContainsKey(PIMSPropertyCode))
                {
                    _propertyCutTableInfoDic[PIMSCutCode].Remove(PIMSPropertyCode);
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Created against _case, as Restore does; otherwise the same add-unless-Contains pattern
        /// as CreateSetup.
        /// </summary>
        public IAfamCutCrudesBuyTable CreateBuyTable(string PIMSAssayCode)
        {
            IAfamCutCrudesBuyTable buyTable = new AfamCutCrudesBuyTable(_case);
            buyTable.PIMSAssayCode = PIMSAssayCode;
            if (!_buyTable.Contains(buyTable))
                _buyTable.Add(buyTable);
            return buyTable;
        }

        /// <summary>
        /// Same first-match removal as RemoveSetup, keyed by assay code.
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
        /// When isSorted is set, tables are grouped by the first three letters of their names,
        /// compared case-insensitively. The new table goes right after the last one with the same
        /// prefix, or at the end if there is none. For example, with ABC1, XYZ1 and abc2, a new
        /// Abc3 is inserted at index 3. A name shorter than three characters is compared whole.
        /// </summary>
        public IAfamCutCrudesCrdDistTable CreateCrdDistTable(string CrdDistName, bool isSorted)
        {
            IAfamCutCrudesCrdDistTable crdDistTable = new AfamCutCrudesCrdDistTable();
            crdDistTable.CrdDistName = CrdDistName;
            // When Contains finds an equal table, nothing is inserted and isSorted has no effect.
            if (!_crdDistTable.Contains(crdDistTable))
            {
                if (!isSorted)
                    _crdDistTable.Add(crdDistTable);
                else
                {
                    // Substring is called on CrdDistName and on every existing table name, so none
                    // of them may be null on the sorted path.
                    string tag = CrdDistName.Substring(0, Math.Min(3, CrdDistName.Length)).ToUpperInvariant();
                    int last = -1;
                    for (int i = 0; i < _crdDistTable.Count; i++)
                    {
                        string name = _crdDistTable.ElementAt(i).CrdDistName;
                        if (name.Substring(0, Math.Min(3, name.Length)).ToUpperInvariant() == tag)
                            last = i;
                    }
                    if (last >= 0)
                        _crdDistTable.Insert(last + 1, crdDistTable);
                    else
                        _crdDistTable.Add(crdDistTable);
                }
            }
            return crdDistTable;
        }

        /// <summary>
        /// Same first-match removal as RemoveSetup, keyed by distribution name.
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
        /// Same add-unless-Contains pattern as CreateSetup, keyed by cut code.
        /// </summary>
        public IAfamCutCrudesFracModelInfo CreateFracModel(string PIMSCutCode)
        {
            IAfamCutCrudesFracModelInfo fracModel = new AfamCutCrudesFracModelInfo();
            fracModel.PIMSCutCode = PIMSCutCode;
            if (!_crdFractionationList.Contains(fracModel))
                _crdFractionationList.Add(fracModel);
            return fracModel;
        }

        /// <summary>
        /// Inserts at index like CreateCutInfoAt, with the same bounds rule for List.Insert.
        /// </summary>
        public IAfamCutCrudesFracModelInfo CreateFracModelAt(string PIMSCutCode, int index)
        {
            IAfamCutCrudesFracModelInfo fracModel = new AfamCutCrudesFracModelInfo();
            fracModel.PIMSCutCode = PIMSCutCode;
            if (!_crdFractionationList.Contains(fracModel))
                _crdFractionationList.Insert(index, fracModel);
            return fracModel;
        }

        /// <summary>
        /// Same first-match removal as RemoveSetup.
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
        /// Returns the first model whose code matches exactly, or null when none does or the list
        /// is null.
        /// </summary>
        public IAfamCutCrudesFracModelInfo FindFracModelInfo(string cutcode)
        {
            if (_crdFractionationList == null)
                return null;
            for (int i = 0; i < _crdFractionationList.Count(); i++)
            {
                if (_crdFractionationList[i] != null && _crdFractionationList[i].PIMSCutCode == cutcode)
                {
                    return _crdFractionationList[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Fails only when no case is attached; otherwise any existing calibration is replaced by a
        /// new one tied to _case and this object.
        /// </summary>
        public bool InitializeSCDCalib()
        {
            if (_case == null)
                return false;
            _SCDCalib = new AFAMCutCrudesSCDCalibTowerList(_case, this);
            return true;
        }

        /// <summary>
        /// Builds the calibration on first read; with a null _case the getter returns null on every
        /// read.
        /// </summary>
        public IAfamCutCrudesSCDCalibTowerList SCDCalib
        {
            get
            {
                if (_SCDCalib == null)
                    InitializeSCDCalib();
                return _SCDCalib;
            }
        }

        public Guid uuid { get { return _ident; } }
        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            throw new NotImplementedException();
        }
        public Guid ObjectType { get { throw new NotImplementedException(); } }

        public string Name { get { return _name; } set { _name = value; } }
        public bool IsSharpSep { get { return _isSharpSep; } set { _isSharpSep = value; } }
        /// <summary>
        /// These getters return the live collections, so callers can edit them without the Create
        /// and Remove methods, and Save writes whatever they hold.
        /// </summary>
        public List<IAfamCutCrudesSetUp> SetupList { get { return _setupList; } }
        public List<IAfamCutCrudesPureComp> PureCompList { get { return _pureCompList; } }
        public List<IAfamCutCrudesCutInfo> CutInfoList { get { return _cutInfoList; } }
        public List<IAfamCutCrudesPropertyInfo> PropInfoList { get { return _propInfoList; } }
        /// <summary>
        /// The three table setters accept null, which Save writes as a false flag or a count of 0.
        /// </summary>
        public bool[][] PropertyCutTable { get { return _propertyCutTable; } set { _propertyCutTable = value; } }
        public Dictionary<string, Dictionary<string, bool>> PropertyCutTableDic { get { return _propertyCutTableDic; } set { _propertyCutTableDic = value; } }
        public Dictionary<string, Dictionary<string, IAfamPropertyCutTableInfo>> PropertyCutTableInfoDic { get { return _propertyCutTableInfoDic; } set { _propertyCutTableInfoDic = value; } }
        public List<IAfamCutCrudesBuyTable> BuyTable { get { return _buyTable; } }
        public List<IAfamCutCrudesCrdDistTable> CrdDistTable { get { return _crdDistTable; } }
        public List<IAfamCutCrudesFracModelInfo> CrdFractionationList { get { return _crdFractionationList; } }
        public IAfamCutCrudesResultList ResultList { get { return _resultList; } }
        /// <summary>
        /// Can be null after restoring a stream whose tower-list flag was false.
        /// </summary>
        public IAfamCutCrudesTowerList TowerList { get { return _towerList; } }
        public AFAMCutCrudesPropertyCutMapMode PropertyCutMapMode { get { return _propertyCutMapMode; } set { _propertyCutMapMode = value; } }
    }
}
