/*
 * Holds the advanced assay settings of one case. These are three per-component double tables keyed
 * by name (maximum boiling point, standard deviation and distribution ratio), a table of named
 * boolean flags, and scalar options for plotting, shifting, warnings, consistency checks, CSV
 * boiling point handling, the lightest GC name and the viscosity fit. An instance is built either
 * from a case, whose run mode seeds some defaults, or as a copy of another instance; callers then
 * edit the tables in place or through the Set and Remove methods. Save writes a version header
 * followed by the fields in a fixed order, cutting the output short for older target versions.
 * Restore reads the same order back and takes each later field only when the stored version is
 * high enough. Comparison and object type from IAfamObject are not supported and throw.
 */
using System.Collections.Generic;
using BelneLia.TorroRex.Infrastructure;
using System;
using System.IO;
using System.Linq;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// The table properties return the live dictionaries, so edits through GCMaxBP, GCStdDev,
    /// GCDistRatio or DicBoolFlag change this object directly. The plot settings and the case are
    /// kept only in memory and are neither saved nor restored.
    /// </summary>
    internal class AfamAssayAdvSetting : IAfamAssayAdvSetting, IAfamObject
    {
        # region CTOR

        /// <summary>
        /// Save writes this version when no older target is requested. Restore reads each field
        /// after the first two tables only when the stored version exceeds a threshold from 1 to
        /// 10, so 11 means every field is present. A new persisted field needs this value raised
        /// and a matching gate added in both Save and Restore.
        /// </summary>
        private const  int _internalVersion = 11;

        /// <summary>
        /// thiscase may be null, and then cold property consistency stays off; a case whose run
        /// mode is not Online turns it on. The case is kept so Restore can check its run mode when
        /// the stored data predates the shifting method field.
        /// </summary>
        public AfamAssayAdvSetting(AfamCase thiscase)
        {
            _dicGCMaxBP = new Dictionary<string, double>();
            _dicGCStdDev = new Dictionary<string, double>();
            _plotnCut = 21;
            _plotUseSpline = true;
            _plotUseDeferCut = true;
            _shiftingMethod = 1; /// default is new method
            _dicGCDistRatio = new Dictionary<string, double>();
            _warningThres = 10.0;
            _isDisplayPredictableGC = false;
            _logUser = true;
            _isColdPropertyConsistency = false;
            _dicBoolFlag = new Dictionary<string, bool>();
            // These three keys are the default flags. Restore of a version above 5 replaces the
            // whole table, so these defaults survive only when older data is read.
            _dicBoolFlag.Add("UseDistInput", true);
            _dicBoolFlag.Add("EstimateMoleculeProperties", false);
            _dicBoolFlag.Add("EstimateGC", true);
            _isPureCompConsistency = false;
            _case = thiscase;
            if (_case != null && _case.AAMRunMode != RunMode.Online)
                _isColdPropertyConsistency = true;
            // Starts as an empty string rather than null because Save writes it with
            // BinaryWriter.Write(string), which throws ArgumentNullException on null.
            _lightestGC = "";
            ViscosityOption = ViscosityFitOption.LogLog;
        }
        /// <summary>
        /// Copies every entry into new dictionaries, so later edits to either object's tables do
        /// not reach the other. The case is not copied and the field initializer makes a new uuid,
        /// so Restore on the copy never applies the Capping fallback for shifting method.
        /// </summary>
        public AfamAssayAdvSetting(AfamAssayAdvSetting other)
        {
            _dicGCMaxBP = new Dictionary<string, double>();
            // A null table in the source gives an empty table here rather than null, which keeps
            // the Set and Remove methods usable on the copy.
            if (other._dicGCMaxBP != null)
                foreach (KeyValuePair<string,double> kp in other._dicGCMaxBP)
                {
                    _dicGCMaxBP.Add(kp.Key, kp.Value);
                }

            _dicGCStdDev = new Dictionary<string, double>();
            if (other._dicGCStdDev != null)
                foreach (KeyValuePair<string, double> kp in other._dicGCStdDev)
                {
                    _dicGCStdDev.Add(kp.Key, kp.Value);
                }
            _plotnCut = other._plotnCut;
            _plotUseDeferCut = other._plotUseDeferCut;
            _plotUseSpline = other._plotUseSpline;
            _shiftingMethod = other._shiftingMethod;
            _dicGCDistRatio = new Dictionary<string, double>();
            if (other._dicGCDistRatio != null)
                foreach (KeyValuePair<string, double> kp in other._dicGCDistRatio)
                {
                    _dicGCDistRatio.Add(kp.Key, kp.Value);
                }
            _warningThres = other._warningThres;
            _isDisplayPredictableGC = other._isDisplayPredictableGC;
            _logUser = other._logUser;
            _dicBoolFlag = new Dictionary<string, bool>();
            // Unlike the double tables, a missing flag table is refilled with the same three
            // defaults that the other constructor uses.
            if (other._dicBoolFlag != null)
                foreach (KeyValuePair<string,bool> kp in other._dicBoolFlag)
                {
                    _dicBoolFlag.Add(kp.Key, kp.Value);
                }
            else
            {
                _dicBoolFlag.Add("UseDistInput", true);
                _dicBoolFlag.Add("EstimateMoleculeProperties", false);
                _dicBoolFlag.Add("EstimateGC", true);

            }
            _isPureCompConsistency = other._isPureCompConsistency;
            _isColdPropertyConsistency = other._isColdPropertyConsistency;
            _CSVboilOption = other._CSVboilOption;
            _lightestGC = other._lightestGC;
            ViscosityOption = other.ViscosityOption;
        }
        #endregion
        #region IAfamNumericAssayAdvSetting Members

        /// <summary>
        /// The reference returned here goes stale after Restore, because Restore always assigns a
        /// new GCMaxBP dictionary instead of refilling the old one.
        /// </summary>
        public Dictionary<string, double> GCMaxBP
        {
            get { return _dicGCMaxBP; }
        }
        public Dictionary<string, double> GCStdDev
        {
            get { return _dicGCStdDev; }
        }

        public Dictionary<string, double> GCDistRatio
        {
            get { return _dicGCDistRatio; }
        }

        public double WarningThreshold
        {
            get
            {
                return _warningThres;
            }
            set
            {
                _warningThres = value;
            }
        }

        public bool IsDisplayPredictableGC
        {
            get
            {
                return _isDisplayPredictableGC;
            }
            set
            {
                _isDisplayPredictableGC = value;
            }
        }

        /// <summary>
        /// Defaults to 21. Like PlotUseSpline and PlotUseDeferCut, it is not part of the saved
        /// data, so a restored object keeps whatever value it already had.
        /// </summary>
        public int PlotnCut
        {
            get
            {
                return _plotnCut;
            }
            set
            {
                _plotnCut = value;
            }
        }

        public bool PlotUseSpline
        {
            get
            {
                return _plotUseSpline;
            }
            set
            {
                _plotUseSpline = value;
            }
        }

        public bool PlotUseDeferCut
        {
            get
            {
                return _plotUseDeferCut;
            }
            set
            {
                _plotUseDeferCut = value;
            }
        }

        /// <summary>
        /// The first constructor sets 1. Restore may then set it from the stored int, from a legacy
        /// ShiftMultiCut flag (true gives 1, false gives 0), or to 0 for older data read in a
        /// Capping case.
        /// </summary>
        public int ShiftingMethod
        {
            get
            {
                return _shiftingMethod;
            }
            set
            {
                _shiftingMethod = value;
            }
        }

        /// <summary>
        /// Adds the key or overwrites its value, and returns true in every case. A null key throws
        /// from the dictionary.
        /// </summary>
        public bool SetGCMaxBP(string componentKey, double MaxBP_inC)
        {
            if (!_dicGCMaxBP.ContainsKey(componentKey))
            {
                _dicGCMaxBP.Add(componentKey, MaxBP_inC);
                return true;
            }
            _dicGCMaxBP[componentKey] = MaxBP_inC;
            return true;
        }

        /// <summary>
        /// Same add-or-overwrite rule as SetGCMaxBP, and it always returns true.
        /// </summary>
        public bool SetGCStdDev(string componentKey, double StdDev)
        {
            if (!_dicGCStdDev.ContainsKey(componentKey))
            {
                _dicGCStdDev.Add(componentKey, StdDev);
                return true;
            }
            _dicGCStdDev[componentKey] = StdDev;
            return true;
        }
        public bool SetGCDistRatio(string componentKey, double ratio)
        {
            if (!_dicGCDistRatio.ContainsKey(componentKey))
            {
                _dicGCDistRatio.Add(componentKey, ratio);
                return true;
            }
            _dicGCDistRatio[componentKey] = ratio;
            return true;
        }

        /// <summary>
        /// Returns true whether or not the key was present, so the result cannot tell a removal
        /// from a no-op. The two Remove methods below follow the same rule.
        /// </summary>
        public bool RemoveGCMaxBP(string componentKey)
        {
            if (_dicGCMaxBP.ContainsKey(componentKey))
            {
                _dicGCMaxBP.Remove(componentKey);
                return true;
            }
            return true;
        }
        public bool RemoveGCStdDev(string componentKey)
        {
            if (_dicGCStdDev.ContainsKey(componentKey))
            {
                _dicGCStdDev.Remove(componentKey);
                return true;
            }
            return true;
        }
        public bool RemoveGCDistRatio(string componentKey)
        {
            if (_dicGCDistRatio.ContainsKey(componentKey))
            {
                _dicGCDistRatio.Remove(componentKey);
                return true;
            }
            return true;
        }
        /// <summary>
        /// Builds a fresh table on each call by pairing ratio[i] with gclist[i]; for example, index
        /// 0 maps "IP5/Total C5P" to 0.2. It leaves GCDistRatio untouched, so a caller that wants
        /// these values as settings must store them itself. Both arrays hold 26 entries and must
        /// stay the same length, because the loop runs over ratio and indexes gclist with the same
        /// counter.
        /// </summary>
        public Dictionary<string, double> GetDefaultGCDistRatio()
        {
            double[] ratio = { 0.2, 0.8, 0.2, 0.026, 0.183, 0.168, 0.508, 0.01, 0.058, 0.026, 0.008, 0.004, 0.232, 0.203, 0.013, 0.26, 0.055, 0.423, 0.164, 0.455, 0.637, 0.103, 0.869, 0.5, 0.9, 0.5 };
            string[] gclist ={
                                "IP5/Total C5P",
                                "nP5/Total C5P",
                                "22-Dimethyl-butane/Total P6",
                                "23-Dimethyl-butane/Total P6",
                                "2-Methyl-pentane/Total P6",
                                "3-Methyl-pentane/Total P6",
                                "m-Cyclopentane/Total N6",
                                "22-Dimethyl-pentane/Total P7",
                                "23-Dimethyl-pentane/Total P7",
                                "24-Dimethyl-pentane/Total P7",
                                "33-Dimethyl-pentane/Total P7",
                                "223-Trimethyl-butane/Total P7",
                                "2-Methyl-hexane/Total P7",
                                "3-Methyl-hexane/Total P7",
                                "Ethyl-pentane/Total P7",
                                "Dimethyl-cyclopentane/Total N7",
                                "Ethyl-cyclopentane/Total N7",
                                "Normal P8/Total P8",
                                "MB P8/Total P8",
                                "N8 N5/[N5+N6 Ring]",
                                "IP9/Total P9",
                                "N9 N5/[N5+N6 Ring]",
                                "IP10/Total P10",
                                "N10 N5/[N5+N6 Ring]",
                                "IP11/Total P11",
                                "N11 N5/[N5+N6 Ring]"
                };
            var retval = new Dictionary<string, double>();
            for (var i = 0; i < ratio.Count(); i++)
            {
                retval.Add(gclist[i], ratio[i]);
            }
            return retval;
        }

        public bool LogUser
        {
            get
            {
                return _logUser;
            }
            set
            {
                _logUser = value;
            }
        }

        public bool IsColdPropertyConsistency
        {
            get
            {
                return _isColdPropertyConsistency;
            }
            set
            {
                _isColdPropertyConsistency = value;
            }
        }

        public bool IsPureCompConsistency
        {
            get
            {
                return _isPureCompConsistency;

            }
            set
            {
                _isPureCompConsistency = value;
            }
        }

        /// <summary>
        /// The live flag table. Any name can be added through SetBoolFlag, and no key is checked
        /// against the three defaults.
        /// </summary>
        public Dictionary<string, bool> DicBoolFlag
        {
            get
            {
                return _dicBoolFlag;
            }
        }

        /// <summary>
        /// Adds a new name or overwrites an existing one, and always returns true.
        /// </summary>
        public bool SetBoolFlag(string FlagName, bool val)
        {
            if (!_dicBoolFlag.ContainsKey(FlagName))
            {
                _dicBoolFlag.Add(FlagName, val);
            }
            else
            {
                _dicBoolFlag[FlagName] = val;
            }
            return true;
        }

        /// <summary>
        /// Neither constructor gives it a value before the copy, so a new object starts at 0.
        /// Restore reads it only for stored versions above 7.
        /// </summary>
        public int CSVBoilingPointOption
        {
            get
            {
                return _CSVboilOption;
            }
            set
            {
                _CSVboilOption = value;
            }
        }
        #endregion

        #region IPersistStream Members
        /// <summary>
        /// Maps a target file version to the internal version written for it. A target not listed
        /// here is labelled version 1 when below 35, otherwise with the current internal version.
        /// </summary>
        static private Dictionary<double, int> _versionMap = new Dictionary<double, int>() {
                                                                                                   { 33, 1}
                                                                                               };
        /// <summary>
        /// dver selects the target file version, and the default -1 means the current layout. With
        /// -1 or a target of 35 and above, the header is 11 and every field is written. Otherwise
        /// the header is 1 and only the GCMaxBP and GCStdDev tables follow; for example, dver 33
        /// maps to 1 through _versionMap, writes both tables and stops. Each table is written as an
        /// int count followed by key string and double value pairs in enumeration order. The writer
        /// is not disposed, so saveStream stays open for the caller.
        /// </summary>
        public void Save(System.IO.Stream saveStream, double dver = -1)
        {
            System.IO.BinaryWriter bw = new System.IO.BinaryWriter(saveStream);
            if (dver > -1)
            {
                if (_versionMap.ContainsKey(dver))
                    bw.Write(_versionMap[dver]);
                else if (dver < 35)
                    bw.Write(1);
                else
                    bw.Write(_internalVersion);
            }
            else
                bw.Write(_internalVersion);
            bw.Flush();
            if (_dicGCMaxBP != null)
            {
                int iCount = _dicGCMaxBP.Count();
                bw.Write(iCount);
                for (int i = 0; i < _dicGCMaxBP.Count(); i++)
                {
                    bw.Write(_dicGCMaxBP.ElementAt(i).Key);
                    bw.Write(_dicGCMaxBP.ElementAt(i).Value);
                }
            }
            else
                bw.Write(0);
            bw.Flush();
            if (_dicGCStdDev != null)
            {
                int iCount = _dicGCStdDev.Count();
                bw.Write(iCount);
                for (int i = 0; i < _dicGCStdDev.Count(); i++)
                {
                    bw.Write(_dicGCStdDev.ElementAt(i).Key);
                    bw.Write(_dicGCStdDev.ElementAt(i).Value);
                }
            }
            else
                bw.Write(0);
            bw.Flush();
            // Targets above -1 and below 34 stop here, which matches the version 1 header: Restore
            // reads nothing past the two tables for that version. Targets from 34 up to 35 pass
            // this check but fail every gate below, so their output ends at the same point.
            if (dver > -1 && dver < 34)
                return;
            // The blocks below must keep this order, because Restore reads them back by position,
            // each behind its own version threshold.
            if (dver == -1 || dver >= 35)
            {
                if (_dicGCDistRatio != null)
                {
                    int iCount = _dicGCDistRatio.Count();
                    bw.Write(iCount);
                    for (int i = 0; i < _dicGCDistRatio.Count(); i++)
                    {
                        bw.Write(_dicGCDistRatio.ElementAt(i).Key);
                        bw.Write(_dicGCDistRatio.ElementAt(i).Value);
                    }
                }
                else
                    bw.Write(0);
                bw.Flush();
            }
            if (dver == -1 || dver >= 35)
            {
                bw.Write(_warningThres);
                bw.Flush();
            }
            if (dver == -1 || dver >= 35)
            {
                bw.Write(_isDisplayPredictableGC);
                bw.Flush();
            }
            if (dver == -1 || dver >= 35)
            {
                bw.Write(_logUser);
            }
            if (dver == -1 || dver >= 35)
            {
                // Restore reads the cold property flag and the flag table under one gate (version
                // above 5), so the two must stay together here.
                bw.Write(_isColdPropertyConsistency);
                if (_dicBoolFlag != null)
                {
                    int iCount = _dicBoolFlag.Count();
                    bw.Write(iCount);
                    for (int i = 0; i < _dicBoolFlag.Count(); i++)
                    {
                        bw.Write(_dicBoolFlag.ElementAt(i).Key);
                        bw.Write(_dicBoolFlag.ElementAt(i).Value);
                    }
                }
                else
                    bw.Write(0);
                bw.Flush();
            }
            if (dver == -1 || dver >= 35)
            {
                bw.Write(_isPureCompConsistency);
                bw.Flush();
            }
            bw.Flush();
            if (dver == -1 || dver >= 35)
            {
                bw.Write(_CSVboilOption);
                bw.Flush();
            }
            if (dver == -1 || dver >= 35)
            {
                bw.Write(_shiftingMethod);
                bw.Flush();
            }
            if (dver == -1 || dver >= 35)
            {
                bw.Write(_lightestGC);
                bw.Flush();
            }
            if(dver == -1 || dver >=35)
            {
                // Written as the enum's int value, which Restore casts straight back to
                // ViscosityFitOption.
                bw.Write((int)ViscosityOption);
                bw.Flush();
            }
        }

        /// <summary>
        /// Reads what Save wrote. First comes the header version, then the GCMaxBP and GCStdDev
        /// tables in every case, then each later field only if the version passes its threshold,
        /// from GCDistRatio above 1 to the viscosity option above 10. Fields skipped for an older
        /// version keep their current values, which on a new object are the constructor defaults. A
        /// duplicate key keeps its first value, and a count of zero or less gives an empty table.
        /// Truncated data makes BinaryReader throw partway, after the fields read so far have
        /// already been replaced.
        /// </summary>
        public void Restore(System.IO.Stream saveStream)
        {
            System.IO.BinaryReader br = new System.IO.BinaryReader(saveStream);
            int iSize;
            int iVersion = br.ReadInt32();
            iSize = br.ReadInt32();
            if (iSize > 0)
            {
                _dicGCMaxBP = new Dictionary<string, double>();
                for (int i = 0; i < iSize; i++)
                {
                    string sKey = br.ReadString();
                    double val = br.ReadDouble();
                    if (!_dicGCMaxBP.ContainsKey(sKey))
                    {
                        _dicGCMaxBP.Add(sKey, val);
                    }
                }
            }
            else
                _dicGCMaxBP = new Dictionary<string, double>();
            iSize = br.ReadInt32();
            if (iSize > 0)
            {
                _dicGCStdDev = new Dictionary<string, double>();
                for (int i = 0; i < iSize; i++)
                {
                    string sKey = br.ReadString();
                    double val = br.ReadDouble();
                    if (!_dicGCStdDev.ContainsKey(sKey))
                    {
                        _dicGCStdDev.Add(sKey, val);
                    }
                }
            }
            else
                _dicGCStdDev = new Dictionary<string, double>();
            if (iVersion > 1)
            {
                iSize = br.ReadInt32();
                if (iSize > 0)
                {
                    _dicGCDistRatio = new Dictionary<string, double>();
                    for (int i = 0; i < iSize; i++)
                    {
                        string sKey = br.ReadString();
                        double val = br.ReadDouble();
                        if (!_dicGCDistRatio.ContainsKey(sKey))
                        {
                            _dicGCDistRatio.Add(sKey, val);
                        }
                    }
                }
                else
                    _dicGCDistRatio = new Dictionary<string, double>();
            }
            if (iVersion > 2)
            {
                _warningThres = br.ReadDouble();
            }
            if (iVersion > 3)
            {
                _isDisplayPredictableGC = br.ReadBoolean();
            }
            if (iVersion > 4)
            {
                _logUser = br.ReadBoolean();
            }
            // A stored flag table replaces the defaults entirely, so an empty one leaves no
            // UseDistInput, EstimateMoleculeProperties or EstimateGC entry.
            if (iVersion > 5)
            {
                _isColdPropertyConsistency = br.ReadBoolean();
                iSize = br.ReadInt32();
                if (iSize > 0)
                {
                    _dicBoolFlag = new Dictionary<string, bool>();
                    for (int i = 0; i < iSize; i++)
                    {
                        string sKey = br.ReadString();
                        var val = br.ReadBoolean();
                        if (!_dicBoolFlag.ContainsKey(sKey))
                        {
                            _dicBoolFlag.Add(sKey, val);
                        }
                    }
                    /// to make old setting compatible to new method of UI
                    if (_dicBoolFlag.ContainsKey("ShiftMultiCut"))
                    {
                        // For example, a version 7 file whose flags hold ShiftMultiCut true gets
                        // shifting method 1 and loses the flag. For a version 9 or later file, the
                        // stored int read further down overwrites this value.
                        _shiftingMethod = _dicBoolFlag["ShiftMultiCut"] ? 1 : 0;
                        _dicBoolFlag.Remove("ShiftMultiCut");
                    }
                }
                else
                    _dicBoolFlag = new Dictionary<string, bool>();
            }
            if (iVersion > 6)
            {
                _isPureCompConsistency = br.ReadBoolean();
            }
            if (iVersion > 7)
            {
                _CSVboilOption = br.ReadInt32();
            }
            if (iVersion > 8)
            {
                _shiftingMethod = br.ReadInt32();
            }
            else if (_case != null && _case.AAMRunMode == RunMode.Capping)
            {
                // For stored versions up to 8 in a case running in Capping mode, this overrides
                // both the constructor default and any ShiftMultiCut conversion above.
                _shiftingMethod = 0;
            }
            if (iVersion > 9)
            {
                _lightestGC = br.ReadString();
            }
            if (iVersion > 10)
            {
                ViscosityOption = (ViscosityFitOption)br.ReadInt32();
            }
        }
        #endregion
        #region IAfamAssayAdvSetting Members

        public ViscosityFitOption ViscosityOption { get; set; }

        #endregion

        #region private member
        /// <summary>
        /// Neither saved nor restored, and each instance, copies included, gets a new value here.
        /// </summary>
        private Guid _ident = Guid.NewGuid();
        protected AfamCase _case;
        Dictionary<string, double> _dicGCMaxBP;
        Dictionary<string, double> _dicGCStdDev;
        int _plotnCut;
        bool _plotUseSpline;
        bool _plotUseDeferCut;
        int _shiftingMethod;
        Dictionary<string, double> _dicGCDistRatio;
        double _warningThres = 10.0;
        bool _isDisplayPredictableGC;
        bool _logUser;
        bool _isColdPropertyConsistency;
        Dictionary<string, bool> _dicBoolFlag;
        bool _isPureCompConsistency;
        int _CSVboilOption;
        private string _lightestGC;
        #endregion

        #region IAfamObject Members

        public Guid uuid
        {
            get { return _ident; }
        }

        /// <summary>
        /// This and ObjectType throw NotSupportedException, so generic comparison or type lookup
        /// over IAfamObject must not reach a settings object.
        /// </summary>
        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            throw new NotSupportedException();
        }

        public Guid ObjectType
        {
            get { throw new NotSupportedException(); }
        }

        #endregion

        /// <summary>
        /// Restore reads it back only for stored versions above 9, so an older file leaves the
        /// current value, which is empty on a new object. Setting null here makes the next Save
        /// throw.
        /// </summary>
        public string LightestGC
        {
            get
            {
                return _lightestGC;
            }

            set
            {
                _lightestGC = value;
            }
        }
    }
}
