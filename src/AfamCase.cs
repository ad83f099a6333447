using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using BelneLia.TorroRex.Infrastructure;
using System.Globalization;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// AfamCase contains the base collection of all assays, or assays and blends,
    /// which will be manipulated by the GUI and the calculation engine
    /// </summary>
    internal class AfamCase : IAfamCase
    {
        #region private data
        // Guid for identifying this object
        private Guid _ident = Guid.NewGuid();
        // current version of case
        private const int _internalVersion = 17;
        private string _caseversion = String.Empty;
        // associated manager
        protected AfamCaseManager _manager;
        // summary table
        protected AfamSummaryTable _assaySummaryTable;
        // PIMS tables
        protected AfamPIMSTables _pIMSTables;
        // list of assays in case
        protected AfamAssaysInCase _assayTable;
        // property sorter
        protected IAfamPropertySort _sorter;
        // current unit set of property data
        protected IAfamUnitSet _currentUnits;
        // dirty flag
        protected bool _dirtyFlag;
        // restoring flag
        protected bool _isRestoring;
        // case description
        protected string _description;
        // last user who modified the case
        protected string _modifiedBy;
        // last saved file name
        public string LastFileName;
        // base random access file
        protected AfamRandomFile _rfile;
        // Fluid Packages
        private List<IAfamAssayRefsys> _fluidPackages;
        // DefaultRefsysFP
        private string _defaultRefsysFP;
        // Distillation Options
        private AfamDistOptions _distOptions;

        private RunMode _runMode = RunMode.Unknown;

        private string _xmlPrivilege = String.Empty;

        // set when the user declines to open a file from a newer version
        private bool _restoreDeclined = false;

        private Dictionary<string, List<double>> _refsysCompMap;

        private AfamPropertyList _caseProps;

        public string CaseVersion
        {
            get { return _caseversion; }
        }

        public bool bMolecularCharacterization 
        {
            get
            {
                return _bMolecularCharacterization;
            }
            set
            {
                _bMolecularCharacterization = value;

                // Toggling the flag pushes the new status and setting into every assay already in
                // the case.
                foreach(AfamAssay assay in _assayTable.Assays)
                {

                    if(_bMolecularCharacterization)
                        assay.SetStatus(true);
                    else
                        assay.SetStatus(false);
                        
                    assay.MolecularCharacterization = _bMolecularCharacterization;
                }
                _dirtyFlag = true;
            } 
        }

        private Dictionary<string, Dictionary<string, double>> _pureCaseProps;

        private AfamComponentList _caseComps;

        // All selected Molecular Characterization library version for this case.
        private SelectedCaseMCLibraryVersions _selectedMCLibraryVersion = null;

        #endregion

        #region public methods

        private bool _hasKillDate = false;

        private DateTime _killDate;

        private bool _bMolecularCharacterization;



        /// <summary>
        /// Construct AfamCase and initialize
        /// </summary>
        /// <param name="manager">the owner interface manager</param>
        /// <param name="rfile">the random access file - Afam file</param>
        public AfamCase(AfamCaseManager manager, AfamRandomFile rfile)
        {
            _manager = manager;
            _rfile = rfile;
            _dirtyFlag = true;
            _isRestoring = false;
            _assayTable = new AfamAssaysInCase(_rfile, this);
            _defaultRefsysFP = string.Empty;
            _distOptions = new AfamDistOptions(_manager);
            _caseProps = new AfamPropertyList(this);
            _pureCaseProps = new Dictionary<string, Dictionary<string, double>>();
            _caseComps = new AfamComponentList(true);
            _selectedMCLibraryVersion = new SelectedCaseMCLibraryVersions();
        }

        /// <summary>
        /// Close - close any open resources
        /// </summary>
        public void Close()
        {
            if (_rfile != null)
            {
                _rfile.Close(false);
                _rfile = null;
            }
        }

        /// <summary>
        /// Load - load the known "root" dictionary and then restore
        /// from serialized image residing in this entry
        /// </summary>
        public virtual void Load()
        {
            _isRestoring = true;
            BinaryReader reader = _rfile.Reader(1);
            _restoreDeclined = false;
            Restore(reader.BaseStream);
            // A declined newer file is not recorded, so Store cannot overwrite it with the partly
            // restored case; the case is still left clean, as the user changed nothing.
            if (!_restoreDeclined)
            {
                LastFileName = _rfile.FileName;
            }
            _dirtyFlag = false;
            _isRestoring = false;
        }

        /// <summary>
        /// Store - overwrite an existing file
        /// </summary>
        /// <returns></returns>
        public bool Store()
        {
            // A dver of -1 selects the current file layout for both the assay data and the case
            // stream.
            double dver = -1.0;
            if (LastFileName != null)
            {//store all assay data
                _assayTable.SaveData(dver);
                BinaryWriter writer = _rfile.Writer(1);
                if (writer != null)
                {
                    Save(writer.BaseStream, dver);
                    // The flag is not cleared here, unlike StoreAs, so a case saved this way still
                    // reads as changed.
                    _rfile.Save();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Store As - create a new file to contain the AfamCase "serialization"
        /// </summary>
        /// <param name="filename">name of the new file</param>
        /// <returns>true if succesful</returns>
        public bool StoreAs(string filename, double dver = -1.0)
        {
            if (_rfile.ChangeFile(filename))
            {
                LastFileName = filename;
                _assayTable.SaveData(dver);
                BinaryWriter writer = _rfile.Writer(1);
                if (writer != null)
                {
                    Save(writer.BaseStream, dver);
                    _rfile.Save();
                    _dirtyFlag = false;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// StoreWithoutOpen - create a new file to contain the AfamCase "serialization"
        ///                    without opening the file after saving
        /// </summary>
        /// <param name="filename">name of the new file</param>
        /// <returns>true if successful</returns>
        public bool StoreWithoutOpen(string filename)
        {
            double dver = -1.0;
            if (_rfile.ChangeFile(filename))
            {
                LastFileName = filename;
                _assayTable.SaveData(dver);
                BinaryWriter writer = _rfile.Writer(1);
                if (writer != null)
                {
                    Save(writer.BaseStream, dver);
                    // The file is saved and closed instead of being kept open.
                    _rfile.SaveCloseFile(filename);
                    _dirtyFlag = false;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Close the RanddomAccess File
        /// </summary>
        public void CloseRFile()
        {
            _rfile.Close(false);
        }

        public void ExportAssays(IAfamCase exportCase, 
            string filename, List<string> exportAssays, double dver = -1.0)
        {
            foreach (IAfamAssay assay in exportCase.Assays)
            {
                if (exportAssays.Contains(assay.Name))
                {
                    // Each copy goes into this case and then has its fluid package link and
                    // simulation flags cleared before the case is written to filename.
                    AfamAssay copy = (AfamAssay)CopyAssay(assay, assay.Name);
                    copy.RefsysFluidPkg = null;
                    copy.IsRefSYSSimEnv = false;
                    copy.IsAutoCharacterize = false;
                }
            }
            StoreAs(filename, dver);
        }

        public void ExportAssays(IAfamCase exportCase,
            string filename, List<string> exportAssays, bool exportFP, double dver = -1.0)
        {
            foreach (IAfamAssay assay in exportCase.Assays)
            {
                if (exportAssays.Contains(assay.Name))
                {
                    AfamAssay copy = null;
                    if (!exportFP)
                    {
                        copy = (AfamAssay)CopyAssay(assay, assay.Name);
                        copy.RefsysFluidPkg = null;
                    }
                    else
                    {
                        // Exporting with fluid packages uses the parallel copy and keeps the
                        // source Guid; PIMS tables and distillation options are copied again for
                        // every matching assay.
                        copy = (AfamAssay)CopyAssayParallel(assay, assay.Name);                        
                        copy.SetGuid(assay.uuid);
                        
                        this._pIMSTables = new AfamPIMSTables(this, exportCase.PIMSTables as AfamPIMSTables);
                        DistOptions.CurveFitOption = exportCase.DistOptions.CurveFitOption;
                        DistOptions.D2887Option = exportCase.DistOptions.D2887Option;
                        DistOptions.D86Method = exportCase.DistOptions.D86Method;
                        DistOptions.FBP = exportCase.DistOptions.FBP;
                        DistOptions.IBP = exportCase.DistOptions.IBP;
                    }
                    copy.IsRefSYSSimEnv = false;
                    copy.IsAutoCharacterize = false;
                }
            }
            StoreAs(filename, dver);
        }

        public void ImportAssays(IAfamCase other)
        {
            foreach (IAfamAssay assay in other.Assays)
            {
                string name = assay.Name;
                if (this.FindAssay(assay.Name) != null) //need to give unique name
                {
                    string baseName = assay.Name;
                    //get rid of any " - #" at the end of the assay name
                    if (baseName.Contains(" - "))
                    {
                        string str = baseName.Substring(baseName.IndexOf(" - ") + 2).Trim();
                        int i = 0;
                        if (Int32.TryParse(str, out i))
                            baseName = baseName.Substring(0, baseName.IndexOf(" - ")).Trim();
                    }
                    // Suffixes run from 1 until a free name is found; importing "Crude" when
                    // "Crude" and "Crude - 1" exist gives "Crude - 2".
                    int suffix = 1;
                    while (FindAssay(name) != null)
                    {
                        name = baseName + " - " + suffix.ToString();
                        suffix++;
                    }
                }
                IAfamAssay importedAssay = CopyAssay(assay, name);
                // Assays not from raw CSV have their RefSYS property table cleared; raw-CSV assays
                // keep it but lose pure components whose CAS number contains "9999".
                if (!importedAssay.IsFromRawCSV())
                {
                    importedAssay.RefSYSPropertyTable.Reset();
                }
                else
                {
                    // The pairs are copied into a list first because the loop removes entries from
                    // the dictionary it reads.
                    var PureRefsysCompPropsList = importedAssay.PureRefsysCompProps.ToList();
                    foreach (KeyValuePair<string, double> pair in PureRefsysCompPropsList)
                    {
                        if (((AfamComponentList.GetTable().FindComponent(pair.Key)).CASNumber).Contains("9999"))
                        {
                            importedAssay.PureRefsysCompProps.Remove(pair.Key);
                        }
                    }

                }
            }//foreach
        }

        /// <summary>
        /// Import Assay GUIDs from feedstock in other AfamCase file to yield same production model names in RefSYS for unique assays saved in different files
        /// </summary>
        /// <param name="other">
        /// AfamCase file that contains assays for import
        /// </param>
        public void ImportAssayGUIDs(IAfamCase other)
        {
            foreach (IAfamAssay assay in other.Assays)
            {
                string name = assay.Name;
                if (this.FindAssay(assay.Name) != null) //need to give unique name
                {
                    string baseName = assay.Name;
                    //get rid of any " - #" at the end of the assay name
                    if (baseName.Contains(" - "))
                    {
                        string str = baseName.Substring(baseName.IndexOf(" - ") + 2).Trim();
                        int i = 0;
                        if (Int32.TryParse(str, out i))
                            baseName = baseName.Substring(0, baseName.IndexOf(" - ")).Trim();
                    }
                    int suffix = 1;
                    while (FindAssay(name) != null)
                    {
                        name = baseName + " - " + suffix.ToString();
                        suffix++;
                    }
                }
                AfamAssay importedAssay = (AfamAssay)CopyAssay(assay, name);
                // The copy takes the source assay's Guid so the same assay keeps the same
                // production model name across files.
                importedAssay.SetGuid(assay.uuid);
                if (!importedAssay.IsFromRawCSV())
                {
                    importedAssay.RefSYSPropertyTable.Reset();
                }
                else
                {
                    var PureRefsysCompPropsList = importedAssay.PureRefsysCompProps.ToList();
                    foreach (KeyValuePair<string, double> pair in PureRefsysCompPropsList)
                    {
                        if (((AfamComponentList.GetTable().FindComponent(pair.Key)).CASNumber).Contains("9999"))
                        {
                            importedAssay.PureRefsysCompProps.Remove(pair.Key);
                        }
                    }
                }
            }//foreach
        }

        public IAfamAssay ImportValues(IAfamAssay other)
        {
            if (other == null)
                return null;
            // Assumes an assay with this name already exists; a missing one gives null and the
            // next call throws.
            AfamAssay assay = (AfamAssay)this.FindAssay(other.Name);
            assay.CopyCharacterized((AfamAssay)other);
            return assay;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Assays
        /// </summary>
        public IEnumerable<IAfamAssay> Assays
        {
            get
            {
                foreach (IAfamAssay assay in _assayTable.Assays)
                    yield return assay;
                yield break;
            }
        }

        public IEnumerable<IAfamAssayDescription> AssayDescriptions
        {
            get
            {
                foreach (IAfamAssayDescription assay in _assayTable.AssayDescriptions)
                    yield return assay;
                yield break;
            }

        }
        
        /// <summary>
        /// Find an AssayDescription
        /// </summary>
        /// <param name="name">name of target</param>
        /// <returns>description that matches name or null if fail</returns>

        public AfamAssayDescription FindAssayDescription(string name)
        {
            if (name == null)
                return null;
            AfamAssayDescription found = null;
            foreach(AfamAssayDescription assay in _assayTable.AssayDescriptions)
            {//linear search ... no indexing possible
                // Names are matched with a culture-aware CompareTo, so this may differ from the
                // exact comparison used elsewhere.
                if (assay.Name.CompareTo(name) == 0)
                    return assay;
            }
            //return whatever we found, may be null
            return found;
        }
        
        public string Name
        {
            get
            {
                if (LastFileName != null)
                    return LastFileName;
                return "_unknown_";
            }
            set { LastFileName = value; }
        }

        public bool IsDirty
        {
            get { return _dirtyFlag; }
        }

        #endregion

        #region Collection Maintenance
        public IAfamAssay CreateAssay(string name)
        {
            // An existing name returns null rather than a second assay.
            if (_assayTable.HasAssay(name) == true)
                return null;
            AfamAssayDescription assaydescription = new AfamAssayDescription(this);
            AfamAssay assay = new AfamAssayTable(name, this, assaydescription);
            AfamAssayWrapper wrapper = new AfamAssayWrapper(_rfile, this, assay, assaydescription);
            _assayTable.AddWrapper(wrapper);
            if (_assaySummaryTable != null)
                _assaySummaryTable.AddAssay(assay, -1);
            _dirtyFlag = true;
            return assay;
        }

        /// <summary>
        /// Find - an Assay
        /// </summary>
        /// <param name="name">assay name to locate</param>
        /// <returns>returns assay if found, null if fail</returns>
        public IAfamAssay FindAssay(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            IAfamAssay collection = null;
            if (_assayTable.HasAssay(name))
                collection = _assayTable.FindAssay(name);
            return collection;
        }

        public IAfamAssay FindAssayByGuid( Guid assayGuid )
        {
            foreach (AfamAssay assay in _assayTable.Assays)
                if (assay.uuid == assayGuid)
                    return assay;
            return null;
        }

        public double[] GetMBMassComposition(Guid assayGuid, string compositionBasis)
        {
            foreach (AfamAssay assay in _assayTable.Assays)
                if (assay.uuid == assayGuid)
                {
                    if(assay.MolChar != null && assay.MolChar.MBReactorResults != null)
                    {
                        // An unknown basis, or missing results, gives null rather than an error.
                        if (compositionBasis.ToUpperInvariant() == "MASS")
                            return assay.MolChar.MBReactorResults.MBMassFractionComposition;
                        else if (compositionBasis.ToUpperInvariant() == "VOL")
                            return assay.MolChar.MBReactorResults.MBVolumeFractionComposition;
                        else if (compositionBasis.ToUpperInvariant() == "MOLE")
                            return assay.MolChar.MBReactorResults.MBMolFractionComposition;
                    }
                }
            return null;
        }

        /// <summary>
        /// Find an assay description by user description
        /// </summary>
        /// <param name="description">string-user description</param>
        /// <returns>Object if found or null if not</returns>
        public IAfamAssayDescription FindAssayWithDescription(string description)
        {
            foreach (AfamAssayDescription assay in _assayTable.AssayDescriptions)
                if (assay.Description != null && description.CompareTo(assay.Description) == 0)
                    return assay;
            return null;
        }
        /// <summary>
        /// CopyAssay - makes a new copy of a given assay, including its blend clause
        /// </summary>
        /// <param name="source"></param>
        /// <param name="name">nname of new copy</param>
        /// <param name="assayIndex">insert into the summary after this assay</param>
        /// <returns>a new assay is successful or null if failure</returns>
        public IAfamAssay CopyAssay(IAfamAssay source, string name, int assayIndex = -1)
        {
            // Names are unique in the case; a taken name returns null and nothing is copied.
            if (_assayTable.HasAssay(name))
                return null;
            //copy assay/wrapper/rfile
            AfamAssayStatus oldStatus = source.Description.Status;
            AfamAssayStatus oldCcStatus = source.Description.CCStatus;
            AfamAssayStatus oldMcStatus = source.Description.MCStatus;
            AfamAssay assay = (AfamAssay)source;
            AfamAssayDescription desc = new AfamAssayDescription((AfamAssayDescription)assay.Description,this);
            desc.Name = name;
            AfamAssay copy;
            if(assay.AssayType == AfamAssayType.Assay)
                copy = new AfamAssayTable((AfamAssayTable)assay,name, desc, this,false);
            else
                copy = new AfamBlend(name, (AfamBlend)assay, desc, this);
            copy.Description.Name = name;
            (copy.Description as AfamAssayDescription).Status = oldStatus;
            (copy.Description as AfamAssayDescription).CCStatus = oldCcStatus;
            (copy.Description as AfamAssayDescription).MCStatus = oldMcStatus;
            //merge into collection
            AfamAssayWrapper wrapper = new AfamAssayWrapper(_rfile, this, copy, desc);
            _assayTable.AddWrapper(wrapper);
            //auto-update summary table
            if (_assaySummaryTable != null)
            {
                // A negative index appends to the summary table; otherwise the copy goes in at
                // that index.
                if (assayIndex < 0)
                    _assaySummaryTable.AddAssay(copy, -1);
                else
                    _assaySummaryTable.AddAssay(copy, assayIndex);
            }
            _dirtyFlag = true;
            return copy;
        }

        public IAfamAssay CopyAssayParallel(IAfamAssay source, string name, int assayIndex = -1)
        {
            if (_assayTable.HasAssay(name))
                return null;
            //copy assay/wrapper/rfile
            AfamAssayStatus oldStatus = source.Description.Status;
            AfamAssayStatus oldCcStatus = source.Description.CCStatus;
            AfamAssayStatus oldMcStatus = source.Description.MCStatus;
            AfamAssay assay = (AfamAssay)source;
            AfamAssayDescription desc = new AfamAssayDescription((AfamAssayDescription)assay.Description, this);
            desc.Name = name;
            AfamAssay copy;
            if (assay.AssayType == AfamAssayType.Assay)
                copy = new AfamAssayTable((AfamAssayTable)assay, name, desc, this,true);
            else
                copy = new AfamBlend(name, (AfamBlend)assay, desc, this);
            copy.Description.Name = name;
            (copy.Description as AfamAssayDescription).Status = oldStatus;
            (copy.Description as AfamAssayDescription).CCStatus = oldCcStatus;
            (copy.Description as AfamAssayDescription).MCStatus = oldMcStatus;
            //merge into collection
            AfamAssayWrapper wrapper = new AfamAssayWrapper(_rfile, this, copy, desc);
            _assayTable.AddWrapper(wrapper);
            //auto-update summary table
            if (_assaySummaryTable != null)
            {
                if (assayIndex < 0)
                    _assaySummaryTable.AddAssay(copy, -1);
                else
                    _assaySummaryTable.AddAssay(copy, assayIndex);
            }
            _dirtyFlag = true;
            return copy;
        }

        /// <summary>
        /// RemoveAssay - remove an assay with the given name
        /// </summary>
        /// <param name="value">assay object</param>
        /// <returns></returns>
        public bool RemoveAssay(IAfamAssay value)
        {
            if (value != null)
            {
                string name = value.Name;
                int iFromDownloaded = 0;
                int iFromPen = 0;
                int iFromSystem = 0;
                // Counting happens before the removal, so a count of 1 means the assay being
                // removed is the last one from that source and its licence can be checked in.
                foreach (AfamAssayDescription description in this.AssayDescriptions)
                {
                    if ((description != null) && description.FromSource != null)
                    {
                        if (description.SourceReference != null)
                        {
                            if (description.SourceReference.ToUpperInvariant().Contains("PENN"))
                                iFromPen++;
                            else if (description.SourceReference.ToUpperInvariant().Contains("SYSTEM"))
                                iFromSystem++;
                        }
                        if (description.FromSource.ToUpperInvariant().Contains("DOWNLOADED"))
                            iFromDownloaded++;
                    }
                }

                if (_assayTable.RemoveAssay(value))
                {
                    if (_assaySummaryTable != null)
                        _assaySummaryTable.RemoveAssay(name);
                    // Licence check-in happens only in AdvOPT mode and only after the table
                    // actually dropped the assay.
                    if ((value.Description != null) && (value.Description.FromSource != null) && (_manager != null) && (_manager.RunMode == RunMode.AdvOPT))
                    {
                        string fromSource = value.Description.FromSource;
                        if (value.Description.SourceReference != null)
                        {
                            if (value.Description.SourceReference.ToUpperInvariant().Contains("PENN") && iFromPen == 1)
                                _manager.CheckInTrackingLicense((int)CAP.SpceWithPenn);
                            else if (value.Description.SourceReference.ToUpperInvariant().Contains("SYSTEM") && iFromSystem == 1)
                                _manager.CheckInTrackingLicense((int)CAP.SpceWithSpgrav);
                        }
                        if (value.Description.FromSource.ToUpperInvariant().Contains("DOWNLOADED") && iFromDownloaded == 1)
                            _manager.CheckInTrackingLicense((int)CAP.SpceWithDHC);
                        // When all three counts add up to 1, the removed assay was the only
                        // tracked one, so the application licence is returned too; an assay
                        // counted under two sources gives a sum of 2 and keeps it.
                        if ((iFromSystem + iFromPen + iFromDownloaded) == 1)
                            _manager.CheckInTrackingLicense((int)CAP.SpceApp);
                    }
                    _dirtyFlag = true;
                    return true;
                }
            }//if(value != null)
            return false;
        }

        /// <summary>
        /// RemoveAssay - remove an assay with the given assay name , but blend description name
        /// new function added to remove any assay from Blend active list
        /// </summary>
        /// <param name="name">assay description </param>
        /// <returns></returns>
        public bool RemoveAssay(string name)
        {
            if (name != null)
            {
                int iFromDownloaded = 0;
                int iFromPen = 0;
                int iFromSystem = 0;
                foreach (AfamAssayDescription description in this.AssayDescriptions)
                {
                    if ((description != null) && description.FromSource != null)
                    {
                        if (description.SourceReference != null)
                        {
                            if (description.SourceReference.ToUpperInvariant().Contains("PENN"))
                                iFromPen++;
                            else if (description.SourceReference.ToUpperInvariant().Contains("SYSTEM"))
                                iFromSystem++;
                        }
                        if (description.FromSource.ToUpperInvariant().Contains("DOWNLOADED"))
                            iFromDownloaded++;
                    }
                }

                // The description is fetched before removal because it can no longer be found
                // afterwards.
                AfamAssayDescription desc=FindAssayDescription(name);

                if (_assayTable.RemoveAssay(name))
                {
                    if (_assaySummaryTable != null)
                        _assaySummaryTable.RemoveAssay(name);
                    if ((desc != null) && (desc.FromSource != null) && (_manager != null) && (_manager.RunMode == RunMode.AdvOPT))
                    {
                        string fromSource = desc.FromSource;

                        if (desc.SourceReference != null)
                        {
                            if (desc.SourceReference.ToUpperInvariant().Contains("PENN") && iFromPen==1)
                                _manager.CheckInTrackingLicense((int)CAP.SpceWithPenn);
                            else if (desc.SourceReference.ToUpperInvariant().Contains("SYSTEM") && iFromSystem == 1)
                                _manager.CheckInTrackingLicense((int)CAP.SpceWithSpgrav);
                        }
                        else if (desc.FromSource.ToUpperInvariant().Contains("DOWNLOADED") && iFromDownloaded == 1)
                            _manager.CheckInTrackingLicense((int)CAP.SpceWithDHC);

                        if ((iFromSystem + iFromPen + iFromDownloaded) == 1)
                            _manager.CheckInTrackingLicense((int)CAP.SpceApp);
                    }

                    _dirtyFlag = true;
                    return true;
                }
            }//if(name != null)
            return false;
        }

        /// <summary>
        ///  Rename an assay
        /// </summary>
        /// <param name="assay">assay that needs to be renamed</param>
        /// <param name="newName">New Assay Name</param>
        /// <returns></returns>
        public bool RenameAssay(IAfamAssay assay, string newName)
        {
            string oldname = assay.Name;
            if (_assayTable.RenameAssay(assay, newName) == true)
            {
                if (_assaySummaryTable != null)
                    _assaySummaryTable.RenameAssay(oldname, newName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Create a new blend with its own description
        /// </summary>
        /// <returns></returns>
        public IAfamBlend CreateBlend()
        {
            AfamAssayDescription desc = new AfamAssayDescription(this);
            return new AfamBlend(this,desc);
        }

        /// <summary>
        /// Blend As Assay - directly move blend to an assay
        /// </summary>
        /// <param name="name">name for new assay</param>
        /// <returns>true if successful, false if failure (name exists)</returns>
        public bool BlendAsAssay(IAfamBlend blend, string name)
        {
            // The blend object itself becomes the stored assay, not a copy; a taken name returns
            // false and leaves it unchanged.
            if (_assayTable.HasAssay(name))
                return false;
            AfamAssay assay = (AfamAssay)blend;
            // SetDirty has no effect while restoring, unlike the direct flag sets elsewhere.
            assay.Description.Name =  name;
            //serialize and merge
            AfamAssayWrapper wrapper = new AfamAssayWrapper(_rfile, this, assay, (AfamAssayDescription)assay.Description);
            _assayTable.AddWrapper(wrapper);
            if (_assaySummaryTable != null)
                _assaySummaryTable.AddAssay(assay, -1);
            SetDirty();
            return true;
        }
        #endregion

        #region Magic Method World

        /// <summary>
        /// UpdatePropertyInAssays - after a property name or units have been changed for a given
        /// property this method should be called to ensure that existing assays are updated
        /// with the correct unit values corresponding to the altered property
        /// </summary>
        /// <param name="propertyName">string : name of property that has been changed - either
        /// the units or the name</param>
        /// <param name="overwriteUnits">flag to indicate that the current units should be used to
        /// overwrite the assays, by default false, only set when altering units</param>
        public void UpdatePropertyInAssays(string propertyName, bool overwriteUnits)
        {
            if (propertyName != null)
                foreach (IAfamAssay assay in _assayTable.Assays)
                    ((assay as AfamAssay)).UpdateProperty(propertyName, overwriteUnits);
        }

        /// <summary>
        /// UpdateAssayProperties - updates the assay property sets according to
        /// a given property ordering
        /// </summary>
        /// <param name="overwriteUnits">flag to indicate that the current units should be used to
        /// overwrite the assays, by default false, only set when altering units</param>
        public void UpdateAssayProperties( bool overwriteUnits )
        {
            foreach (IAfamAssay assay in _assayTable.Assays)
                ((assay as AfamAssay)).UpdateReferencedProperties(overwriteUnits);
        }

        public IAfamUnitSet CurrentUnits
        {
            get
            {
                if (_currentUnits == null)
                    _currentUnits = AfamUnitTable.GetTable().SISet;
                return _currentUnits;
            }
            set
            {
                if (_currentUnits == null
                    || value == null
                    || (value.Name.CompareTo(_currentUnits.Name) != 0))
                {
                    _dirtyFlag = true;
                    _currentUnits = value;
                }//new value
            }//CurrentUnits
        }

        public IAfamPropertySort PropertySorter
        {
            get
            {
                return _sorter;
            }
            set
            {
                _sorter = value;
            }
        }

        public IAfamPropertyInstance CreatePropertyInstance(string propertyName)
        {
            return new AfamPropertyInstance(this, propertyName);
        }

        public IAfamCutDescription CreateCut()
        {
            return new AfamCutDescription(this, (AfamCutSet)null);
        }
        #endregion

        #region AssaySummaryTable
        public IAfamSummaryTable AssaySummaryTable
        {
            get
            {
                if (_assaySummaryTable == null)
                    _assaySummaryTable = new AfamSummaryTable(this);
                return _assaySummaryTable;
            }
        }
        #endregion

        #region PIMS Tables
        public IAfamPIMSTables PIMSTables
        {
            get
            {
                if (_pIMSTables == null)
                    _pIMSTables = new AfamPIMSTables(this);
                return _pIMSTables;
            }
        }

        public bool hasPIMSTables
        {
            get
            {
                if (_pIMSTables == null)
                    return false;
                return true;

            }
        }
        #endregion

        #region Fluid Packages

        public List<IAfamAssayRefsys> FluidPackages
        {
            get
            {
                if (_fluidPackages == null)
                    _fluidPackages = new List<IAfamAssayRefsys>();
                return _fluidPackages;
            }
        }

        #endregion

        #region IAfamObject Members

        public Guid uuid
        {
            get { return _ident; }
        }

        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            throw new NotSupportedException();
        }

        public Guid ObjectType
        {
            get { throw new NotSupportedException(); }
        }

        #endregion

        #region Fluid Packages

        public void AddFluidPackage(IAfamAssayRefsys fluid)
        {
            this.FluidPackages.Add(fluid);
        }

        public IAfamAssayRefsys CreateFluidPackage(string name)
        {
            IAfamAssayRefsys refsys = new AfamAssayRefsys();
            refsys.FluidPackageName = name;
            this.FluidPackages.Add(refsys);
            return refsys;
        }

        public IAfamAssayRefsys FindFluidPackage(string name)
        {
            List<IAfamAssayRefsys> fluids = _fluidPackages;
            if (string.IsNullOrEmpty(name) || fluids == null)
                return null;

            IAfamAssayRefsys fluid = null;
            // The last package with a matching name wins, since the loop does not stop at the
            // first hit.
            for (int i = 0; i < fluids.Count(); i++)
            {
                IAfamAssayRefsys fp = fluids.ElementAt(i);
                if (fp.FluidPackageName == name)
                    fluid = fp;
            }
            return fluid;
        }

        public IAfamAssayRefsys FindFluidPackage(Guid uuid)
        {
            List<IAfamAssayRefsys> fluids = _fluidPackages;
            if (uuid == Guid.Empty || fluids == null)
                return null;

            IAfamAssayRefsys fluid = null;
            for(int i =0; i< fluids.Count(); i++)
            {
               IAfamAssayRefsys fp = fluids.ElementAt(i);
                if (fp.uuid == uuid)
                    fluid = fp;
            }
            return fluid;
        }
  
        public bool RemoveFluidPackage(IAfamAssayRefsys fluid)
        {
            List<IAfamAssayRefsys> fluids = FluidPackages;
            if (fluids.Contains(fluid) == true)
            {
                fluids.Remove(fluid);
                return true;
            }
            return false;
        }

        public bool RemoveFluidPackage(string name)
        {
            List<IAfamAssayRefsys> fluids = FluidPackages;
            // Removing then returning at once avoids going on through a list that was just
            // changed.
            foreach (IAfamAssayRefsys fluid in fluids)
            {
                if (fluid.FluidPackageName == name)
                {
                    fluids.Remove(fluid);
                    return true;
                }
            }
            return false;
        }

        public bool RemoveFluidPackage(Guid guid)
        {
            List<IAfamAssayRefsys> fluids = FluidPackages;
            foreach (IAfamAssayRefsys fluid in fluids)
            {
                if (fluid.uuid == guid)
                {
                    fluids.Remove(fluid);
                    return true;
                }
            }
            return false;
        }

        public bool AddRefsysComponentAt(string fluidName, int index, string CompName, double IBP, double FBP, string RefName, bool IsHypo)
        {
            IAfamAssayRefsys fluid = FindFluidPackage(fluidName);
            if (fluid != null)
            {
                foreach (IRefsysComponent component in fluid.Complist)
                {
                    // A component is refused when either its name or its RefSYS name is already in
                    // the package.
                    if (CompName == component.AfamName || RefName == component.RefsysName)
                        return false;
                }
                fluid.AddComponentAt(index, CompName, IBP, FBP, RefName, IsHypo);
                return true;
            }
            return false;
        }

        public bool AddRefsysComponentAt(string fluidName, IRefsysComponent comp, int index)
        {
            IAfamAssayRefsys fluid = FindFluidPackage(fluidName);
            if (fluid != null)
            {
                foreach (IRefsysComponent component in fluid.Complist)
                {
                    if (component.AfamName == comp.AfamName || component.RefsysName == comp.RefsysName)
                        return false;
                }
                fluid.AddComponentAt(comp, index);
                return true;
            }
            return false;
        }

        public bool RemoveRefsysComponent(string fluidName, IRefsysComponent comp)
        {
            IAfamAssayRefsys fluid = FindFluidPackage(fluidName);
            if (fluid != null)
            {
                if (fluid.Complist.Contains(comp) == true)
                {
                    fluid.Complist.Remove(comp);
                    return true;
                }
            }
            return false;
        }

        public bool RemoveRefsysComponent(string fluidName, string RefsysName)
        {
            IAfamAssayRefsys fluid = FindFluidPackage(fluidName);
            if (fluid != null)
            {
                IRefsysComponent refsysComponent = null;
                foreach (IRefsysComponent component in fluid.Complist)
                {
                    if (component.RefsysName == RefsysName)
                    {
                        refsysComponent = component;
                        break;
                    }
                }

                if (refsysComponent != null)
                {
                    fluid.Complist.Remove(refsysComponent);
                    return true;
                }
                
            }
            return false;
        }

        public bool RemoveRefsysComponentAt(string fluidName, int index)
        {
            IAfamAssayRefsys fluid = FindFluidPackage(fluidName);
            if (fluid != null)
            {
                // Only the upper bound is checked; a negative index is passed through to RemoveAt.
                if (index < fluid.Complist.Count())
                {
                    fluid.Complist.RemoveAt(index);
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region PIMS Tables and Distillation
        public void CopyPIMSTables(IAfamPIMSTables copy)
        {
            _pIMSTables = new AfamPIMSTables(this, copy as AfamPIMSTables);
        }

        public IAfamDistOptions DistOptions
        {
            get
            {
                return _distOptions;
            }
        }
        #endregion

        #region serialization

        /// <summary>
        /// Dictionary of Version history with variety of file version numbers 
        /// </summary>
        static Dictionary<double, int> _versionMap = new Dictionary<double, int>()
        {
            {33, 11},
        };
        /// <summary>
        /// Dictionary of Version history with versions in string
        /// </summary>
        static Dictionary<double, string> _fileVersionMap = new Dictionary<double, string>()
        {
            {33, "AFAM2.7.0.8"},
        };
        /// <summary>
        /// Serialize - convert all data in an assay into a byte stream (output)
        /// </summary>
        /// <param name="saveStream">stream (rfile) containing complete assay description</param>
        public void Save(System.IO.Stream saveStream, double dver = -1.0)
        {
            System.IO.BinaryWriter writer = new BinaryWriter(saveStream);
            if (dver > -1.0)
            {
                if (_versionMap.ContainsKey(dver) && _fileVersionMap.ContainsKey(dver))
                {
                    writer.Write(_versionMap[dver]);
                    writer.Write(_fileVersionMap[dver]);
                }
                else
                {
                    // An unknown dver falls back to the current layout header, but later sections
                    // are still gated on dver, so the header can claim the current version while
                    // sections are omitted.
                    writer.Write(_internalVersion);
                    writer.Write("AFAM7.0.0.389");
                }
            }
            else
            {
                writer.Write(_internalVersion);
                writer.Write("AFAM7.0.0.389");
            }
            writer.Flush();

            // All the property groups
            if ((dver > 34.0) || (dver < 0.0))
                _caseProps.Save(saveStream, -1.0);
            writer.Flush();

            _assayTable.Save(saveStream, dver);

            //current units
            if (_currentUnits != null)
            {
                string currentUnitNames = _currentUnits.Name;
                writer.Write(currentUnitNames);
                // Only a custom unit set writes its full definition after the name.
                if ((currentUnitNames != "SI") && (currentUnitNames != "MET") && (currentUnitNames != "ENG"))
                {
                    writer.Flush();
                    ((IAfamObject)_currentUnits).Save(saveStream, dver);
                }
            }
            else
            {
                writer.Write("");
                writer.Flush();
            }

            //summary table if it exists
            if (_assaySummaryTable != null)
            {
                writer.Write(true);
                writer.Flush();
                // The summary table is written only if it was ever created, and a leading flag
                // tells Restore whether to read it.
                _assaySummaryTable.Save(saveStream, dver);//may not be initialized, save index instead - fixup later
            }
            else
            {
                writer.Write(false);
                writer.Flush();
            }

            //write and read any comment
            if (_description == null)
                writer.Write("");
            else
                writer.Write(_description);
            if (_modifiedBy == null)
                writer.Write("");
            else
                writer.Write(_modifiedBy);
            writer.Write(_bMolecularCharacterization);
            // The flag is cleared before the remaining sections are written, so a failure later in
            // Save still leaves the case marked clean.
            _dirtyFlag = false;
            string VersionInfo = "AFAM7.0.0.389";
            writer.Write(VersionInfo);
            writer.Flush();

            //PIMS Tables 
            if (_pIMSTables != null)
            {
                writer.Write(true);
                writer.Flush();
                _pIMSTables.Save(saveStream, dver);
            }
            else
            {
                writer.Write(false);
                writer.Flush();
            }

            //Fluid Packages
            if (_fluidPackages != null)
            {
                writer.Write(true);
                writer.Flush();
                // The count must come before the packages, as Restore reads it to know how many
                // blocks follow.
                writer.Write(_fluidPackages.Count());
                writer.Flush();
                for (int u = 0; u < _fluidPackages.Count(); u++)
                    _fluidPackages[u].Save(saveStream, dver);
            }
            else
            {
                writer.Write(false);
                writer.Flush();
            }

            //Default Refsys Fluid Package
            if (_defaultRefsysFP == null)
            {
                writer.Write("");
            }
            else
            {
                writer.Write(_defaultRefsysFP);
            }
            writer.Write(_ident.ToString());
            writer.Flush();
            if (_manager == null)
                writer.Write((int)_runMode);
            else
                writer.Write((int)_manager.RunMode);

            writer.Flush();
            // For a dver between -1 and 34 the stream stops here, so distillation options,
            // privilege data, pure properties, components and the kill date are never written for
            // those versions.
            if ((dver > -1) && (dver < 34))
                return;
            //Distillation Options
            if ((dver > 33.0) || (dver < 0.0))
                _distOptions.Save(saveStream, dver);

            //Save Privilege Data
            if ((dver >= 34.0) || (dver < 0.0))
                writer.Write(_xmlPrivilege);

            writer.Flush();

            // Each property is written as its key, a count, then component and value pairs, the
            // layout Restore reads when the version is above 14.
            writer.Write(_pureCaseProps.Count());
            foreach (KeyValuePair<string, Dictionary<string, double>> property in _pureCaseProps)
            {
                writer.Write(property.Key);
                writer.Write(property.Value.Count());
                foreach (KeyValuePair<string, double> value in property.Value)
                {
                    writer.Write(value.Key);
                    writer.Write(value.Value);
                }
            }

            _caseComps.Save(saveStream, dver);

            writer.Flush();

            writer.Write(_hasKillDate);
            // An unset kill date is still written as DateTime's default value so the field is
            // always present for Restore.
            writer.Write(_killDate.ToString(CultureInfo.InvariantCulture));

            writer.Flush();
        }

        /// <summary>
        /// IsFromOlderVersion
        /// to test if opened file is from older version
        /// </summary>
        /// <param name="ver"></param>
        /// <returns></returns>
        private bool IsFromOlderVersion(int ver)
        {
            return ver < _internalVersion;
        }

        /// <summary>
        /// Restore - pull serialized data into this object
        /// </summary>
        /// <param name="saveStream">stream to restore from</param>
        public void Restore(System.IO.Stream saveStream)
        {
            System.IO.BinaryReader reader = new BinaryReader(saveStream);
            // The leading int selects which sections follow; each later block is read only when
            // ver exceeds the threshold at which that block was added, so a new section needs a
            // new threshold and the matching Save write in the same position.
            int ver = reader.ReadInt32();

            if (ver > 10)
            {
                _caseversion = reader.ReadString();
                // The string compared here is the first version string, written right after the
                // int; Restore reads a second version string later when ver is above 4.
                if (isHigherVersion(_caseversion))
                {
                    // The newer-file prompt is shown in every run mode except ControlPanel, where
                    // loading goes ahead without asking.
                    if(AAMRunMode != RunMode.ControlPanel)
                    {
                        DialogResult dgresult = System.Windows.Forms.MessageBox.Show(
   "The Assay Management file you are opening (or importing) was created in a newer version of Assay Management."
   + " New information introduced in the new version will not restore properly and can cause crash or incorrect results."
   + "  Do you want to proceed anyway?", "Assay Management", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation);
                         // Answering No leaves the case partly restored: only the version fields
                         // have been read and the assay table from the constructor is kept.
                         if (dgresult == DialogResult.No)
                         {
                            _restoreDeclined = true;
                            return;
                         }
                    }
                }
            }

            // Case properties sit directly after the header, ahead of the assay table, matching
            // the order Save writes them.
            if (ver > 13)
                _caseProps.Restore(saveStream);

            //assay table, list of assays
            _assayTable = new AfamAssaysInCase(_rfile, this);
            _assayTable.Restore(saveStream);

            //current units
            string currentUnitName = reader.ReadString();
            AfamUnitTable ut = AfamUnitTable.GetTable();
            // An empty name maps to null, so the CurrentUnits getter falls back to the SI set on
            // first read.
            if (currentUnitName == "")
                _currentUnits = null;
            else if ((currentUnitName != "SI") && (currentUnitName != "MET") && (currentUnitName != "ENG"))
            {
                _currentUnits = new AfamUnitSet(currentUnitName, ut, null);
                ((AfamUnitSet)_currentUnits).Restore(saveStream);
            }
            else
                _currentUnits = ut.FindUnitSet(currentUnitName);

            //summary table if it exists
            if (ver > 1)
            {
                if (reader.ReadBoolean())
                {
                    _assaySummaryTable = new AfamSummaryTable(this);
                    //may not be initialized, restore index instead - fixup later
                    _assaySummaryTable.Restore(saveStream);

                    // A summary table from a file older than version 17 holds indexes that are
                    // rebuilt here against the assays just restored.
                    if (IsFromOlderVersion(ver))
                        _assaySummaryTable.Refresh();
                }
                else
                    _assaySummaryTable = null;//constructor initialized as empty
            }

            //possible comment and last editor was added to file formats
            if (ver > 2)
            {
                //string empty
                string nextText = reader.ReadString();
                // An empty string on disk stands for null, since Save writes "" for a null
                // description or editor.
                if (nextText.Length > 0)
                    _description = nextText;
                else
                    _description = null;
                nextText = reader.ReadString();
                if (nextText.Length > 0)
                    _modifiedBy = nextText;
                else
                    _modifiedBy = null;
            }
            if (ver > 3)
            {
                _bMolecularCharacterization = reader.ReadBoolean();
            }

            // Clearing the flag here, partway through the restore, keeps a freshly loaded case
            // from counting as changed.
            _dirtyFlag = false;

            if (ver > 4)
            {
                // This second version string overwrites the one read from the header and becomes
                // CaseVersion.
                _caseversion = reader.ReadString();
            }

            // PIMS Tables
            if (ver > 5)
            {
                //read a boolean to determine whether the _pIMSTables is present or not
                if (reader.ReadBoolean())
                {
                    _pIMSTables = new AfamPIMSTables(this);
                    _pIMSTables.Restore(saveStream);
                }
                else
                {
                    _pIMSTables = null;
                }
            }

            // Fluid Packages
            if (ver > 6)
            {
                if (reader.ReadBoolean())
                {
                    _fluidPackages = new List<IAfamAssayRefsys>();
                    // The count is followed by exactly that many fluid package blocks; a count of
                    // zero gives an empty list, while a false flag leaves the list null.
                    int amount = reader.ReadInt32();
                    for (int i = 0; i < amount; i++)
                    {
                        AfamAssayRefsys fp = new AfamAssayRefsys();
                        fp.Restore(saveStream);
                        _fluidPackages.Add(fp);
                    }
                }
                else
                {
                    _fluidPackages = null;
                }
            }

            // Default Refsys Fluid Package
            if (ver > 7)
            {
                _defaultRefsysFP = reader.ReadString();
            }

            if (ver > 8)
            {
                string guidStr = reader.ReadString();

                Guid result = Guid.Empty;
                // An unparsable stored identity gets a new Guid, so that case loses its identity
                // across saves.
                if (Guid.TryParse(guidStr, out result))
                    _ident = result;
                else
                    _ident = Guid.NewGuid();
            }

            // The stored run mode is used only when the manager reports Unknown, as in
            // GetAFAMRunMode.
            if (ver > 9)
                _runMode = (RunMode)(reader.ReadInt32());

            //Distilation Options
            if (ver > 11)
                _distOptions.Restore(saveStream);

            if (ver > 12)
                _xmlPrivilege = reader.ReadString();

            if (ver > 14)
            {
                int proplength = reader.ReadInt32();

                // With a count of zero the dictionary from the constructor stays in place; any
                // existing entries are kept, and a repeated key in the file would make Add throw.
                if (proplength > 0)
                {
                    _pureCaseProps = new Dictionary<string, Dictionary<string,double>>();
                }

                for (int i = 0; i < proplength; i++)
                {
                    string property = reader.ReadString();
                    Dictionary<string, double> compProps = new Dictionary<string, double>();
                    int complength = reader.ReadInt32();
                    for (int j = 0; j < complength; j++)
                    {
                        string component = reader.ReadString();
                        double val = reader.ReadDouble();

                        compProps.Add(component, val);
                    }
                    _pureCaseProps.Add(property, compProps);
                }
            }

            if (ver > 15)
                _caseComps.Restore(saveStream);

            if (ver > 16)
            {
                _hasKillDate = reader.ReadBoolean();
                // The kill date is written with the invariant culture in Save and read back the
                // same way, so files are independent of the machine locale.
                _killDate = DateTime.Parse(reader.ReadString(), CultureInfo.InvariantCulture);
            }
        }

        public bool isHigherVersion(string CaseVersion)
        {
            // we only compare 3 pots of version
            //For V7.1.0, CaseVersion will be "AFAM7.1.0"
            string caseVersion = CaseVersion.Substring(4);
            // A string matching this build exactly is never newer; the fourth dotted part is
            // ignored by the comparison.
            if (caseVersion != "7.0.0.389")
            {
                string[] strArray0 = caseVersion.Split('.');
                double iMajorVersion = -1;
                double iMinorVersion = -1;
                double iPatchVersion = -1;
                if (double.TryParse(strArray0[0], out iMajorVersion) && double.TryParse(strArray0[1], out iMinorVersion)
                     && double.TryParse(strArray0[2], out iPatchVersion))
                {
                    // Weights 1000/100/10 rank major over minor over patch only while minor and
                    // patch stay below 10; 7.1.0 gives 7100 against 7000 for this build and counts
                    // as newer, while 7.0.12 (7120) would outrank 7.1.0.
                    double compareVersion = iMajorVersion * 1000 + iMinorVersion * 100 + iPatchVersion * 10;
                    if (compareVersion > 0)
                    {
                        string[] strArray1 = "7.0.0.389".Split('.');
                        double aamMajorVersion = -1;
                        double aamMinorVersion = -1;
                        double aamPatchVersion = -1;
                        if (double.TryParse(strArray1[0], out aamMajorVersion) && double.TryParse(strArray1[1], out aamMinorVersion)
                            && double.TryParse(strArray1[2], out aamPatchVersion))
                        {
                            double aamCompareVersion = aamMajorVersion * 1000 + aamMinorVersion * 100 + aamPatchVersion * 10;
                            if (compareVersion > aamCompareVersion)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        public void CheckAssayFPs()
        {
            foreach (IAfamAssay assay in _assayTable.Assays)
            {
                if (assay.RefsysFluidPkg != null)
                {
                    string tempName = assay.RefsysFluidPkg.FluidPackageName;
                    bool already = false;
                    // The property creates the fluid package list if a case restored with a
                    // false fluid-package flag has it null.
                    foreach (IAfamAssayRefsys fp in FluidPackages)
                    {
                        if (fp.FluidPackageName == tempName)
                        {
                            already = true;
                            break;
                        }
                    }
                    if (!already)
                        FluidPackages.Add(assay.RefsysFluidPkg);
                }
            }
            // Do not need set dirty in the restoring process.
            // This dirty control is the same as FluidPackage list restoring in the restoring function a few lines above.
            // By setting dirty flag, if the user adds more number of rows than the original file had, a prompt pops up saying
            // "Save changes to new unsaved file?" which confuses the users because the number of users has not changed at all
            //    from their perspective.
            // If there's no change in the file, there will be no prompt, even though application claims that the file should be
            // saved again because it changed the file (when it is not actually a change).
            // If there IS a change in the file, it is a logic error to use new blank file name and it does not save changes to the
            // existing file.
            //    This is already handled by -if an actual change is made, dirty flag is again set to true.
        }
        #endregion

        #region Version
        /// <summary>
        /// Get Case File Version Number
        /// </summary>
        /// <returns></returns>
        public int GetCaseVersion()
        {
            int iVersion = -1;
            if (string.IsNullOrEmpty(this.CaseVersion))
            {
                return iVersion;
            }

            // Only the major number is used, because minor parts may not be numeric; a CaseVersion
            // shorter than four characters would throw here.
            string caseVersion = this.CaseVersion.Substring(4);
            string[] strArray0 = caseVersion.Split('.');
            int iMajorVersion = -1;
            if (int.TryParse(strArray0[0], out iMajorVersion))
            {//only use the MajorVersion, as minor version might be not number in cartridge, re-releases
                iVersion = iMajorVersion;
            }
            return iVersion;
        }

        /// <summary>
        /// Check Case File Version Number
        /// </summary>
        /// <returns></returns>
        public bool CheckCaseFileVersion()
        {
            //AAM7.0 removed the support for opening old assay case file version from v6.0 and earlier
            return true;
        }
        #endregion

        #region utilities, etc

        /// <summary>
        /// Calculator() gives access to the engine interface through the main
        /// Afam object
        /// </summary>
        /// <returns>the engine interface if available, or null</returns>
        public IAfamCalculateAssay Calculator()
        {
            if (_manager != null)
                return _manager.Calculator;
            return null;
        }

        /// <summary>
        /// SetDirty - can be used to turn on the dirty flag without checking
        /// </summary>
        public void SetDirty()
        {
            // Changes made during a restore do not mark the case dirty.
            if (!_isRestoring)
                _dirtyFlag = true;
        }

        /// <summary>
        /// SetClean - can be used to turn off the dirty flag without checking
        /// </summary>
        public void SetClean()
        {
            _dirtyFlag = false;
        }

        /// <summary>
        /// Restoring flag controlled by restore process to keep dirty flag off
        /// </summary>
        /// <param name="flag"></param>
        public void SetRestoring(bool flag)
        {
            _isRestoring = flag;
        }

        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
            }
        }

        public string ModifiedBy
        {
            get
            {
                return _modifiedBy;
            }
            set
            {
                _modifiedBy = value;
            }
        }

        public string DefaultRefsysFP
        {
            get
            {
                return _defaultRefsysFP;
            }
            set
            {
                _defaultRefsysFP = value;
            }
        }

        /// <summary>Get the AFAM run mode based upon UI or restore operation:
        /// the manager's run mode if it is valid, else the stored value</summary>
        /// <returns></returns>
        public int GetAFAMRunMode()
        {
            int runmode = -1;
            if (_manager != null)
                runmode = (int)(_manager.RunMode);
            // The manager's mode wins unless it is Unknown or there is no manager, in which case
            // -1 or the stored mode applies.
            if (runmode == (int)(RunMode.Unknown))
                return (int)_runMode;
            return runmode;
        }

        internal RunMode AAMRunMode
        {
            get
            {
                return (RunMode)GetAFAMRunMode();
            }
        }

        public Dictionary<string, List<double>> RefCompMap
        {
            get
            {
                if (_refsysCompMap == null)
                    _refsysCompMap = new Dictionary<string, List<double>>();
                return _refsysCompMap;
            }
        }

        public string XmlPrivilege
        {
            get
            {
                return _xmlPrivilege;
            }
            set
            {
                _xmlPrivilege = value;
            }
        }

        #endregion

        #region Case Properties
        public IAfamPropertyList CaseProps
        {
            get
            {
                return _caseProps;
            }
        }
        #endregion

        #region Pure Component Properties
        public IAfamComponentList CaseComps
        {
            get
            {
                return _caseComps;
            }
        }

        public Dictionary<string, Dictionary<string, double>> PureCaseProps
        {
            get
            {
                return _pureCaseProps;
            }
        }

        public void SetPureProp(string property, string component, double val)
        {
            if (!_pureCaseProps.ContainsKey(property))
            {
                _pureCaseProps.Add(property, new Dictionary<string, double>());
            }

            if (_pureCaseProps[property].ContainsKey(component))
            {
                _pureCaseProps[property][component] = val;
            }
            else
            {
                _pureCaseProps[property].Add(component, val);
            }
        }
        #endregion

        #region Usage Tracking
        public bool CheckOutTrackingKey(string source)
        {
            if (_manager == null)
            {
                return false;
            }
            if (source == null)
                return false;
            if (_manager.RunMode == RunMode.AdvOPT)
            {
                
                int iFromDownloaded = 0;
                int iFromPen = 0;
                int iFromSystem = 0;

                foreach (AfamAssayDescription description in this.AssayDescriptions)
                {
                    if ((description != null) && description.FromSource != null)
                    { 
                        if (description.SourceReference != null)
                        {
                            if (description.SourceReference.ToUpperInvariant().Contains("PENN"))
                                iFromPen++;
                            else if (description.SourceReference.ToUpperInvariant().Contains("SYSTEM"))
                                iFromSystem++;
                        }
                        if (description.FromSource.ToUpperInvariant().Contains("DOWNLOADED"))
                            iFromDownloaded++;
                    }
                }

                // Checkout comes after the new assay is already in the case, so a count of 1 means
                // it is the first from its source.
                if (source.ToUpperInvariant().Contains("DOWNLOADED") && iFromDownloaded == 1)
                {
                    _manager.CheckoutTrackingLicense((int)CAP.SpceWithDHC);
                }
                else if (source.ToUpperInvariant().Contains("PENN") && iFromPen == 1)
                {
                    _manager.CheckoutTrackingLicense((int)CAP.SpceWithPenn);
                }
                else if (source.ToUpperInvariant().Contains("SYSTEM") && iFromSystem == 1)
                {
                    _manager.CheckoutTrackingLicense((int)CAP.SpceWithSpgrav);
                }

                // A combined total of 1 means this is the first tracked assay in the case, which
                // also takes the application licence.
                if ((iFromSystem + iFromPen + iFromDownloaded) == 1)
                    _manager.CheckoutTrackingLicense((int)CAP.SpceApp);
            }
            return true;
        }

        public bool CheckOutTrackingKeyInCase()
        {
            if (_manager == null)
            {
                return false;
            }
            // An empty case checks out nothing and reports false.
            if (this.AssayDescriptions.Count() == 0)
            {
                return false;
            }
            
            int iFromDownloaded = 0;
            int iFromPen = 0;
            int iFromSystem = 0;

            foreach (AfamAssayDescription description in this.AssayDescriptions)
            {
                if ((description != null) && description.FromSource != null)
                {
                    if (description.SourceReference != null)
                    {
                        if (description.SourceReference.ToUpperInvariant().Contains("PENN"))
                            iFromPen++;
                        else if (description.SourceReference.ToUpperInvariant().Contains("SYSTEM"))
                            iFromSystem++;
                    }
                    if (description.FromSource.ToUpperInvariant().Contains("DOWNLOADED"))
                        iFromDownloaded++;
                }
            }

            // Unlike the per-assay checkout, this takes one licence for each source that has any
            // assay, for example after loading a whole case.
            if (iFromPen > 0)
            {
                _manager.CheckoutTrackingLicense((int)CAP.SpceWithPenn);
            }
            if (iFromSystem > 0)
            {
                _manager.CheckoutTrackingLicense((int)CAP.SpceWithSpgrav);
            }
            if (iFromDownloaded > 0)
            {
                _manager.CheckoutTrackingLicense((int)CAP.SpceWithDHC);
            }

            if ((iFromSystem + iFromPen + iFromDownloaded) > 0)
                _manager.CheckoutTrackingLicense((int)CAP.SpceApp);
            return true;
        }
        #endregion

        #region Remove Property

        /// <summary>
        /// Delete the Property instance from the assays
        /// </summary>
        /// <param name="PropName"></param>
        /// <returns></returns>
        public bool RemoveUserProperty(string PropName)
        {
            if (_caseProps == null)
                return false;

            this._caseProps.RemoveProperty(PropName);
            this.SetDirty();
            return true;
        }

        /// <summary>
        /// Remove Property from Assay
        /// </summary>
        /// <param name="property"></param>
        /// <returns></returns>
        public bool RemoveUserProperty(IAfamProperty property)
        {
            if (property == null)
                return false;

            string PropName = property.Name;
            if (string.IsNullOrEmpty(PropName))
                return false;
            this.RemoveUserProperty(PropName);

            if (this.Assays != null)
            {
                // Always true; an empty case simply removes nothing.
                if (this.Assays.Count() >= 0)
                {
                    foreach (IAfamAssay assay in this.Assays)
                    {
                        assay.RemoveUserProperty(PropName);
                    }
                }
            }

            return true;
        }



        /// <summary>
        /// Populate CaseProps with query across assays and cuts.
        /// For converted AAMX files, we have to walk the data in order to determine which Case Properties are used within assays.
        /// </summary>
        public void RebuildCaseProperties()
        {
            foreach (IAfamAssay assay in this.Assays)
            {
                // Raw data exists only on plain assays; blends contribute only their
                // characterization.
                if (assay.AssayType == AfamAssayType.Assay)
                    this.CheckTableForUserProp(assay.MergedRawData);
                this.CheckTableForUserProp(assay.Characterization);
            }
        }

        /// <summary>
        /// Used by Restore(). 
        /// Recursively walks a table and then ensures that each user-defined property instance exists in the 
        /// Case properties -- if not, it adds it. This allows us to utilize all class members for restoration and then
        /// rebuild the data that they reference (since CaseProps is not saved/serialized out in old-style AAMX's).
        /// </summary>
        /// <param name="table">Table can be any type that contains a property list (AfamAssayTable or a cut of a table that inherits from that class)</param>
        public void CheckTableForUserProp(IAfamPropertiesForCutsTable table)
        {
            if(table == null || table.Properties == null || table.Properties.PropertyInstances == null)
                return;

            foreach (IAfamPropertyInstance pi in table.Properties.PropertyInstances)
            {
                // Only "User Defined" properties missing from the case list are added, so repeat
                // calls add nothing twice.
                if((pi.Property.GroupName == "User Defined") && (this._caseProps.Find(pi.Property.Name) == null))
                    this._caseProps.AddPropertyRef(pi.Property.Name, pi.Property);
            }
        }


        #endregion
    }
}
