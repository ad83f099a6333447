/*
 * Keeps track of the assay case files open in the process through one shared instance, and makes
 * case creation and opening depend on a license checkout. Read-write opens and read-only peeks are
 * kept in two dictionaries keyed by full path. The open, peek, save-as, import and close methods
 * keep those maps in step, while the CurrentCase setter swaps a case's properties and components
 * into and out of the shared global tables. Import and export helpers open a second case for a
 * short time and close it afterwards only if it was not already open. The license members ask COM
 * security objects for tracking licenses, remember one cookie per license name, and hand them back
 * in LicenseRelease or the finalizer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BelneLia.TorroRex.Infrastructure;
using BelneLia.TorroRex.PropCalculatorWrapper;
using Microsoft.Win32;
using Interop.SECSERVEROBJECTLib;
namespace BelneLia.TorroRex.AfamData
{
    using IAppDataInitObject = Interop.AppInitLib.IAppDataInitObject;
    using AppDataInitObject = Interop.AppInitLib.AppDataInitObject;
    // AppInitLib
    // "{6B68DC8F-4D15-4A9C-A3B9-97B8EB54D1BA}"

    public class AfamCaseManager : IAfamCaseManager
    {
        /// <summary>
        /// Builds the folder path by plain string concatenation under the per-user local
        /// application data folder. There is no trailing separator, so callers must add their own
        /// before a file name.
        /// </summary>
        public static string LocalFileLocation {
            get {return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\BelneLia\Larchwood Assay Management\V12";}
        }

        /// <summary>
        /// Created on first read of Calculator unless a caller assigns one first.
        /// </summary>
        private IAfamCalculateAssay _calculator;
        /// <summary>
        /// The case whose properties and components are merged into the global tables. CloseCase
        /// clears it when that case is closed, and the CurrentCase setter undoes its merge before
        /// switching.
        /// </summary>
        private IAfamCase _currentCase;
        /// <summary>
        /// Read-write cases keyed by Path.GetFullPath, so a relative and an absolute name for the
        /// same file share one entry. Opening the same path again returns this instance without
        /// reloading it.
        /// </summary>
        private Dictionary<string, AfamCase> _openCases = new Dictionary<string, AfamCase>();
        /// <summary>
        /// Cases opened read-only. Only PeekInCase adds to this map; SaveCaseAs can move an entry
        /// from here into _openCases.
        /// </summary>
        private Dictionary<string, AfamCase> _readOnlyCases = new Dictionary<string, AfamCase>();
        /// <summary>
        /// Only exposed through CaseList; no method here adds to or removes from it.
        /// </summary>
        private List<IAfamCase> _caseList = new List<IAfamCase>();
        private bool _bMolecularMethod = false;
        public bool bMolecularMethod
        {
            get {return _bMolecularMethod;}
            set {_bMolecularMethod = value;}
        }

        //-----------------------------------------LICENSE_CHECK_START--------------------------------------
        private IAppDataInitObject MyAppinit;//EI tracking key
        /// <summary>
        /// Created through COM by CheckTrackingLicense and set back to null by LicenseRelease.
        /// CheckInTrackingKey does nothing while it is null.
        /// </summary>
        private SecServer mySecServer;
        private ISecCallback mySecCB;
        private LicenseImportance_enum myImportance;
        private const string myLicenseName = "SLM_TR_ALL_AFAM"; //license check out key
        private const string myProductName = "Larchwood Assay Management";
        /// <summary>
        /// Every CheckoutLicense call overwrites this, so it holds the cookie of the most recent
        /// checkout. While it is non-zero, NewCase and the open methods skip LicenseCheckOut.
        /// LicenseRelease acts only when it is non-zero and then resets it to zero.
        /// </summary>
        private int myCookie = 0;
        private int myWait = 0;
        private string PIMSUserName = "";
        private int PIMSDay = -1;
        private Int64 PIMSDateTime = -1;
        private string AFAMUserName = "";
        private int AFAMDay = -1; // Latest checkout date
        private Int64 AFAMDateTime = -1;
        private Int64 DTime = -1;
        private int DDay = -1;
        /// <summary>
        /// Stays null until the LicenseCookie setter first runs. That setter uses it as a
        /// first-time flag before capturing the culture's separators.
        /// </summary>
        private NumberFormatInfo myNumInfo;
        /// <summary>
        /// Read by GetUserNameAndTimeFromFullCookie, but assigned only in the LicenseCookie setter,
        /// so the setter has to run before any cookie string is parsed.
        /// </summary>
        private string decimalSeparator;
        private string groupSeparator;
        private string myName;
        private string myDisplayName;
        private string myEnglishName;
        /// <summary>
        /// Holds the deciphered value given to LicenseCookie. LicenseCheckOut compares it with
        /// handShake.
        /// </summary>
        private string PIMSLicenseCookie;
        private string AFAMIncryptedUserName;
        private string AFAMDecryptedUserName;
        private const string AFAM_FILE_REGKEY = @"SOFTWARE\BelneLia\AFAM\1.0";
        private const string AFAM_REGKEY = @"SOFTWARE\Wow6432Node\Belnelia\AFAM";
        /// <summary>
        /// Set to true after the first pass through the registry branch of LicenseCheckOut, so the
        /// registry value is read once and then cached in getStandaloneKeyValue.
        /// </summary>
        private bool bStandalone = false;
        /// <summary>
        /// Per-license cookies. CheckTrackingLicense fills them from myCookie, and
        /// CheckInTrackingKey releases each one and sets it back to zero.
        /// </summary>
        private int PenwellAssayLicenseKeyCookie;
        private int ENIAssyayLicenseKeyCookie;
        private int DownloadAssayLicenseKeyCookie;
        private int MolecularModelingLicenseKeyCookie;
        private int AllAFAMLicenseKeyCookie;
        //-----------------------------------------LICENSE_CHECK_END-----------------------------------------

        private RunMode _myRunMode = RunMode.Unknown;
        /// <summary>
        /// The single instance returned by GetCaseManager.
        /// </summary>
        static private AfamCaseManager _caseManager = null;
        internal RunMode RunMode { get { return _myRunMode; } }
        private int _myRefSys = -1;
        /// <summary>
        /// Passed to CheckoutLicense as the highest acceptable license version. LicenseRelease
        /// resets it to empty.
        /// </summary>
        private string myVersion = "";
        /// <summary>
        /// Maps a case version label to the numeric version handed to StoreAs and ExportAssays. A
        /// label not in the map leaves the version at -1.
        /// </summary>
        private static Dictionary<string, double> _caseVerMap = new Dictionary<string, double>() { { "V8.7", 33 } };

        /// <summary>
        /// Creates the instance on first call and returns the same one afterwards. The null check
        /// takes no lock.
        /// </summary>
        public static AfamCaseManager GetCaseManager()
        {
            if (_caseManager == null)
            {
                _caseManager = new AfamCaseManager();
            }
            return _caseManager;
        }

        /// <summary>
        /// Private so that instances can only come from GetCaseManager.
        /// </summary>
        private AfamCaseManager()
        {
        }

        /// <summary>
        /// Gives back any licenses still held when the instance is collected. LicenseRelease itself
        /// also checks that mySecServer is not null.
        /// </summary>
        ~AfamCaseManager()
        {
            if (myCookie != 0)
            {
                LicenseRelease();
            }
        }

        /// <summary>
        /// The getter creates the calculator on first use from this manager, so a value assigned
        /// beforehand replaces that default.
        /// </summary>
        public IAfamCalculateAssay Calculator
        {
            set { _calculator = value; }
            get
            {
                if (_calculator == null)
                {
                    _calculator = AfamCalculateAssay.PropWrapper(this);
                }
                return _calculator;
            }
        }

        /// <summary>
        /// The license check is skipped when a cookie is already held or the mode is RefSYS.
        /// Otherwise a failed LicenseCheckOut (which may show a message box) returns null. The new
        /// case is not added to _openCases, so SaveCase returns false for it until SaveCaseAs
        /// registers a path.
        /// </summary>
        public IAfamCase NewCase()
        {
            if (myCookie == 0 && _myRunMode != RunMode.RefSYS && !LicenseCheckOut(myProductName, externalCookie))
            {
                return null;
            }
            AfamRandomFile caseFile = new AfamRandomFile();
            // A null file name with FileMode.Create gives the new case storage that is not yet
            // tied to a named file.
            caseFile.Open(null, FileMode.Create, FileAccess.ReadWrite);
            return new AfamCase(this, caseFile);
        }

        public IAfamCase OpenCase(string filename, bool mergeAll = false)
        {
            return OpenCaseLicenseCheck(filename, mergeAll, true);
        }

        /// <summary>
        /// Steps run in order: license check (skipped when licenseCheck is false), return an
        /// existing read-write instance, refuse a path already peeked read-only, confirm the file
        /// exists, open and version-check it, then load, check out the tracking key, rebuild old
        /// files, merge into global tables and register. A failed version check returns null before
        /// the case is registered.
        /// </summary>
        public IAfamCase OpenCaseLicenseCheck(string filename, bool mergeAll = false, bool licenseCheck = true)
        {
            if (licenseCheck && myCookie == 0 && _myRunMode != RunMode.RefSYS && !LicenseCheckOut(myProductName, externalCookie))
            {
                return null;
            }
            string openCase = Path.GetFullPath(filename);
            // Returns the cached instance without loading or merging again, so mergeAll has no
            // effect on a repeat open.
            if (_openCases.ContainsKey(openCase))
            {
                return _openCases[openCase];
            }
            if (_readOnlyCases.ContainsKey(openCase))
            {
                // A path already held read-only cannot also be opened read-write; the read-only
                // case has to be closed first.
                throw new Exception("Case file" + filename + "is already open Read/Only");
            }
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException("Case file {0} does not exist", filename);
            }
            AfamRandomFile caseFile = new AfamRandomFile();
            caseFile.Open(filename, FileMode.Open, FileAccess.ReadWrite);
            AfamCase rc = new AfamCase(this, caseFile);
            if (!rc.CheckCaseFileVersion())
            {
                return null;
            }
            rc.Load();
            rc.CheckOutTrackingKeyInCase();

            // Files older than case version 3 get their properties rebuilt. For example, version 2
            // triggers RebuildCaseProperties, and version 3 does not.
            bool bRebuild = (rc.GetCaseVersion() < 3);
            if (bRebuild) { rc.RebuildCaseProperties(); }

            AfamPropertyList caseTable = (AfamPropertyList)rc.CaseProps;
            // Merges before registering, so the global tables already reflect this case by the
            // time a caller receives it.
            MergeCaseProps(rc, mergeAll);
            // Checks assay fingerprints only on a full merge in RefSYS mode.
            if (mergeAll && _myRunMode == RunMode.RefSYS)
            {
                rc.CheckAssayFPs();
            }
            _openCases[openCase] = rc;
            return rc;
        }

        /// <summary>
        /// With mergeAll, every case property is merged into the global property table and the case
        /// components into the global component table. Without it, only user properties are merged
        /// and the component table is left unchanged.
        /// </summary>
        public void MergeCaseProps(IAfamCase afamCase, bool mergeAll = true)
        {
            AfamPropertyList caseTable = (AfamPropertyList)afamCase.CaseProps;
            if (mergeAll)
            {
                caseTable.MergeInto(AfamPropertyList.GetTable());
                AfamComponentList.GetTable().MergeComponentList((AfamComponentList)afamCase.CaseComps, true);
            }
            else
            {
                caseTable.MergeUserInto(AfamPropertyList.GetTable());
            }
        }

        /// <summary>
        /// Opens a file read-only without a version check, tracking-key checkout or merge into the
        /// global tables. A path already open read-write returns that instance instead of a
        /// separate read-only one.
        /// </summary>
        public IAfamCase PeekInCase(string filename)
        {
            if (myCookie == 0 && _myRunMode != RunMode.RefSYS && !LicenseCheckOut(myProductName, externalCookie))
            {
                return null;
            }

            string openCase = Path.GetFullPath(filename);
            if (_openCases.ContainsKey(openCase))
            {
                return _openCases[openCase];
            }
            if (_readOnlyCases.ContainsKey(openCase))
            {
                return _readOnlyCases[openCase];
            }
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException("Case file {0} does not exist", filename);
            }
            AfamRandomFile caseFile = new AfamRandomFile();
            caseFile.Open(filename, FileMode.Open, FileAccess.Read);
            AfamCase rc = new AfamCase(this, caseFile);
            rc.Load();
            _readOnlyCases[openCase] = rc;
            return rc;
        }

        /// <summary>
        /// Stores only cases registered in _openCases. Read-only peeks and unregistered new cases
        /// return false without writing anything.
        /// </summary>
        public bool SaveCase(IAfamCase saveCase)
        {
            AfamCase cs = (AfamCase) saveCase;
            if (_openCases.ContainsValue(cs))
            {
                return cs.Store();
            }
            return false;
        }

        /// <summary>
        /// Linear search by reference that returns the first key holding this case, or null when
        /// the case is in neither place.
        /// </summary>
        private static string FindKeyByValue(Dictionary<string, AfamCase> dict, AfamCase cse)
        {
            foreach (var kv in dict)
            {
                if (kv.Value == cse)
                {
                    return kv.Key;
                }
            }
            return null;
        }

        /// <summary>
        /// Saving to the case's own current path is just Store. A path held by any other case
        /// throws. Otherwise the case is taken off its old keys, written with StoreAs, and on
        /// success registered read-write under the new full path, even if it had been a read-only
        /// peek. On failure, the old keys are put back.
        /// </summary>
        public bool SaveCaseAs(IAfamCase saveCase, string filename, string CaseVer = "")
        {
            AfamCase cs = (AfamCase) saveCase;
            string openCase = Path.GetFullPath(filename);
            string openKey = FindKeyByValue(_openCases, cs);
            string readOnlyKey = FindKeyByValue(_readOnlyCases, cs);
            double toVer = -1;
            // An empty or unknown label keeps toVer at -1, for example "V9" stays -1 while "V8.7"
            // becomes 33.
            if (CaseVer != "" && _caseVerMap.ContainsKey(CaseVer)) { toVer = _caseVerMap[CaseVer]; } 
            if (_openCases.ContainsKey(openCase)) 
            {
                // Compares full paths, so saving "a.cas" while the case is keyed by that file's
                // full path counts as saving in place.
                if (openKey != null && openKey.Equals(openCase))
                {
                    return cs.Store();
                }
                throw new Exception("Case file" + filename + "is already open");
            }
            if (_readOnlyCases.ContainsKey(openCase))
            {
                throw new Exception("Case file" + filename + "is already open");
            }
            // The old keys are removed before writing so that a successful save leaves the case
            // under exactly one path.
            if (openKey != null)
            {
                _openCases.Remove(openKey);
            }
            if (readOnlyKey != null)
            {
                _readOnlyCases.Remove(readOnlyKey);
            }
            bool success =  cs.StoreAs(filename, toVer);
            if (success)
            {
                _openCases[openCase] = cs;
            }
            else
            {
                // Restores each old key only if it existed, so a failed save leaves the maps as
                // they were before the call.
                if (openKey != null)
                {
                    _openCases[openKey] = cs;
                }
                if (readOnlyKey != null)
                {
                    _readOnlyCases[readOnlyKey] = cs;
                }
            }
            return success;
        }

        /// <summary>
        /// Copies the source case's properties and components into a fresh temporary case made by
        /// NewCase, lets that case write the chosen assays to filename, then closes it. The
        /// temporary case is never registered, so CloseCase only closes its file.
        /// </summary>
        public void ExportCase(IAfamCase exportCase, string filename, List<string> exportAssays, string CaseVer = "")
        {
            double toVer = -1;
            if (CaseVer != "" && _caseVerMap.ContainsKey(CaseVer)) { toVer = _caseVerMap[CaseVer]; } 
            AfamCase cs = (AfamCase) exportCase;
            AfamCase newCase = (AfamCase) NewCase();
            ((AfamPropertyList)cs.CaseProps).MergeInto((AfamPropertyList)newCase.CaseProps);
            ((AfamComponentList)newCase.CaseComps).MergeComponentList((AfamComponentList)cs.CaseComps, false);
            newCase.ExportAssays(cs, filename, exportAssays, toVer);
            CloseCase(newCase);
        }
        /// <summary>
        /// Same flow as the overload above, with exportFP also passed through to ExportAssays.
        /// </summary>
        public void ExportCase(IAfamCase exportCase, string filename, List<string> exportAssays, bool exportFP, string CaseVer = "")
        {
            double toVer = -1;
            if (CaseVer != "" && _caseVerMap.ContainsKey(CaseVer)) { toVer = _caseVerMap[CaseVer]; } 
            AfamCase cs = (AfamCase) exportCase;
            AfamCase newCase = (AfamCase) NewCase();
            ((AfamPropertyList)cs.CaseProps).MergeInto((AfamPropertyList)newCase.CaseProps);
            ((AfamComponentList)newCase.CaseComps).MergeComponentList((AfamComponentList)cs.CaseComps, false);
            newCase.ExportAssays(cs, filename, exportAssays, exportFP, toVer);
            CloseCase(newCase);
        }
        
        /// <summary>
        /// wasOpen is read before OpenCase because OpenCase registers the file, which would make it
        /// look already open. The source is closed at the end only if this call opened it. Assays
        /// are imported first, then user properties, then components into the global table and the
        /// current case.
        /// </summary>
        public bool ImportCase(IAfamCase current, string filename)
        {
            bool wasOpen = _openCases.ContainsKey(Path.GetFullPath(filename));
            IAfamCase af2 = OpenCase(filename, false);
            if (af2 == null)
            {
                return false;
            }
            ((AfamCase)current).ImportAssays(af2);
            AfamPropertyList caseProps = (AfamPropertyList) af2.CaseProps;
            AfamPropertyList currentProps = (AfamPropertyList)current.CaseProps;
            caseProps.MergeUserInto(currentProps);
            AfamComponentList.GetTable().MergeComponentList((AfamComponentList)af2.CaseComps, false);
            ((AfamComponentList)current.CaseComps).MergeComponentList((AfamComponentList)af2.CaseComps, false);
            if (!wasOpen)
            {
                CloseCase(af2);
            }
            return true;
        }
        
        /// <summary>
        /// Same steps as ImportCase, except it uses ImportAssayGUIDs for the assays.
        /// </summary>
        public bool ImportCaseWithGuids(IAfamCase current, string filename)
        {
            bool wasOpen = _openCases.ContainsKey(Path.GetFullPath(filename));
            IAfamCase af2 = OpenCase(filename, false);
            if (af2 == null)
            {
                return false;
            }
            ((AfamCase)current).ImportAssayGUIDs(af2);
            AfamPropertyList caseProps = (AfamPropertyList) af2.CaseProps;
            AfamPropertyList currentProps = (AfamPropertyList)current.CaseProps;
            caseProps.MergeUserInto(currentProps);
            AfamComponentList.GetTable().MergeComponentList((AfamComponentList)af2.CaseComps, false);
            ((AfamComponentList)current.CaseComps).MergeComponentList((AfamComponentList)af2.CaseComps, false);
            if (!wasOpen)
            {
                CloseCase(af2);
            }
            return true;
        }
        
        /// <summary>
        /// In RefSYS mode, any assay of the same name is removed first and the work goes to
        /// ImportCaseGuid. In other modes the source is opened without a license check, and
        /// ImportValues copies values from the named assay. A missing name passes a null assay to
        /// ImportValues.
        /// </summary>
        public IAfamAssay ImportAssayValues(IAfamCase currentCase, string assayname, string filename, int assayIndex = -1)
        {
            if (currentCase.GetAFAMRunMode() == (int)RunMode.RefSYS)
            {
                // if this assay exists in the current case, we need to delete it (or rename it) for importing from another case
                currentCase.RemoveAssay(assayname);
                return ImportCaseGuid(currentCase, assayname, filename, assayIndex);
            }
            bool wasOpen = _openCases.ContainsKey(Path.GetFullPath(filename));
            AfamCase af2 = (AfamCase)OpenCaseLicenseCheck(filename, false, false);
            if (af2 == null)
            {
                return null;
            }

            IAfamAssay ia = af2.FindAssay(assayname);
            IAfamAssay ra = currentCase.ImportValues(ia);

            if (!wasOpen)
            {
                CloseCase(af2);
            }
            return ra;
        }

        /// <summary>
        /// Copies only the first source assay whose name matches exactly, renaming it if the name
        /// is taken. When an index is given, RefSYS cut yields are written from RefCompMap. The
        /// source GUID is then copied unless an assay in the current case already has it.
        /// Distillation options are copied when asked, and the source is closed if this call opened
        /// it.
        /// </summary>
        public IAfamAssay ImportCaseGuid(IAfamCase currentCase, string assayname, string filename, int assayIndex = -1, bool importOptions = false)
        {
            bool wasOpen = _openCases.ContainsKey(Path.GetFullPath(filename));
            AfamCase af2 = (AfamCase)OpenCase(filename, false);
            if (af2 == null)
            {
                return null;
            }

            AfamAssay ra = null;
            foreach (IAfamAssay ia in af2.Assays)
            {
                if (ia.Name == assayname)
                {
                    // we need to save the guid of this to set the cloned assay, so that we allow importing an assay with the same name, replacing the one with the same GUID already existing.
                    if (currentCase.FindAssay(assayname) != null)
                    {
                        // A numeric " - n" suffix is removed to get the base name, then names are
                        // tried from " - 1" upwards. For example, "Crude - 2", with "Crude - 1"
                        // and "Crude - 2" already present, becomes "Crude - 3". The first
                        // occurrence of " - " is used, so "A - B - 2" keeps its full text as the
                        // base because "B - 2" is not an integer.
                        string newName = assayname;
                        int newIndex = 1;

                        // if it already contains " - 2",...
                        if (newName.Contains(" - ") == true)
                        {
                            // IndexOf finds the leading space, so the +2 starts at the space after
                            // the dash. For "Crude - 2", that gives " 2", which Trim turns into
                            // "2".
                            string tmpStr = newName.Substring(newName.IndexOf(" - ") + 2).Trim();
                            int tmpVal = 0;
                            //if the string after " - " is integer, we will remove " - 2"...and renaming later
                            if (int.TryParse(tmpStr, out tmpVal) == true)
                            {
                                newName = newName.Substring(0, newName.IndexOf(" - ")).Trim();
                            }
                        }

                        // The loop tests the current name first, so a name that is already taken
                        // always gets a suffix.
                        while (currentCase.FindAssay(assayname) != null)
                        {
                            assayname = newName + " - " + newIndex.ToString();
                            newIndex++;
                        }
                    }

                    // A negative index uses the parallel copy and skips the RefSYS yield step. Any
                    // index of zero or more copies to that position.
                    if (assayIndex < 0)
                    {
                        ra = (AfamAssay)currentCase.CopyAssayParallel(ia, assayname);
                    }
                    else
                    {
                        ra = (AfamAssay)currentCase.CopyAssay(ia, assayname, assayIndex);
                        if (ra.OverWriteType > 0)
                        {
                            if (ra.RefSYSPropertyTable != null)
                            {
                                // Cut yields are written only for tables with more than one cut
                                // and a RefCompMap entry for this assay. Each value is multiplied
                                // by 100 into the CutYieldByMol column, so 0.25 becomes 25, row by
                                // row in the order of cutVals.
                                if (ra.RefSYSPropertyTable.Cuts.Cuts.Count() > 1) // more than 1 cuts
                                {
                                    if (currentCase.RefCompMap.ContainsKey(assayname) == true) //molecular inputs with RefSYS reconciliation
                                    {
                                        List<double> cutVals = currentCase.RefCompMap[assayname];
                                        int yieldIndex = ra.RefSYSPropertyTable.Properties.IndexOf(ra.RefSYSPropertyTable.Properties.PropertyInstancesForProperty("CutYieldByMol").First());
                                        for (int i = 0; i < cutVals.Count(); i++)
                                        {
                                            // A missing cell is created before a value is set on
                                            // it.
                                            if (ra.RefSYSPropertyTable[i, yieldIndex] == null)
                                            {
                                                ra.RefSYSPropertyTable.CreateAt(i, yieldIndex);
                                            }
                                            ra.RefSYSPropertyTable[i, yieldIndex].SetValueSI(cutVals[i] * 100.0);
                                        }
                                    }
                                }
                            }
                        }
                        // The map entry is removed whenever the index path runs, whether or not
                        // its values were used.
                        currentCase.RefCompMap.Remove(assayname);
                    }
                    // If any assay in the current case already has the source GUID, the copy keeps
                    // the GUID it got from the copy call. Both breaks leave the outer loop, so a
                    // second assay with the same name is never imported.
                    bool foundDupGuid = false;
                    foreach (IAfamAssay ca in currentCase.Assays)
                    {
                        if (ca.uuid == ia.uuid)
                        {
                            foundDupGuid = true;
                            break;
                        }
                    }
                    if (foundDupGuid == true)
                    {
                        break;
                    }

                    ra.SetGuid(ia.uuid);
                    break;
                }
            }

            // Copies the five distillation options from the source case only when importOptions is
            // true.
            if (importOptions)
            {
                currentCase.DistOptions.CurveFitOption = af2.DistOptions.CurveFitOption;
                currentCase.DistOptions.D2887Option = af2.DistOptions.D2887Option;
                currentCase.DistOptions.D86Method = af2.DistOptions.D86Method;
                currentCase.DistOptions.FBP = af2.DistOptions.FBP;
                currentCase.DistOptions.IBP = af2.DistOptions.IBP; 
            }

            if (!wasOpen)
            {
                CloseCase(af2);
            }
            return ra;
        }

        /// <summary>
        /// Closes the file first, then removes the case from whichever map holds it and clears
        /// _currentCase if it was this case. The return right after Remove ends the enumeration, so
        /// the dictionary is not enumerated after it changes. The global property and component
        /// tables are not reset here; the CurrentCase setter does that.
        /// </summary>
        public void CloseCase(IAfamCase closeCase)
        {
            AfamCase cs = (AfamCase)closeCase;
            cs.Close();
            foreach (var kvp in _openCases)
            {
                if (kvp.Value == cs)
                {
                    _openCases.Remove(kvp.Key);
                    if (_currentCase == closeCase)
                    {
                        _currentCase = null;
                    }
                    return;
                }
            }
            foreach (var kvp in _readOnlyCases)
            {
                if (kvp.Value == cs)
                {
                    _readOnlyCases.Remove(kvp.Key);
                    if (_currentCase == closeCase)
                    {
                        _currentCase = null;
                    }
                    return;
                }
            }
            if (_currentCase == closeCase)
            {
                _currentCase = null;
            }
        }

        /// <summary>
        /// Hands the write to the case and leaves both path maps unchanged.
        /// </summary>
        public bool SaveAsWithoutOpen(IAfamCase afamCase, string filename)
        {
            AfamCase cs = (AfamCase)afamCase;
            return cs.StoreWithoutOpen(filename);
        }

        /// <summary>
        /// Loads a case and closes its file at once, without registering it, checking its version
        /// or merging it. The returned case therefore has no open file behind it.
        /// </summary>
        public IAfamCase OpenCaseFileClose(string filename)
        {
            if (myCookie == 0 && _myRunMode != RunMode.RefSYS && !LicenseCheckOut(myProductName, externalCookie))
            {
                return null;
            }
            string openCase = Path.GetFullPath(filename);
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException("Case file {0} does not exist", filename);
            }
            AfamRandomFile caseFile = new AfamRandomFile();
            caseFile.Open(filename, FileMode.Open, FileAccess.ReadWrite);
            AfamCase rc = new AfamCase(this, caseFile);
            rc.Load();
            caseFile.Close(false);
            return rc;
        }

        /// <summary>
        /// With restore, returns the shared unit table after rebuilding it in place. Without it,
        /// returns a new, separate table.
        /// </summary>
        public IAfamUnitTable UnitTable(bool restore)
        {
            AfamUnitTable ut;
            if (restore)
            {
                ut = AfamUnitTable.GetTable();
                ut.BuildUnitTable();
            }
            else
            {
                ut = new AfamUnitTable();
            }
            return ut;
        }

        /// <summary>
        /// With restore, returns the shared property table after restoring its list. Without it,
        /// returns a new list that is not connected to the shared table.
        /// </summary>
        public IAfamPropertyList PropertyTable(bool restore)
        {
            AfamPropertyList pt;
            if (restore)
            {
                pt = AfamPropertyList.GetTable();
                pt.RestoreList();
            }
            else
            {
                pt = new AfamPropertyList();
            }
            return pt;
        }

        /// <summary>
        /// Returns a new list built with the false flag, not the shared table.
        /// </summary>
        public IAfamPropertyList ContPropTable()
        {
            return new AfamPropertyList(false);
        }

        public IAfamComponentList ComponentTable()
        {
            return AfamComponentList.GetTable();
        }

        public IAfamPropertyValue PropertyValue()
        {
            return new AfamPropertyValue();
        }

        public IAfamAssayLibraryManager LibMgr()
        {
            return new AfamAssayLibraryManager(this);
        }

        public IAfamAssayMCRegData MCRegData()
        {
            return new AfamAssayMCRegData();
        }

        public IAfamPropertyInstanceList PropList()
        {
            return new AfamPropertyInstanceList();
        }

        /// <summary>
        /// Before switching, the previous case's merge is undone: formula properties are removed
        /// from the global table, others are reset by name, and the component table is reset. With
        /// no previous case, the whole property list is reset. Then the new case is merged in, and
        /// D86Method is set from "Distillation Mass @ X Pct": "7 point" gives 0, any other method
        /// gives 1, and without the property it stays unchanged. Assigning null only undoes the
        /// previous merge.
        /// </summary>
        public IAfamCase CurrentCase
        {
            set
            {
                AfamPropertyList dst = AfamPropertyList.GetTable();
                if (_currentCase != null)
                {
                    foreach (IAfamProperty prop in _currentCase.CaseProps.Properties)
                    {
                        IAfamProperty cp = dst.Find(prop.Name);
                        if (cp != null)
                        {
                            if (prop.IsFormula)
                                dst.RemovePropertyFromTheTable(cp);
                            else
                                dst.ResetTableProperty(prop.Name);
                        }
                    }
                    AfamComponentList.GetTable().ResetTable();
                }
                else
                {
                    dst.ResetPropertyList();
                }
                _currentCase = value;
                if (value != null)
                {
                    AfamPropertyList src = (AfamPropertyList)_currentCase.CaseProps;
                    src.MergeInto(dst);
                    AfamComponentList.GetTable().MergeComponentList((AfamComponentList)_currentCase.CaseComps, true);
                    IAfamProperty DistMassProp = src.Find("Distillation Mass @ X Pct");
                    if (DistMassProp != null)
                    {
                        if (DistMassProp.EstimationMethod == "7 point")
                        {
                            _currentCase.DistOptions.D86Method = 0;
                        }
                        else
                        {
                            _currentCase.DistOptions.D86Method = 1;
                        }
                    }
                    // Runs after D86Method is set, so the calculator sees the updated option.
                    _currentCase.DistOptions.SetPropCalculator();
                }
            }
            get
            {
                return _currentCase;
            }
        }

        /// <summary>
        /// Settable, so a caller can replace the whole list reference.
        /// </summary>
        public List<IAfamCase> CaseList {
            get { return _caseList; }
            set { _caseList = value; }
        }

        /// <summary>
        /// First asks the COM init object about the license and ignores any failure. Then it
        /// creates the security server if needed and checks the license out. On success it stores
        /// the cookie under the license name and returns true unless validation reports lsNotFound.
        /// Any exception in the second part, or a non-empty checkout message, returns false.
        /// </summary>
        public bool CheckTrackingLicense(string trackingLicenseName)
        {
            //----------------------EI tracking key---------------------------
            try
            {
                if (MyAppinit == null)
                {
                    MyAppinit = (AppDataInitObject)System.Activator.CreateInstance(System.Type.GetTypeFromCLSID(new Guid("{6B68DC8F-4D15-4A9C-A3B9-97B8EB54D1BA}")));
                }

                if (MyAppinit != null)
                {
                    bool parVal = false;
                    string licName = "";

                    // The two output values are not used here; only the call itself matters.
                    MyAppinit.appdatainit(trackingLicenseName, out parVal, out licName);
                }
                
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
            }

            //--------------------------------mySecServer--------------------------
            try
            {
                if (mySecServer == null)
                {
                    mySecServer = (SecServer)Activator.CreateInstance(System.Type.GetTypeFromCLSID(new Guid("{1460FDB4-752B-11D4-B067-0090271CF383}")));

                    if (mySecServer == null)
                    {
                        return false;
                    }
                }

                string message = string.Empty;

                //Parameters:
                //name[in] Name of the license to check out.
                //ver[in] Highest acceptable version of license.
                //Cookie[in,out] Returns an identifier to be used in other ISecServer calls. A value of 0 is returned when license cannot be checked out.
                //usercallback[in] Application-defined callback interface to handle reservation conflicts.
                //importance[in] Indicates if users other than those in the DRU can use the license reservation.   
                message = ((ISecServer)mySecServer).CheckoutLicense(trackingLicenseName, myVersion, out myCookie, mySecCB, myImportance);
                // An empty message is taken as a successful checkout, and only then is the license
                // validated.
                if (message == string.Empty)
                {
                    LicenseStatus_enum licStatus;
                    licStatus = mySecServer.ValidateLicense(myCookie, myWait);
                    // The cookie is saved only for these five names, so CheckInTrackingKey can
                    // later release them one by one. Other names, such as those used in
                    // LicenseCheckOut, are held only in myCookie.
                    switch (trackingLicenseName)
                    {
                        case "SLM_TR_PNS_PIMS_ALOGJ":
                            PenwellAssayLicenseKeyCookie = myCookie;
                            break;
                        case "SLM_TR_PNS_PIMS_ALENI":
                            ENIAssyayLicenseKeyCookie = myCookie;
                            break;
                        case "SLM_TR_PNS_PIMS_ALXDL":
                            DownloadAssayLicenseKeyCookie = myCookie;
                            break;
                        case "SLM_TR_PML_HYS_MC":
                            MolecularModelingLicenseKeyCookie = myCookie;
                            break;
                        case myLicenseName:
                            AllAFAMLicenseKeyCookie = myCookie;
                            break;
                    }

                    // Any status other than lsNotFound counts as valid.
                    if (licStatus != LicenseStatus_enum.lsNotFound)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Splits "[userName].[days].[time]", where the user name itself may contain dots. With "."
        /// as the decimal separator, the last two parts are days and time, so "ab.cd.12.3456" gives
        /// "ab.cd", 12 and 3456. Otherwise days and time share the last part, split by the local
        /// separator, so "ab.cd.12,3456" with "," gives the same result. Without any dot, the whole
        /// string is the user name and days and time stay -1.
        /// </summary>
        public void GetUserNameAndTimeFromFullCookie(string fullCookie, out string userName, out int days, out long time)
        {
            userName = string.Empty;
            days = -1;
            time = -1;
            if (fullCookie.Contains("."))
            {
                string[] arr = fullCookie.Split('.');
                //[userName].[days].[time]
                userName = arr[0];
                if (decimalSeparator.CompareTo(".") == 0)
                {
                    // The loop stops two parts before the end and joins the rest back with dots,
                    // so the dots inside the user name survive.
                    for (int i = 1; i < arr.Length - 2; i++)
                    {
                        userName = userName + "." + arr[i];
                    }
                    days = Convert.ToInt32(arr[arr.Length - 2]);
                    time = Convert.ToInt64(arr[arr.Length - 1]);
                }
                else
                {
                    for (int i = 1; i < arr.Length - 1; i++)
                    {
                        userName = userName + "." + arr[i];
                    }
                    var mySub = decimalSeparator.ToCharArray();
                    string[] arrSub = arr[arr.Length - 1].Split(mySub);
                    days = Convert.ToInt32(arrSub[0]);
                    time = Convert.ToInt64(arrSub[1]);
                }
            }
            else
            {
                userName = fullCookie;
            }
        }

        /// <summary>
        /// Checks that the file exists first, even when the file is open. For a file already open
        /// read-write, it lists names from that instance and leaves it open. Otherwise it opens the
        /// file, lists the names and closes it. A failed license check returns an empty list.
        /// </summary>
        public List<string> GetAllAssayNamesFromFile(string filename)
        {
            List<string> assayNameList = new List<string>();
            string openCase = Path.GetFullPath(filename);
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException("Case file {0} does not exist", filename);
            }
            if (_openCases.ContainsKey(openCase))
            {
                foreach (IAfamAssay assay in _openCases[openCase].Assays)
                {
                    assayNameList.Add(assay.Name);
                }
                return assayNameList;
            }

            AfamCase af2 = (AfamCase)OpenCase(filename, false);
            if (af2 == null)
            {
                return assayNameList;
            }

            foreach (IAfamAssay ia in af2.Assays)
            {
                assayNameList.Add(ia.Name);
            }
            CloseCase(af2);
            return assayNameList;
        }

        /// <summary>
        /// Follows the same rename rule as ImportCaseGuid, but copies no GUID and writes no RefSYS
        /// yields. Only an index above zero uses the positional copy, so an index of 0 takes the
        /// plain copy, unlike ImportCaseGuid.
        /// </summary>
        public IAfamAssay ImportAssayFromFile(IAfamCase currentCase, string assayname, string filename, int assayIndex = -1)
        {
            bool wasOpen = _openCases.ContainsKey(Path.GetFullPath(filename));
            AfamCase af2 = (AfamCase)OpenCase(filename, false);
            if (af2 == null)
            {
                return null;
            }
            IAfamAssay ra = null;
            foreach (IAfamAssay ia in af2.Assays)
            {
                if (ia.Name == assayname)
                {
                    if (currentCase.FindAssay(assayname) != null)
                    {
                        string newName = assayname;
                        int newIndex = 1;

                        if (newName.Contains(" - ") == true)
                        {
                            string tmpStr = newName.Substring(newName.IndexOf(" - ") + 2).Trim();
                            int tmpVal = 0;

                            if (int.TryParse(tmpStr, out tmpVal) == true)
                            {
                                newName = newName.Substring(0, newName.IndexOf(" - ")).Trim();
                            }
                        }

                        while (currentCase.FindAssay(assayname) != null)
                        {
                            assayname = newName + " - " + newIndex.ToString();
                            newIndex++;
                        }
                    }

                    if (assayIndex > 0)
                    {
                        ra = currentCase.CopyAssay(ia, assayname, assayIndex);
                    }
                    else
                    {
                        ra = currentCase.CopyAssay(ia, assayname);
                    }
                    break;
                }
            }
            if (!wasOpen)
            {
                CloseCase(af2);
            }
            return ra;
        }

        /// <summary>
        /// Accepts any value between the smallest and largest RunMode values. Anything outside that
        /// range, such as a negative number below the minimum, sets the mode to Unknown.
        /// </summary>
        public void SetAFAMRunMode(int AFAMRunModeIndex)
        {
            if (AFAMRunModeIndex >= Enum.GetValues(typeof(RunMode)).Cast<int>().Min() && AFAMRunModeIndex <= Enum.GetValues(typeof(RunMode)).Cast<int>().Max())
            {
                _myRunMode = (RunMode)(AFAMRunModeIndex);
            }
            else
            {
                _myRunMode = RunMode.Unknown;
            }
        }

        /// <summary>
        /// Checks out a tracking license only in PIMS or HYSYS mode. Flags 1 to 4 choose the four
        /// tracking license names, and any other flag or mode returns false.
        /// </summary>
        public bool CheckoutTrackingLicense(int iCaseFlag)
        {
            bool bLicValid = false;
            if (_myRunMode == RunMode.PIMS || _myRunMode == RunMode.HYSYS)
            {
                switch (iCaseFlag)
                {
                    case 1:
                        bLicValid = CheckTrackingLicense(PenwellAssayLicenseKey);
                        break;
                    case 2:
                        bLicValid = CheckTrackingLicense(ENIAssyayLicenseKey);
                        break;
                    case 3:
                        bLicValid = CheckTrackingLicense(DownloadAssayLicenseKey);
                        break;
                    case 4:
                        bLicValid = CheckTrackingLicense(MolecularModelingLicenseKey);
                        break;
                }
            }

            return bLicValid;
        }

        /// <summary>
        /// Uses the same flag-to-name mapping as CheckoutTrackingLicense and checks the license
        /// back in only in PIMS or HYSYS mode.
        /// </summary>
        public bool CheckInTrackingLicense(int iCaseFlag)
        {
            bool bLicValid = false;
            if (_myRunMode == RunMode.PIMS || _myRunMode == RunMode.HYSYS)
            {
                switch (iCaseFlag)
                {
                    case 1:
                        CheckInTrackingKey(PenwellAssayLicenseKey);
                        break;
                    case 2:
                        CheckInTrackingKey(ENIAssyayLicenseKey);
                        break;
                    case 3:
                        CheckInTrackingKey(DownloadAssayLicenseKey);
                        break;
                    case 4:
                        CheckInTrackingKey(MolecularModelingLicenseKey);
                        break;
                }
            }

            return bLicValid;
        }

        /// <summary>
        /// Stays -1 until the LicenseCookie setter sets it to 0. Every LicenseCheckOut call passes
        /// it in, so the cookie branch there can run only after that setter.
        /// </summary>
        private int externalCookie = -1;
        /// <summary>
        /// Compared with the deciphered PIMSLicenseCookie in LicenseCheckOut.
        /// </summary>
        private string handShake = "ACEGIKMO13579";
        private string RefSYSLicenseKey = "AEA_REFSYS_General";
        private string PIMSLicenseKey = "AEA_PIMS";
        /// <summary>
        /// Compared with the registry value read in LicenseCheckOut.
        /// </summary>
        private string standaloneString = "&8k1$2i9p7$8#l";
        private string spiralLinkString = "&8p!rau9fkt56s";
        private string getStandaloneKeyValue = string.Empty;

        /// <summary>
        /// These strings match the case labels in CheckTrackingLicense and CheckInTrackingKey, so
        /// changing one means changing the others too.
        /// </summary>
        private string PenwellAssayLicenseKey = "SLM_TR_PNS_PIMS_ALOGJ";
        private string ENIAssyayLicenseKey = "SLM_TR_PNS_PIMS_ALENI";
        private string DownloadAssayLicenseKey = "SLM_TR_PNS_PIMS_ALXDL";
        private string MolecularModelingLicenseKey = "SLM_TR_PML_HYS_MC";

        /// <summary>
        /// Cookie path: when licenseCookie is 0 and a deciphered cookie exists, a match with
        /// handShake checks out the main tracking license (its result is ignored) and succeeds; a
        /// mismatch shows a message and fails. Otherwise the registry path succeeds only if the
        /// cached registry value matches and both the RefSYS and the PIMS licenses check out. Any
        /// exception shows a failure message and returns false.
        /// </summary>
        public bool LicenseCheckOut(string productName, int licenseCookie)
        {
            try
            {
                if (licenseCookie == 0 && !string.IsNullOrEmpty(PIMSLicenseCookie))
                {
                    if (PIMSLicenseCookie.CompareTo(handShake) == 0)
                    {
                        CheckTrackingLicense(myLicenseName);
                        return true;
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show("Larchwood Assay Management failed to launch due to the invalid license.", myProductName);
                        return false;
                    }
                }
                else
                {
                    // The registry value is read only on the first call, and later calls reuse
                    // getStandaloneKeyValue.
                    if (!bStandalone)
                    {
                        bStandalone = true;
                        RegistryKey rkAFAMEncrDecr = Registry.CurrentUser.OpenSubKey(AFAM_FILE_REGKEY);
                        if (rkAFAMEncrDecr != null && rkAFAMEncrDecr.GetValue("Standalone") != null && !string.IsNullOrEmpty(rkAFAMEncrDecr.GetValue("Standalone").ToString()))
                        {
                            getStandaloneKeyValue = rkAFAMEncrDecr.GetValue("Standalone").ToString();
                        }
                    }

                    // Short-circuit order matters: the PIMS license is checked out only if the
                    // registry value matched and the RefSYS checkout succeeded.
                    if (!string.IsNullOrEmpty(getStandaloneKeyValue) && getStandaloneKeyValue.CompareTo(standaloneString) == 0 && CheckTrackingLicense(RefSYSLicenseKey) && CheckTrackingLicense(PIMSLicenseKey))
                    {
                        return true;
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show("Larchwood Assay Management cannot be used standalone.  It must be used with Larchwood PIMS or Larchwood HYSYS Petroleum Refining.  Please use one these products to manage your assay data.", myProductName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        return false;
                    }
                }
            }
            catch (Exception e)//catch license check out failure
            {
                string msg = e.Message;
                System.Windows.Forms.MessageBox.Show("Error: License checkout failure. " + productName + " has to shut down.", myProductName);
                return false;
            }
        }

        /// <summary>
        /// Reads the registry on every call. A missing key or value leaves the empty string, which
        /// does not match, so the result is false.
        /// </summary>
        public bool CheckSpiralLink()
        {
            string getSpiralLinkKeyValue = "";
            RegistryKey rkSpiralLink = Registry.CurrentUser.OpenSubKey(AFAM_FILE_REGKEY);
            if (rkSpiralLink != null && rkSpiralLink.GetValue("SpiralLink") != null && !string.IsNullOrEmpty(rkSpiralLink.GetValue("SpiralLink").ToString()))
            {
                getSpiralLinkKeyValue = rkSpiralLink.GetValue("SpiralLink").ToString();
            }

            if (getSpiralLinkKeyValue == spiralLinkString)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Acts only while the server exists and a cookie is held. The five tracking licenses are
        /// checked in before mySecServer is set to null, because CheckInTrackingKey does nothing
        /// without the server.
        /// </summary>
        public void LicenseRelease()
        {
            if (mySecServer != null && myCookie != 0)
            {
                CheckInTrackingKey(ENIAssyayLicenseKey);
                CheckInTrackingKey(PenwellAssayLicenseKey);
                CheckInTrackingKey(DownloadAssayLicenseKey);
                CheckInTrackingKey(MolecularModelingLicenseKey);
                CheckInTrackingKey(myLicenseName);
                mySecServer = null;
                mySecCB = null;
                myImportance = LicenseImportance_enum.liNotCritical;
                myVersion = "";
                myCookie = 0;
                myWait = 0;
            }
        }

        /// <summary>
        /// Releases the stored cookie for a known name and sets it to zero, so a second call for
        /// the same name does nothing. Unknown names are ignored.
        /// </summary>
        private void CheckInTrackingKey(string trackingLicenseName)
        {
            if (mySecServer != null)
            {
                //ENITrackingKey  : SLM_TR_PNS_PIMS_ALENI
                //PenwellTrackingKey  : SLM_TR_PNS_PIMS_ALOGJ
                //Assay Download Key  : SLM_TR_PNS_PIMS_ALXDL
                switch (trackingLicenseName)
                {
                    case "SLM_TR_PNS_PIMS_ALOGJ":
                        if (PenwellAssayLicenseKeyCookie != 0)
                        {
                            mySecServer.ReleaseLicense(PenwellAssayLicenseKeyCookie);
                            PenwellAssayLicenseKeyCookie = 0;
                        }
                        break;
                    case "SLM_TR_PNS_PIMS_ALENI":
                        if (ENIAssyayLicenseKeyCookie != 0)
                        {
                            mySecServer.ReleaseLicense(ENIAssyayLicenseKeyCookie);
                            ENIAssyayLicenseKeyCookie = 0;
                        }
                        break;
                    case "SLM_TR_PNS_PIMS_ALXDL":
                        if (DownloadAssayLicenseKeyCookie != 0)
                        {
                            mySecServer.ReleaseLicense(DownloadAssayLicenseKeyCookie);
                            DownloadAssayLicenseKeyCookie = 0;
                        }
                        break;
                    case "SLM_TR_PML_HYS_MC":
                        if (MolecularModelingLicenseKeyCookie != 0)
                        {
                            mySecServer.ReleaseLicense(MolecularModelingLicenseKeyCookie);
                            MolecularModelingLicenseKeyCookie = 0;
                        }
                        break;
                    case myLicenseName:
                        if (AllAFAMLicenseKeyCookie != 0)
                        {
                            mySecServer.ReleaseLicense(AllAFAMLicenseKeyCookie);
                            AllAFAMLicenseKeyCookie = 0;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Write-only. On first use it captures the current culture's number separators, which
        /// GetUserNameAndTimeFromFullCookie needs, along with the region names; the culture names
        /// then overwrite the region names. It then sets externalCookie to 0 and deciphers a
        /// non-empty value into PIMSLicenseCookie. A null or empty value keeps the earlier
        /// deciphered cookie.
        /// </summary>
        public string LicenseCookie
        {
            set
            {
                if (myNumInfo == null)
                {
                    myNumInfo = NumberFormatInfo.CurrentInfo;
                    decimalSeparator = myNumInfo.NumberDecimalSeparator;
                    groupSeparator = myNumInfo.NumberGroupSeparator;

                    RegionInfo currentRI = RegionInfo.CurrentRegion;
                    myName = currentRI.Name;
                    myDisplayName = currentRI.DisplayName;
                    myEnglishName = currentRI.EnglishName;

                    CultureInfo myCI = CultureInfo.CurrentCulture;
                    myName = myCI.Name;
                    myDisplayName = myCI.DisplayName;
                    myEnglishName = myCI.EnglishName;
                }

                try
                {
                    externalCookie = 0;
                    if (!string.IsNullOrEmpty(value))
                    {
                        PIMSLicenseCookie = CaesarCipher12Net(value, false);
                    }
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                }
            }
        }

        /// <summary>
        /// Shifts letters by 12 within their own case and digits by 12 modulo 10, which is 2, and
        /// leaves other characters as they are. Decrypting shifts by -12. For example, encrypting
        /// "A" gives "M", "z" gives "l" and "5" gives "7", and decrypting reverses each of these.
        /// </summary>
        public string CaesarCipher12Net(string strInText, bool bEncrypt)
        {
            StringBuilder output = new StringBuilder();
            int uppercaseBase = 65;
            int lowercaseBase = 97;
            int startBase;
            int textVal;
            int digitBase = 48;
            int rot = 12;

            if (!bEncrypt) rot = -rot;

            for (int i = 0; i < strInText.Length; i++)
            {
                char c = strInText[i];

                if ((strInText[i] >= 'A') && (strInText[i] <= 'Z'))
                {
                    startBase = uppercaseBase;
                    // Adding 26 keeps the left side non-negative when decrypting. For example,
                    // decrypting "A" gives (0 - 12 + 26) % 26 = 14, which is "O".
                    textVal = ((strInText[i] - startBase) + rot + 26) % 26 + startBase;
                }
                else if ((strInText[i] >= 'a') && (strInText[i] <= 'z'))
                {
                    startBase = lowercaseBase;
                    textVal = ((strInText[i] - startBase) + rot + 26) % 26 + startBase;
                }
                else if ((strInText[i] >= '0') && (strInText[i] <= '9'))
                {
                    startBase = digitBase;
                    textVal = ((strInText[i] - startBase) + rot + 10) % 10 + startBase;
                    // The C# remainder keeps the sign of its operand, so decrypting "0" gives (0 -
                    // 12 + 10) % 10 = -2, which is character code 46. Adding 10 brings it to 56,
                    // which is "8", the digit that encrypts back to "0".
                    if (textVal < 48) { textVal = textVal + 10; }
                    if (textVal > 57) { textVal = textVal - 10; }
                }
                else
                    textVal = c;

                output.Append((char)textVal);
            }

            return output.ToString();
        }

        /// <summary>
        /// Same 12-place letter shift as CaesarCipher12Net, but digits and all other characters
        /// pass through unchanged. Because +12 and -12 cancel modulo 26, encrypting and then
        /// decrypting returns the original text.
        /// </summary>
        public static string CaesarCipher(string strInText, bool bEncrypt)
        {
            StringBuilder output = new StringBuilder();
            int uppercaseBase = 65;
            int lowercaseBase = 97;
            int startBase;
            int textVal;
            int rot = 12;

            if (!bEncrypt) rot = -rot;

            for (int i = 0; i < strInText.Length; i++)
            {
                char c = strInText[i];

                if ((strInText[i] >= 'A') && (strInText[i] <= 'Z'))
                    startBase = uppercaseBase;
                else if ((strInText[i] >= 'a') && (strInText[i] <= 'z'))
                    startBase = lowercaseBase;
                else
                {
                    output.Append(c);
                    continue;
                }

                textVal = ((strInText[i] - startBase) + rot + 26) % 26 + startBase;
                output.Append((char)textVal);
            }

            return output.ToString();
        }
    }
}
