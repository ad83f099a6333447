/*
 * Holds one assay's inputs and results and runs its characterization, handing the numeric work to
 * the calculator it gets from _case.Calculator(). The assay owns several cut-by-property tables:
 * micro cuts, the characterization, component and distillation results, regression tables, the
 * refsys output table and the adjusted raw-data tables. Most of these are built on first access.
 * Characterize and Characterize2 detach the previous result tables, build micro cuts (fixed
 * temperature bands or a copy of raw data), call the calculator, and then set Status, CCStatus and
 * MCStatus on the description and raise events. The refsys path builds one cut per hypothetical
 * component and recuts into it. It then removes the pure components' share from those cuts'
 * properties and rescales mole yields and pure amounts so they total 100. Save and Restore write
 * and read a binary layout in one fixed field order, and Restore gates every later field on the
 * version number read first.
 */
using System;
using System.Collections.Generic;

using BelneLia.Aspen.Extensibility;
using BelneLia.TorroRex.Infrastructure;
using System.Linq;
using System.Threading.Tasks;

namespace BelneLia.TorroRex.AfamData
{
    internal class AfamAssay : IAfamAssay, IAfamVersionable, IAfamObject
    {
        /// <summary>
        /// Marker value for an empty number. The blending code skips any pure value equal to it,
        /// turns it into 0 for pure amounts, and writes it into a cell when no usable value exists.
        /// </summary>
        private const double FEMPTY = -32767d;
        /// <summary>
        /// Version written at the head of Save output, unless a mapped target version is requested
        /// through _versionMap. Restore compares every later field against the number it reads
        /// here.
        /// </summary>
        private const int _internalVersion = 22;

        /// <summary>
        /// Owning case. It supplies the calculator, run mode, distillation options, case-wide maps
        /// and dirty state. A copy made with a null case keeps the source assay's case.
        /// </summary>
        protected AfamCase                          _case;
        /// <summary>
        /// Description holding the name and the three status fields. Status mirrors either MCStatus
        /// or CCStatus, depending on the molecular flag (see SetStatus).
        /// </summary>
        protected AfamAssayDescription              _desc;
        /// <summary>
        /// Local copies of the property definitions this assay references. UpdateProperty keeps
        /// them in step with the global property table.
        /// </summary>
        protected AfamPropertyList                  _properties;
        /// <summary>
        /// Result table of the last characterization, created on demand. While it exists it is
        /// subscribed to TableChanged, so user edits are logged in _characterizationChanges and
        /// trigger a recut.
        /// </summary>
        protected AfamPropertiesForCutsTable        _characterizationTable;
        /// <summary>
        /// Characterized component results. They are handled like _characterizationTable and
        /// reported to CharacterizedTableChanged with table flag 1.
        /// </summary>
        protected AfamPropertiesForCutsTable        _characterizedComponents;
        /// <summary>
        /// Characterized distillation results, reported to CharacterizedTableChanged with table
        /// flag 2.
        /// </summary>
        protected AfamPropertiesForCutsTable        _characterizedDistillation;
        /// <summary>
        /// Fine-cut table. GenerateMicroCuts fills it with fixed temperature bands, and
        /// OverWriteMicroCuts fills it from raw data. It stays null until MicroCuts or a
        /// characterization builds it.
        /// </summary>
        protected AfamPropertiesForCutsTable        _microTable;
        /// <summary>
        /// Null when there are no errors. AddError creates the list on demand and ignores duplicate
        /// text, and ClearErrors sets it back to null.
        /// </summary>
        protected List<string>                      _errorMessages;
        /// <summary>
        /// This class only ever sets this flag to true. SetClean clears the case's state, not this
        /// field.
        /// </summary>
        protected bool                              _isDirty;
        /// <summary>
        /// The initial and final boiling points are temperature-typed values built on first access
        /// by InitialBoilingPoint and FinalBoilingPoint. Save writes them only when they are
        /// defined.
        /// </summary>
        protected AfamPropertyValue                 _ibp;
        protected AfamPropertyValue                 _fbp;
        /// <summary>
        /// Final light-end boiling point, built on demand by FinalLightEndBP. Save does not write
        /// it.
        /// </summary>
        protected AfamPropertyValue                 _lebp;
        protected bool                              _adjustbulk;
        /// <summary>
        /// Refsys component list. Each entry has AfamName, RefsysName, IBP, FBP and IsHypo.
        /// Hypothetical entries become the cuts of _refsysOutputTable, and the other entries are
        /// treated as pure components.
        /// </summary>
        protected AfamAssayRefsys                   _refsysObject;
        protected bool                              _isAutoCharacterize;
        /// <summary>
        /// Back-blend data. The BackBlend getter only exposes it while _isBackBlend is set, and the
        /// copy constructor copies it only in that case.
        /// </summary>
        protected Backblend                         _backblend;
        protected bool                              _isBackBlend;
        protected bool                              _bMolecularCharacterization;
        protected bool                              _bMCFineTune;
        /// <summary>
        /// Molecular-characterization data. MolChar creates it on first access, and Save writes the
        /// three regression tables only inside its block.
        /// </summary>
        protected AfamAssayMolecularCharacterization _molChar;
        protected AfamPropertiesForCutsTable        _regressionExp;
        protected AfamPropertiesForCutsTable        _regressionEst;
        protected AfamPropertiesForCutsTable        _regressionErr;
        /// <summary>
        /// These six fields hold the cuts and property instances of result tables detached by
        /// PreparePreviousResultsTables. The next Create call for each table merges them into the
        /// fresh table and clears the field, so cuts and properties the user set survive a
        /// re-characterization.
        /// </summary>
        protected IAfamCutSet                       _characterizationTable_previousCutSets;
        protected IAfamCutSet                       _characterizedComponents_previousCutSets;
        protected IAfamCutSet                       _characterizedDistillation_previousCutSets;
        protected IAfamPropertyInstanceList         _characterizationTable_previousPropertyInstanceList;
        protected IAfamPropertyInstanceList         _characterizedComponents_previousPropertyInstanceList;
        protected IAfamPropertyInstanceList         _characterizedDistillation_previousPropertyInstanceList;
        protected bool                              _isRefsysSimEnv;
        /// <summary>
        /// Refsys output table, with one row per hypothetical cut. The Original copies below are
        /// snapshots that the CSV refit restores from or recomputes against.
        /// </summary>
        protected AfamPropertiesForCutsTable        _refsysOutputTable;
        protected AfamPropertiesForCutsTable        _refsysOutputTableOriginal;
        /// <summary>
        /// Maps a pure component's AfamName to its amount. NormalizePropertyTable scales these
        /// amounts together with the cut mole yields so that they add to 100.
        /// </summary>
        protected Dictionary<string, double>        _refsysPurePropertyComp;
        protected Dictionary<string, double>        _refsysPurePropertyCompOriginal;
        /// <summary>
        /// Refsys property instances keyed by integer ID and by name. CopyRefsysData pairs the two
        /// dictionaries by enumeration position.
        /// </summary>
        protected Dictionary<int, IAfamPropertyInstance>    _refsysPropIDs;
        protected Dictionary<string, IAfamPropertyInstance> _refsysPropNames;
        /// <summary>
        /// Copy of the refsys object taken at the last overwrite characterization.
        /// RecutRefsysTableCSV restores the snapshots instead of refitting when the current object
        /// Equals this copy.
        /// </summary>
        protected AfamAssayRefsys                   _refsysFPOriginal;
        /// <summary>
        /// Together with _isEditInput, marks a library assay opened without input editing. In that
        /// state Characterize can skip work, SetDirty() stays silent, and raw data is rebuilt
        /// around characterization.
        /// </summary>
        protected bool                              _isFromLibrary;
        /// <summary>
        /// Each cell holds the raw value minus the value calculated for that cut.
        /// HideRawDataAdjustedTable writes these differences, and ReAssembleRawData adds the
        /// calculation back to rebuild the raw data.
        /// </summary>
        protected AfamPropertiesForCutsTable        _rawDataTableAdjusted;
        protected AfamPropertiesForCutsTable        _rawGCTableAdjusted;
        protected AfamPropertiesForCutsTable        _rawDistTableAdjusted;
        protected AfamAssayAdvSetting               _advSetting;
        protected AfamAssayFlashAssay               _flashAssay;
        protected bool                              _isSingleStream;
        /// <summary>
        /// Per-component mole fraction, weight fraction and boiling point from CSV input.
        /// SetRefComp stores the caller's dictionaries, and Save and Restore carry them from
        /// version 21 on.
        /// </summary>
        protected Dictionary<string, double>        _molFraction;
        protected Dictionary<string, double>        _wtFraction;
        protected Dictionary<string, double>        _boilingPoint;
        protected bool                              _useGCDataInRecut = true;
        /// <summary>
        /// Value -1 means no overwrite. 1 takes micro cuts from MergedRawData, and 2 takes them
        /// from namedRawDataCuts["InputByCSV"]. 3 is set after a successful refit in SpiralRefit.
        /// Any value above 0 sends MicroCuts and Characterize2 down the overwrite path.
        /// </summary>
        protected int                               _overWriteType = -1;
        protected bool                              _isEditInput = true;
        /// <summary>
        /// Log of cut and property edits to the three result tables. Each entry has actionFlag 1
        /// for an add or 0 for a change; an add followed by a remove drops the add entry.
        /// </summary>
        protected List<_characterizationChange>     _characterizationChanges = new List<_characterizationChange>();

        public event     AssayChangedEventHandler       AssayChanged             ;
        public event     EventHandler<EventArgs>        OnInputChanged           ;
        public event     EventHandler<EventArgs>        OnCharacterized          ;

        #region Properties

        /// <summary>
        /// Dirty reports this assay's own flag, while IsDirty reports the owning case's flag.
        /// </summary>
        public bool Dirty
        {
            get { return _isDirty; }
        }
        public bool IsDirty
        {
            get { return _case.IsDirty; }
        }
        
        public bool UseGCDataInRecut
        {
            get { return _useGCDataInRecut; }
            set { _useGCDataInRecut = value; }
        }

        public bool AdjustBulk
        {
            get { return _adjustbulk; }
            set { _adjustbulk = value; }
        }

        public bool IsSingleStream { get => _isSingleStream; set => _isSingleStream = value; }
        /// <summary>
        /// Created empty on first access, so callers never receive null. The GetMB methods,
        /// however, read the field directly and return null while it has not been created.
        /// </summary>
        public IAfamAssayMolecularCharacterization MolChar 
        {
            get
            {
                if (_molChar == null)
                {
                    _molChar = new AfamAssayMolecularCharacterization();
                }
                return _molChar;
            }
        }

        public bool MolecularCharacterization
        {
            get
            {
                return _bMolecularCharacterization;
            }
            // Turning the flag on copies MCStatus into Status and asks the calculator to find a
            // profile for this assay. Turning it off copies CCStatus into Status.
            set
            {
                _bMolecularCharacterization = value;
                if (_bMolecularCharacterization)
                {
                    SetStatus(true);
                    _case.Calculator().FindProfforAssay(this);
                }
                else
                {
                    SetStatus(false);
                }
            }
        }

        public bool MCFineTune
        {
            get
            {
                return _bMCFineTune;
            }
            set
            {
                _bMCFineTune = value;
            }
        }


        #endregion

        #region Guid/UUID
        /// <summary>
        /// Identity saved as a string from version 14 on. Restore replaces it with a new Guid when
        /// the saved text does not parse.
        /// </summary>
        protected Guid _ident = Guid.NewGuid();

        public Guid uuid { get { return _ident; } }

        public void SetGuid(Guid newIdent)
        {
            _ident = newIdent;
        }
        #endregion

        /// <summary>
        /// Used when Assay is not full characterized yet
        /// </summary>
        /// <param name="compositionBasis">mole or mass</param>
        /// <returns></returns>
        public double[] GetMBComposition(string compositionBasis)
        {
            if (_molChar != null && _molChar.MBReactorResults != null)
            {
                if (compositionBasis.ToUpperInvariant() == "MASS")
                {
                    return _molChar.MBReactorResults.MBMassFractionComposition;
                }
                if (compositionBasis.ToUpperInvariant() == "VOL")
                {
                    return _molChar.MBReactorResults.MBVolumeFractionComposition;
                }
                else if (compositionBasis.ToUpperInvariant() == "MOLE")
                {
                    return _molChar.MBReactorResults.MBMolFractionComposition;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the component names of the molecular results, or null when there are no results.
        /// </summary>
        public string[] GetMBComponentName(string compositionBasis)
        {
            if (_molChar != null && _molChar.MBReactorResults != null)
            {
                return _molChar.MBReactorResults.MBComponentName;
            }
            return null;
        }

        /// <summary>
        /// Returns the SPC component names of the molecular results, or null when there are no
        /// results.
        /// </summary>
        public string[] GetSPCComponentName(string compositionBasis)
        {
            if (_molChar != null && _molChar.MBReactorResults != null)
            {
                return _molChar.MBReactorResults.SPCComponentName;
            }
            return null;
        }

        public bool IsRefSYSSimEnv
        {
            get
            {
                return _isRefsysSimEnv;
            }
            set
            {
                _isRefsysSimEnv = value;
            }
        }

        public bool IsAutoCharacterize
        {
            get
            {
                return _isAutoCharacterize;
            }
            set
            {
                _isAutoCharacterize = value;
            }
        }

        public int OverWriteType
        {
            get => _overWriteType;
            set
            {
                _overWriteType = value;
            }
        }

        public bool IsFromLibrary
        {
            get => _isFromLibrary;
            set
            {
                _isFromLibrary = value;
            }
        }

        public bool IsEditInput
        {
            get => _isEditInput;
            set
            {
                _isEditInput = value;
            }
        }

        /// <summary>
        /// Created with the case on first access. HeaviestPureTemperature relies on this getter
        /// before it reads _advSetting directly.
        /// </summary>
        public IAfamAssayAdvSetting AdvSetting
        {
            get
            {
                if (_advSetting == null)
                {
                    _advSetting = new AfamAssayAdvSetting(_case);
                }
                return _advSetting;
            }
        }

        /// <summary>
        /// Created on first access with both the case and this assay.
        /// </summary>
        public IAfamAssayFlashAssay FlashAssay
        {
            get
            {
                if (_flashAssay == null)
                {
                    _flashAssay = new AfamAssayFlashAssay(_case, this);
                }
                return _flashAssay;
            }
        }
        
        #region Constructors

        #region Internal Constructors
        /// <summary>
        /// Builds an empty assay and writes the name into the given description. Result tables stay
        /// null so they can be built on demand. The molecular flag comes from the case, and the
        /// assay starts dirty.
        /// </summary>
        public AfamAssay(string name, AfamCase afamCase, AfamAssayDescription desc)
        {
            _case = afamCase;
            _desc = desc;
            _desc.Name = name;       
            _microTable = null;
            _characterizationTable = null;
            _characterizedComponents = null;
            _characterizedDistillation = null;
            _errorMessages = null;
            _properties = new AfamPropertyList(_case);
            _isDirty = true;
            _bMolecularCharacterization = afamCase.bMolecularCharacterization;
            _bMCFineTune = false;
            _refsysObject = new AfamAssayRefsys();
            _refsysOutputTable = null;
            _isRefsysSimEnv = false;
            _isAutoCharacterize = false;
            _isBackBlend = false;
            _overWriteType = -1;
            _refsysPropIDs = new Dictionary<int, IAfamPropertyInstance>();
            _refsysPropNames = new Dictionary<string, IAfamPropertyInstance>();
            _isFromLibrary = false;
            _isEditInput = true;
            
            _isSingleStream = false;
            _refsysPurePropertyComp = new Dictionary<string, double>();
        }

        #endregion


        #region XmlRestore


        #endregion

        #region Duplicate

        /// <summary>
        /// Copy constructor. Tables, property values, molecular data, the refsys object, settings
        /// and CSV dictionaries are copied through their own copy constructors or entry by entry.
        /// The error list and the refsys ID, name and pure dictionaries are assigned by reference
        /// and so are shared with the source. The copy starts dirty with MC fine-tune off. A null
        /// myCase keeps the source's case, and parallel switches property creation to
        /// CreatePropertyParallel.
        /// </summary>
        public AfamAssay(AfamAssay other, string name, AfamAssayDescription desc, AfamCase myCase, bool parallel = false)
        {
            if (myCase == null)
            {
                _case = other._case;
            }
            else
            {
                _case = myCase;
            }
            _desc = desc;
            // A missing or empty source becomes the text "Unknown".
            if (_desc.FromSource == null || _desc.FromSource == "")
            {
                _desc.FromSource = "Unknown";
            }
            _desc.Name = name;
            if (other._properties != null)
            {
                // Each referenced property is recreated by name in a new list bound to the
                // resolved case and then filled from the source property with Duplicate.
                _properties = new AfamPropertyList(_case);
                foreach (IAfamProperty p in other._properties.Properties)
                {
                    AfamProperty property = null;
                    if (parallel)
                        property = (AfamProperty)_properties.CreatePropertyParallel(p.Name);
                    else
                        property = (AfamProperty)_properties.CreateProperty(p.Name);
                    property.Duplicate((AfamProperty)p);
                }
            }

            if (other._microTable == null)
            {
                _microTable = null;
            }
            else
            {
                _microTable = new AfamPropertiesForCutsTable(other._microTable, this, _case);
            }

            if (other._characterizationTable == null)
            {
                _characterizationTable = null;
            }
            else
            {
                // The copied result tables are subscribed to this instance's handlers, so later
                // edits are logged against the copy and not against the source.
                _characterizationTable = new AfamPropertiesForCutsTable(other._characterizationTable, this, _case);
                _characterizationTable.TableChanged += new TableChangedEventHandler(this._characterizationTable_TableChanged);
            }

            if (other._characterizedComponents == null)
            {
                _characterizedComponents = null;
            }
            else
            {
                _characterizedComponents = new AfamPropertiesForCutsTable(other._characterizedComponents, this, _case);
                _characterizedComponents.TableChanged += new TableChangedEventHandler(this._characterizedComponents_TableChanged);
            }

            if (other._characterizedDistillation == null)
            {
                _characterizedDistillation = null;
            }
            else
            {
                _characterizedDistillation = new AfamPropertiesForCutsTable(other._characterizedDistillation, this, _case);
                _characterizedDistillation.TableChanged += new TableChangedEventHandler(this._characterizedDistillation_TableChanged);
            }

            if (other._refsysOutputTable == null)
            {
                _refsysOutputTable = null;
            }
            else
            {
                _refsysOutputTable = new AfamPropertiesForCutsTable(other._refsysOutputTable, this, _case);
            }

            if (other._ibp != null)
            {
                _ibp = new AfamPropertyValue(other._ibp);
            }

            if (other._fbp != null)
            {
                _fbp = new AfamPropertyValue(other._fbp);
            }
            if (other._lebp != null)
            {
                _lebp = new AfamPropertyValue(other._lebp);
            }

            // The error list is shared with the source, not copied, so errors later added to
            // either assay's list appear in both.
            _errorMessages = other._errorMessages;
            _isDirty = true;
            _bMolecularCharacterization = other._bMolecularCharacterization;
            _bMCFineTune = false;


            if (other._molChar == null)
            {
                _molChar = null;
            }
            else
            {
                _molChar = new AfamAssayMolecularCharacterization(other._molChar);
            }

            if (other._regressionErr == null)
            {
                _regressionErr = null;
            }
            else
            {
                _regressionErr = new AfamPropertiesForCutsTable(other._regressionErr, this, _case);
            }

            if (other._regressionEst == null)
            {
                _regressionEst = null;
            }
            else
            {
                _regressionEst = new AfamPropertiesForCutsTable(other._regressionEst, this, _case);
            }

            if (other._regressionExp == null)
            {
                _regressionExp = null;
            }
            else
            {
                _regressionExp = new AfamPropertiesForCutsTable(other._regressionExp, this, _case);
            }



            if (other._refsysObject == null)
            {
                _refsysObject = new AfamAssayRefsys();
            }
            else
            {
                _refsysObject = new AfamAssayRefsys(other._refsysObject);
            }
            // The refsys and auto-characterize flags are plain value copies.
            _isRefsysSimEnv = other._isRefsysSimEnv;
            _isAutoCharacterize = other._isAutoCharacterize;

            _isBackBlend = other._isBackBlend;
            if (_isBackBlend)
            {
                // This passes the resolved case, which is the source case when myCase is null.
                _backblend = new Backblend(other._backblend, this, _case);
            }

            _overWriteType = other._overWriteType;

            // These three dictionaries are shared with the source, not copied.
            _refsysPropNames = other._refsysPropNames;
            _refsysPropIDs = other._refsysPropIDs;
            _refsysPurePropertyComp = other._refsysPurePropertyComp;

            _isFromLibrary = other._isFromLibrary;
            _isEditInput = other._isEditInput;

            if (other._rawDataTableAdjusted == null)
            {
                _rawDataTableAdjusted = null;
            }
            else
            {
                _rawDataTableAdjusted = new AfamPropertiesForCutsTable(other._rawDataTableAdjusted, this, _case);
            }
            if (other._rawGCTableAdjusted == null)
            {
                _rawGCTableAdjusted = null;
            }
            else
            {
                _rawGCTableAdjusted = new AfamPropertiesForCutsTable(other._rawGCTableAdjusted, this, _case);
            }
            if (other._rawDistTableAdjusted == null)
            {
                _rawDistTableAdjusted = null;
            }
            else
            {
                _rawDistTableAdjusted = new AfamPropertiesForCutsTable(other._rawDistTableAdjusted, this, _case);
            }

            if (other._advSetting == null)
            {
                _advSetting = null;
            }
            else
            {
                _advSetting = new AfamAssayAdvSetting(other._advSetting);
            }

            _adjustbulk = other._adjustbulk;
            if (other._flashAssay == null)
            {
                _flashAssay = null;
            }
            else
            {
                _flashAssay = new AfamAssayFlashAssay(other._flashAssay, _case, this);
            }

            _isSingleStream = other._isSingleStream;
            if (other._molFraction != null)
            {
                _molFraction = new Dictionary<string, double>();
                foreach (KeyValuePair<string, double> pair in other._molFraction)
                {
                    _molFraction.Add(pair.Key, pair.Value);
                }
            }
            if (other._wtFraction != null)
            {
                _wtFraction = new Dictionary<string, double>();
                foreach (KeyValuePair<string, double> pair in other._wtFraction)
                {
                    _wtFraction.Add(pair.Key, pair.Value);
                }
            }
            if (other._boilingPoint != null)
            {
                _boilingPoint = new Dictionary<string, double>();
                foreach (KeyValuePair<string, double> pair in other._boilingPoint)
                {
                    _boilingPoint.Add(pair.Key, pair.Value);
                }
            }

            // The two-argument constructor is used here, without the case argument the other table
            // copies pass.
            if (other._refsysOutputTableOriginal != null)
            {
                _refsysOutputTableOriginal = new AfamPropertiesForCutsTable(other._refsysOutputTableOriginal, this);
            }

            if (other._refsysPurePropertyCompOriginal != null)
            {
                _refsysPurePropertyCompOriginal = new Dictionary<string, double>();
                foreach (KeyValuePair<string, double> pair in other._refsysPurePropertyCompOriginal)
                {
                    _refsysPurePropertyCompOriginal.Add(pair.Key, pair.Value);
                }
            }

            if (other._refsysFPOriginal != null)
            {
                _refsysFPOriginal = new AfamAssayRefsys(other._refsysFPOriginal);
            }
        }

        #endregion

        #endregion

        #region AFAM Methods

        #region Assay Methods

        #region Property Accessors

        #region Basic Properties

        public string Name
        {
            get
            {
                return _desc.Name;
            }
            set
            {
                // RenameAssay on the case runs first. Only when it accepts the name does the
                // description change and AssayChanged fire with the old and new names; a refused
                // name leaves everything unchanged and raises no event.
                string oldName = _desc.Name;
                if (_case.RenameAssay(this, value))
                {
                    _desc.Name = value;
                    if (AssayChanged != null)
                        AssayChanged(this, new AssayChangedEventArgs(oldName, value));
                }
            }
        }


        /// <summary>
        /// The base class reports an unknown type, and subclasses override it.
        /// </summary>
        public virtual AfamAssayType AssayType
        {
            get
            {
                return AfamAssayType.AFAM_ASSAYTYPE_UNKNOWN;
            }
        }

        public IAfamAssayDescription Description
        {
            get
            {
                return _desc;
            }
        }

        public IAfamPropertyList ReferencedProperties
        {
            get
            {
                return _properties;
            }
        }

        /// <summary>
        /// The getter rebuilds an empty refsys object if the field is null. The setter casts to the
        /// concrete class, so other implementations of the interface throw InvalidCastException.
        /// </summary>
        public IAfamAssayRefsys RefsysFluidPkg
        {
            get
            {
                if (_refsysObject == null)
                {
                    _refsysObject = new AfamAssayRefsys();
                }
                return _refsysObject;
            }
            set
            {
                _refsysObject = (AfamAssayRefsys)value;
            }
        }

        public void SetAssayInputChanged()
        {
            SetInputChanged();
        }

        public string FluidPackageName
        {
            get
            {
                return _refsysObject.FluidPackageName;
            }
        }

        public List<IRefsysComponent> RefsysComponentList
        {
            get
            {
                return _refsysObject.Complist;
            }

            set
            {
                _refsysObject.Complist = value;
            }
        }

        /// <summary>
        /// Refuses a component whose AfamName or RefsysName already occurs in the list, returning
        /// false and leaving the list unchanged. For example, adding a second entry with RefsysName
        /// "H1" fails even if its AfamName is new.
        /// </summary>
        public bool AddRefsysComponentAt(int index, string CompName, double IBP, double FBP, string RefName, bool IsHypo)
        {
            foreach (IRefsysComponent comp in _refsysObject.Complist)
            {
                if (CompName == comp.AfamName || RefName == comp.RefsysName)
                {
                    return false;
                }
            }
            _refsysObject.AddComponentAt(index, CompName, IBP, FBP, RefName, IsHypo);
            return true;
        }

        /// <summary>
        /// Same duplicate rule as the overload above, checked with Any over both names.
        /// </summary>
        public bool AddRefsysComponentAt( IRefsysComponent comp, int index)
        {
            if (_refsysObject.Complist.Any(a => (comp.AfamName == a.AfamName || comp.RefsysName == a.RefsysName)))
                return false;

            _refsysObject.AddComponentAt(comp, index);
            return true;
        }

        /// <summary>
        /// Removes the given instance if the list holds it, and returns whether anything was
        /// removed.
        /// </summary>
        public bool RemoveRefsysComponent(IRefsysComponent comp)
        {
            if (_refsysObject.Complist.Contains(comp))
            {
                _refsysObject.Complist.Remove(comp);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the first component with this RefsysName. It returns false when none matches.
        /// </summary>
        public bool RemoveRefsysComponent(string RefsysName)
        {
            IRefsysComponent comp = null;
            foreach (IRefsysComponent c in _refsysObject.Complist)
            {
                if (c.RefsysName == RefsysName)
                {
                    comp = c;
                    break;
                }
            }
            if (comp != null)
            {
                _refsysObject.Complist.Remove(comp);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only an index below the list's Count is removed; larger indexes return false and change
        /// nothing.
        /// </summary>
        public bool RemoveRefsysComponentAt(int index)
        {
            if (index < _refsysObject.Complist.Count())
            {
                _refsysObject.Complist.RemoveAt(index);
                return true;
            }
            return false;
        }

        public bool IsBackBlend
        {
            get => _isBackBlend;
            set
            {
                _isBackBlend = value;
            }
        }

        /// <summary>
        /// Returns null while the back-blend flag is off, even if back-blend data exists. With the
        /// flag on and no data, it creates a new Backblend bound to this assay and case.
        /// </summary>
        public IBackblend BackBlend
        {
            get
            {
                if (!_isBackBlend)
                {
                    return null;
                }
                if (_backblend == null)
                {
                    _backblend = new Backblend(this, _case);
                }
                return _backblend;
            }
            set => _backblend = (Backblend)value;
        }

        /// <summary>
        /// Clears UnitValue on every instance of the named property in the three result tables,
        /// skipping tables that do not exist. UpdateProperty calls it when asked to overwrite
        /// units.
        /// </summary>
        protected virtual void UpdatePropertyInstanceUnits(string propertyName)
        {
            if (_characterizationTable != null)
            {
                foreach (IAfamPropertyInstance p in _characterizationTable.Properties.PropertyInstancesForProperty(propertyName))
                {
                    if (p.UnitValue != null)
                    {
                        p.UnitValue = null;
                    }
                }
            }

            if (_characterizedComponents != null)
            {
                foreach (IAfamPropertyInstance p in _characterizedComponents.Properties.PropertyInstancesForProperty(propertyName))
                {
                    if (p.UnitValue != null)
                    {
                        p.UnitValue = null;
                    }
                }
            }
            if (_characterizedDistillation != null)
            {
                foreach (IAfamPropertyInstance p in _characterizedDistillation.Properties.PropertyInstancesForProperty(propertyName))
                {
                    if (p.UnitValue != null)
                    {
                        p.UnitValue = null;
                    }
                }
            }
        }
       
        /// <summary>
        /// Runs UpdateProperty over each property this assay references.
        /// </summary>
        public void UpdateReferencedProperties(bool overwriteUnits)
        {
            var t = AfamPropertyList.GetTable();
            foreach(var p in _properties.Properties)
            {
                UpdateProperty(p, overwriteUnits);
            }
        }

        /// <summary>
        /// Looks up the local copy by name and does nothing when the assay does not reference it.
        /// </summary>
        public void UpdateProperty(string propertyName, bool overwriteUnits)
        {
            var p1 = _properties.Find(propertyName) as AfamProperty;
            if (p1 == null)
                return;

            UpdateProperty(p1, overwriteUnits);
        }

        /// <summary>
        /// Compares the local copy p1 with the global definition p2. When they differ, p1 is
        /// overwritten with p2. The sign of the comparison then decides the reaction, which applies
        /// only while _overWriteType is below 1. A result of -1 marks the input changed when input
        /// editing is on. A result of 1 marks the input changed in XML run mode, recuts an
        /// up-to-date assay otherwise, and recuts library assays that are not being edited.
        /// </summary>
        public void UpdateProperty(IAfamProperty prop, bool overwriteUnits)
        {
            if (prop == null)
                return;

            var p1 = prop as AfamProperty;

            if (p1 == null)
                return;

            var name = prop.Name;
            var p2 = AfamPropertyList.GetTable().Find(name) as AfamProperty;
            if (p2 == null)
                return;

            // For example, with rslt 1, _overWriteType -1, IsEditInput true, a run mode other than
            // XML and Status UPTODATE, the path leads to RecutFormulaProp. No status change
            // happens in that case.
            int rslt = p1.CompareTo(p2);
            if (0 != rslt)
            {
                p1.Duplicate(p2);
                if (-1 == rslt && _overWriteType < 1 && IsEditInput)
                {
                    SetInputChanged();
                }

                if (1 == rslt && _overWriteType < 1)
                {
                    if (IsEditInput)
                    {
                        if (GetRunMode() == RunMode.RUNMODE_XML)
                        {
                            SetInputChanged();
                        }
                        else if (_desc.Status == AfamAssayStatus.AFAM_ASSAYSTATUS_UPTODATE)
                        {
                            RecutFormulaProp(p1);
                        }
                    }
                    else if (_isFromLibrary)
                    {
                        RecutFormulaProp(p1);
                    }

                }
                if (overwriteUnits)
                {
                    UpdatePropertyInstanceUnits(name);
                }
            }
        }

        /// <summary>
        /// Recuts the back-blend heavy-stream table, or otherwise the characterization table
        /// (creating it if needed). It does so only when that table has an instance of the
        /// property, so an unrelated definition change triggers no recut.
        /// </summary>
        private void RecutFormulaProp(AfamProperty prop)
        {
            var table = (IsBackBlend) ? BackBlend.HeavyStreamTable : Characterization;
            
            if (table.Properties.PropertyInstancesForProperty(prop.Name).Any())
            {
                ReCut(table);
            }
        }
        #endregion

        #region Tables

        #region Cuts

        /// <summary>
        /// Built on first read. When _overWriteType is above 0 it is copied from raw data,
        /// otherwise it gets the fixed temperature bands, so the overwrite setting must be in place
        /// before the first access.
        /// </summary>
        public IAfamPropertiesForCutsTable MicroCuts
        {
            get
            {
                if (_microTable == null)
                {
                    if (_overWriteType > 0)
                    {
                        OverWriteMicroCuts();
                    }
                    else
                    {
                        GenerateMicroCuts();
                    }
                }
                return _microTable;
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Returns null for an instance that cannot be calculated or when the calculator fails. The
        /// bulk value is computed over a cut from -12345 to 12345 in SI, the same bounds
        /// GetWholeCrudeCut gives its WholeCrude cut.
        /// </summary>
        public IAfamPropertyValue BulkProperty(IAfamPropertyInstance property)
        {
            if ( !CanCalculateProperty(property) )
                return null;

            IAfamCutDescription cut = new AfamCutDescription(_case);
            cut.LowerTemperature.ValueSI = -12345;
            cut.UpperTemperature.ValueSI = 12345;

            IAfamPropertyValue pvalue = new AfamPropertyValue(property.Property, _case);

            if (!_case.Calculator().CalculateProperty(this, cut, property, pvalue))
                return null;

            return pvalue;
        }

        /// <summary>
        /// Calculates the property over the given cut, returning null for a null cut, an invalid
        /// instance or a calculator failure.
        /// </summary>
        public IAfamPropertyValue CutProperty(IAfamPropertyInstance property, IAfamCutDescription cut)
        {
            if (cut == null)
                return null;

            if (!CanCalculateProperty(property))
                return null;

            IAfamPropertyValue pvalue = new AfamPropertyValue(property.Property, _case);
            if (!_case.Calculator().CalculateProperty(this, cut, property, pvalue))
                return null;

            return pvalue;
        }

        /// <summary>
        /// The bounds are taken in the case's current temperature units, not SI.
        /// </summary>
        public IAfamPropertyValue    CutProperty              (IAfamPropertyInstance property, double lowerTemperature, double upperTemperature)
        {
            if (!CanCalculateProperty(property))
                return null;

            IAfamCutDescription cut = new AfamCutDescription(_case);
            cut.LowerTemperature.ValueInCurrentUnits = lowerTemperature;
            cut.UpperTemperature.ValueInCurrentUnits = upperTemperature;

            IAfamPropertyValue pvalue = new AfamPropertyValue(property.Property, _case);
            if (!_case.Calculator().CalculateProperty(this, cut, property, pvalue))
                return null;

            return pvalue;
        }

        /// <summary>
        /// The units must be a known member of the Temperature dimension of the unit table,
        /// otherwise the result is null. Both bounds are set in those units before the calculation.
        /// </summary>
        public IAfamPropertyValue    CutProperty              (IAfamPropertyInstance property,
                                                               double                lowerTemperature,
                                                               double                upperTemperature,
                                                               IAfamUnitValue        temperatureUnits)
        {
            if (!CanCalculateProperty(property))
                return null;

            if (temperatureUnits == null)
                return null;

            if (AfamUnitTable.GetTable().FindDimension("Temperature").FindValue(temperatureUnits.Name) == null)
                return null;

            IAfamCutDescription cut = new AfamCutDescription(_case);
            cut.LowerTemperature.SetValueInUnits(lowerTemperature, temperatureUnits);
            cut.UpperTemperature.SetValueInUnits(upperTemperature, temperatureUnits);

            IAfamPropertyValue pvalue = new AfamPropertyValue(property.Property, _case);
            if (!_case.Calculator().CalculateProperty(this, cut, property, pvalue))
                return null;

            return pvalue;
        }

        /// <summary>
        /// Looks up the unit by name in the Temperature dimension. A null or unknown name returns
        /// null.
        /// </summary>
        public IAfamPropertyValue    CutProperty              (IAfamPropertyInstance property,
                                                               double                lowerTemperature,
                                                               double                upperTemperature,
                                                               String                temperatureUnits)
        {
            if (!CanCalculateProperty(property))
                return null;

            if (temperatureUnits == null)
                return null;

            IAfamUnitValue tempValue = AfamUnitTable.GetTable().FindDimension("Temperature").FindValue(temperatureUnits);
            if (tempValue == null)
                return null;

            IAfamCutDescription cut = new AfamCutDescription(_case);
            cut.LowerTemperature.SetValueInUnits(lowerTemperature, tempValue);
            cut.UpperTemperature.SetValueInUnits(upperTemperature, tempValue);

            IAfamPropertyValue pvalue = new AfamPropertyValue(property.Property, _case);
            if (!_case.Calculator().CalculateProperty(this, cut, property, pvalue))
                return null;

            return pvalue;
        }

        /// <summary>
        /// Requires an instance with a property definition. When that definition declares a
        /// parameter type, the instance must carry a parameter of exactly that value type.
        /// Definitions whose parameter type is AFAM_UNDEF need no parameter.
        /// </summary>
        private bool CanCalculateProperty(IAfamPropertyInstance property)
        {
            if (property == null)
                return false;

            IAfamProperty prop = property.Property;
            if (prop == null)
                return false;

            if (prop.ParameterType != AfamValueType.AFAM_UNDEF)
            {
                if (property.Parameter == null)
                    return false;

                if (property.Parameter.VType != prop.ParameterType)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Same checks as CutProperty, but it returns the calculator's plot object instead of a
        /// single value.
        /// </summary>
        public IAfamPlot PlotCutProperty(IAfamPropertyInstance property, IAfamCutDescription cut)
        {
            if (cut == null)
                return null;

            if (!CanCalculateProperty(property))
                return null;

            return _case.Calculator().PlotProperty(this, cut, property);
        }

        /// <summary>
        /// Plots over the same -12345 to 12345 bulk cut that BulkProperty uses.
        /// </summary>
        public IAfamPlot PlotBulkProperty(IAfamPropertyInstance property)
        {
            if ( !CanCalculateProperty(property) )
                return null;
            IAfamCutDescription cut = new AfamCutDescription(_case);
            cut.LowerTemperature.ValueSI = -12345;
            cut.UpperTemperature.ValueSI = 12345;

            return _case.Calculator().PlotProperty(this, cut, property);
        }

        public Dictionary<int, double> PlotMCSegmentProbability(int index)
        {
            return _case.Calculator().PlotSegmentProbability(this, index);
        }
        #endregion

        /// <summary>
        /// Sizes the info object by the calculator's total molecular component count, then lets
        /// GetMCComp fill it for the given basis, temperature range and unit. It returns null when
        /// filling fails.
        /// </summary>
        public IAfamAssayMCCompInfo GetMCCompInfo(string BaseType, double Tlow, double Thigh, string TempUnit)
        {
            IAfamCalculateAssay pc = _case.Calculator();
            IAfamAssayMCCompInfo CompInfo = new AfamAssayMCCompInfo(pc.GetMCTotalNumberComp(this));
            if (pc.GetMCComp(this, CompInfo, BaseType, Tlow, Thigh, TempUnit))
            {
                return CompInfo;
            }
            else return null;
        }
        /// <summary>
        /// Creates the table if it is missing and merges back any cuts and property instances
        /// stashed by PreparePreviousResultsTables, clearing the stash. It then subscribes to
        /// TableChanged and marks the assay dirty.
        /// </summary>
        public virtual void CreateCharacterizationTable()
        {
            if (_characterizationTable == null)
            {
                _characterizationTable = new AfamPropertiesForCutsTable(_case, this);
            }
            if (_characterizationTable_previousCutSets != null)
            {
                _characterizationTable.Cuts.Merge(_characterizationTable_previousCutSets);
                _characterizationTable_previousCutSets = null;
            }
            if (_characterizationTable_previousPropertyInstanceList != null)
            {
                _characterizationTable.Properties.Merge(_characterizationTable_previousPropertyInstanceList);
                _characterizationTable_previousPropertyInstanceList = null;
            }
            _characterizationTable.TableChanged += new TableChangedEventHandler(this._characterizationTable_TableChanged);

            SetDirty();
        }

        /// <summary>
        /// Same stash-merge and subscription sequence for the component results table.
        /// </summary>
        public virtual void CreateCharacterizedComponents()
        {
            if (_characterizedComponents == null)
            {
                _characterizedComponents = new AfamPropertiesForCutsTable(_case, this);
            }
            if (_characterizedComponents_previousCutSets != null)
            {
                _characterizedComponents.Cuts.Merge(_characterizedComponents_previousCutSets);
                _characterizedComponents_previousCutSets = null;
            }
            if (_characterizedComponents_previousPropertyInstanceList != null)
            {
                _characterizedComponents.Properties.Merge(_characterizedComponents_previousPropertyInstanceList);
                _characterizedComponents_previousPropertyInstanceList = null;
            }
            _characterizedComponents.TableChanged += new TableChangedEventHandler(this._characterizedComponents_TableChanged);

            SetDirty();
        }

        /// <summary>
        /// Same stash-merge and subscription sequence for the distillation results table.
        /// </summary>
        public virtual void CreateCharacterizedDistillation()
        {
            if (_characterizedDistillation == null)
            {
                _characterizedDistillation = new AfamPropertiesForCutsTable(_case, this);
            }
            if (_characterizedDistillation_previousCutSets != null)
            {
                _characterizedDistillation.Cuts.Merge(_characterizedDistillation_previousCutSets);
                _characterizedDistillation_previousCutSets = null;
            }
            if (_characterizedDistillation_previousPropertyInstanceList != null)
            {
                _characterizedDistillation.Properties.Merge(_characterizedDistillation_previousPropertyInstanceList);
                _characterizedDistillation_previousPropertyInstanceList = null;
            }
            _characterizedDistillation.TableChanged += new TableChangedEventHandler(this._characterizedDistillation_TableChanged);

            SetDirty();
        }

        /// <summary>
        /// The regression tables are created only when missing. They are not subscribed to change
        /// events and do not mark the assay dirty.
        /// </summary>
        public virtual void CreateRegressionExp()
        {
            if (_regressionExp == null)
            {
                _regressionExp = new AfamPropertiesForCutsTable(_case, this);
            }
        }

        public virtual void CreateRegressionEst()
        {
            if (_regressionEst == null)
            {
                _regressionEst = new AfamPropertiesForCutsTable(_case, this);
            }
        }

        public virtual void CreateRegressionErr()
        {
            if (_regressionErr == null)
            {
                _regressionErr = new AfamPropertiesForCutsTable(_case, this);
            }
        }
        /// <summary>
        /// Reading this property creates the table through CreateCharacterizationTable, so even a
        /// read can merge stashed data and mark the assay dirty.
        /// </summary>
        public IAfamPropertiesForCutsTable Characterization
        {
            get
            {
                if (_characterizationTable == null)
                {
                    CreateCharacterizationTable();
                }
                return _characterizationTable;
            }
        }

        /// <summary>
        /// Replaces the characterization table with a copy of the given table. It then strips every
        /// instance of the three composition properties and the four distillation properties before
        /// subscribing and marking the assay dirty.
        /// </summary>
        public void CharacterizationOverWrite(IAfamPropertiesForCutsTable table)
        {
            _characterizationTable = new AfamPropertiesForCutsTable((AfamPropertiesForCutsTable)table);
            // ToList takes a snapshot, so the loop runs over a fixed sequence while instances are
            // removed from the live list.
            foreach (IAfamPropertyInstance inst in _characterizationTable.Properties.PropertyInstancesForProperty("MassComposition").ToList())
            {
                _characterizationTable.Properties.RemovePropertyInstance(inst);
            }

            foreach (IAfamPropertyInstance inst in _characterizationTable.Properties.PropertyInstancesForProperty("MoleComposition").ToList())
            {
                _characterizationTable.Properties.RemovePropertyInstance(inst);
            }

            foreach (IAfamPropertyInstance inst in _characterizationTable.Properties.PropertyInstancesForProperty("VolumeComposition").ToList())
            {
                _characterizationTable.Properties.RemovePropertyInstance(inst);
            }

            foreach (IAfamPropertyInstance inst in _characterizationTable.Properties.PropertyInstancesForProperty("Distillation Mass @ X Pct").ToList())
            {
                _characterizationTable.Properties.RemovePropertyInstance(inst);
            }

            foreach (IAfamPropertyInstance inst in _characterizationTable.Properties.PropertyInstancesForProperty("Distillation Vol @ X Pct").ToList())
            {
                _characterizationTable.Properties.RemovePropertyInstance(inst);
            }

            foreach (IAfamPropertyInstance inst in _characterizationTable.Properties.PropertyInstancesForProperty("Distillation Mass @ Temp").ToList())
            {
                _characterizationTable.Properties.RemovePropertyInstance(inst);
            }

            foreach (IAfamPropertyInstance inst in _characterizationTable.Properties.PropertyInstancesForProperty("Distillation Vol @ Temp").ToList())
            {
                _characterizationTable.Properties.RemovePropertyInstance(inst);
            }

            _characterizationTable.TableChanged += new TableChangedEventHandler(this._characterizationTable_TableChanged);

            SetDirty();
        }
        public IAfamPropertiesForCutsTable CharacterizedComponents
        {
            get
            {
                if (_characterizedComponents == null)
                {
                    CreateCharacterizedComponents();
                }
                return _characterizedComponents;
            }
        }
        public IAfamPropertiesForCutsTable CharacterizedDistillation
        {
            get
            {
                if (_characterizedDistillation == null)
                {
                    CreateCharacterizedDistillation();
                }
                return _characterizedDistillation;
            }
        }

        public IAfamPropertiesForCutsTable RegressionExp
        {
            get
            {
                if (_regressionExp == null)
                {
                    CreateRegressionExp();
                }
                return _regressionExp;
            }
        }

        public IAfamPropertiesForCutsTable RegressionEst
        {
            get
            {
                if (_regressionEst == null)
                {
                    CreateRegressionEst();
                }
                return _regressionEst;
            }
        }

        public IAfamPropertiesForCutsTable RegressionErr
        {
            get
            {
                if (_regressionErr == null)
                {
                    CreateRegressionErr();
                }
                return _regressionErr;
            }
        }

        /// <summary>
        /// Created empty on first access. GenerateRefSYSCuts resets it and fills its cuts.
        /// </summary>
        public IAfamPropertiesForCutsTable RefSYSPropertyTable
        {
            get
            {
                if (_refsysOutputTable == null)
                {
                    _refsysOutputTable = new AfamPropertiesForCutsTable(_case, this);
                }
                return _refsysOutputTable;
            }
        }

        /// <summary>
        /// The base class has no guide points; subclasses may override this.
        /// </summary>
        public virtual IAfamGuidePointTable GuidePointForProperty(IAfamPropertyInstance property)
        {
            return null;
        }

        public Dictionary<int, IAfamPropertyInstance> RefsysPropIDs
        {
            get => _refsysPropIDs;
            set => _refsysPropIDs = value;
        }

        public Dictionary<string, IAfamPropertyInstance> RefsysPropNames
        {
            get => _refsysPropNames;
            set => _refsysPropNames = value;
        }

        public IAfamPropertiesForCutsTable Cut(IAfamPropertiesForCutsTable input, IAfamCutSet newCuts)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Recutting is done entirely by the case calculator on the given target table.
        /// </summary>
        public void ReCut(IAfamPropertiesForCutsTable target)
        {
            _case.Calculator().ReCut(this, target);
        }

        /// <summary>
        /// Finds the case's table-assay entry whose name equals branchName and passes its index to
        /// the calculator's PropertyAdjustment. If the case has no such tables or no name matches,
        /// nothing happens.
        /// </summary>
        public void ReCutPropertyAdjustment (IAfamPropertiesForCutsTable target, 
                                             String branchName, 
                                             Dictionary<string, double[]> SCDProdComp)
        {
            if (_case.hasPIMSTables)
            {
                int index = -1;
                for (int i = 0; i < _case.PIMSTables.PIMSTableAssays.Count(); i++)
                {
                    if (_case.PIMSTables.PIMSTableAssays[i].PIMSTableAssayName.Equals(branchName))
                    {
                        index = i;
                        break;
                    }
                }
                if (index >= 0)
                {
                    _case.Calculator().PropertyAdjustment(this, target, _case.PIMSTables, index, SCDProdComp);
                }
            }

        }

        /// <summary>
        /// CSV-based assays go to RecutRefsysTableCSV, using normal boiling points when the
        /// advanced setting's CSV option is 0. Otherwise the refsys cuts are rebuilt and the
        /// calculator recuts into them. The pure amounts are then recomputed, their share is
        /// removed from the cut properties, and yields and pure amounts are rescaled to 100.
        /// </summary>
        public bool ReCutRefSYSPropertyTable()
        {
            if (IsFromRawCSV() )
            {
                return RecutRefsysTableCSV(AdvSetting.CSVBoilingPointOption == 0);
            }

            if (_refsysOutputTable == null)
            {
                _refsysOutputTable = new AfamPropertiesForCutsTable(_case, this);
            }

            // Nothing is recut when no cuts could be built (invalid refsys object or empty
            // component list). The method then returns false.
            if (GenerateRefSYSCuts())
            {
                _case.Calculator().ReCutRefSYSTable(this);

                bool pureCalculated = CalculatePureRefsysProps();
                MatchPureRefsysProps();
                NormalizePropertyTable();
                if (pureCalculated)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// On the first call, snapshots the current output table and pure amounts as the originals.
        /// The cuts are then rebuilt. If the component setup Equals the one saved at overwrite
        /// time, the originals are restored and the IDs repopulated. Otherwise the table is rebuilt
        /// from the originals and refitted against the total original pure amount.
        /// </summary>
        public bool RecutRefsysTableCSV(bool useNBP)
        {
            // Save the previous results.
            if (_refsysOutputTableOriginal == null)
            {
                _refsysOutputTableOriginal = new AfamPropertiesForCutsTable(_refsysOutputTable, this);
            }
            if (_refsysPurePropertyCompOriginal == null)
            {
                _refsysPurePropertyCompOriginal = new Dictionary<string, double>();
                foreach(KeyValuePair<string,double> pair in _refsysPurePropertyComp)
                {
                    _refsysPurePropertyCompOriginal.Add(pair.Key, pair.Value);
                }
            }
            if (!GenerateRefSYSCuts())
            {
                return false;
            }

            // Use original value for readjustment purpose.
            if (_refsysFPOriginal != null && _refsysObject.Equals(_refsysFPOriginal))
            {
                _refsysOutputTable = new AfamPropertiesForCutsTable(_refsysOutputTableOriginal, this);

                _refsysPurePropertyComp = new Dictionary<string, double>();
                foreach (KeyValuePair<string, double> pair in _refsysPurePropertyCompOriginal)
                {
                    _refsysPurePropertyComp.Add(pair.Key, pair.Value);
                }

                _case.Calculator().PopulateRefsysIDs(_refsysOutputTable);
                return true;
            }

            var pureRecutTable = PureCSVRecut();
            // TPure is the total original pure amount. For example, originals {A: 2, B: 3} give
            // TPure 5.
            double TPure = 0;
            foreach(double val in _refsysPurePropertyCompOriginal.Values)
            {
                TPure += val;
            }

            if (_case.Calculator().RefitPropertyTableCSV(this, pureRecutTable, _refsysOutputTable, TPure, useNBP))
            {
                NormalizePropertyTable();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Works on a copy of the original output table. Pure components that had a nonzero
        /// original amount but are no longer in the component list are merged back into that copy.
        /// The pure map is then rebuilt over the current non-hypothetical components. For example,
        /// originals {A: 2, B: 3} with a list now holding A and C merge B into the table and leave
        /// the map as {A: 2, C: 0}.
        /// </summary>
        public AfamPropertiesForCutsTable PureCSVRecut()
        {
            // We should sync pure cuts
            if (!_refsysObject.IsValid)
            {
                // Returns null for an invalid refsys object. RecutRefsysTableCSV passes the result
                // on to the refit unchecked.
                return null;
            }

            Dictionary<string, double> adjustedPureComp = new Dictionary<string, double>();

            AfamPropertiesForCutsTable pureRecutTable = new AfamPropertiesForCutsTable(_refsysOutputTableOriginal, this);
            
            List<string> afamNames = _refsysObject.PureComponentAfamNames();
            foreach(KeyValuePair<string,double> pair in _refsysPurePropertyCompOriginal)
            {
                if (!afamNames.Contains(pair.Key) && pair.Value != 0)
                {
                    _case.Calculator().ReMergePureComponent(pair.Key, pair.Value, pureRecutTable);
                }
            }

            foreach(IRefsysComponent comp in _refsysObject.Complist)
            {
                if (!comp.IsHypo)
                {
                    if (_refsysPurePropertyCompOriginal.ContainsKey(comp.AfamName))
                    {
                        adjustedPureComp.Add(comp.AfamName, _refsysPurePropertyCompOriginal[comp.AfamName]);
                    }
                    else
                    {
                        adjustedPureComp.Add(comp.AfamName, 0);
                    }
                }
            }
            _refsysPurePropertyComp = adjustedPureComp;
            return pureRecutTable;
        }

        /// <summary>
        /// Rebuilds the pure map over the current non-hypothetical components, keeping existing
        /// amounts and adding 0 for new ones. Components that are no longer listed drop out. It
        /// returns false, leaving the map unchanged, for an invalid refsys object.
        /// </summary>
        public bool CalculatePureCSV()
        {
            Dictionary<string, double> adjustedPureComp = new Dictionary<string, double>();
            if (!_refsysObject.IsValid)
            {
                return false;
            }
            foreach (IRefsysComponent comp in _refsysObject.Complist)
            {
                if (!comp.IsHypo)
                {
                    if (_refsysPurePropertyComp.ContainsKey(comp.AfamName))
                    {
                        adjustedPureComp.Add(comp.AfamName, _refsysPurePropertyComp[comp.AfamName]);
                    }
                    else
                    {
                        adjustedPureComp.Add(comp.AfamName, 0);
                    }
                }
            }
            _refsysPurePropertyComp = adjustedPureComp;
            return true;
        }

        /// <summary>
        /// Rebuilds the pure map from scratch by calculating each non-hypothetical component's bulk
        /// MoleComposition. The map is cleared before the validity check, so an invalid refsys
        /// object leaves it empty and returns false.
        /// </summary>
        public bool CalculatePureRefsysProps()
        {
            // Scratch list used only to create MoleComposition instances, one per pure component.
            AfamPropertyInstanceList tmpPropInstList = new AfamPropertyInstanceList(_case,this);
            _refsysPurePropertyComp = new Dictionary<string, double>();
            if (!_refsysObject.IsValid)
            {
                return false;
            }

            foreach (IRefsysComponent comp in _refsysObject.Complist)
            {
                if (!comp.IsHypo)
                {
                    // Unless pure-component consistency is on, a component whose FBP is at or
                    // above HeaviestPureTemperature is given 0 without any calculation.
                    if (!AdvSetting.IsPureCompConsistency && comp.FBP >= HeaviestPureTemperature)
                    {
                        _refsysPurePropertyComp.Add(comp.AfamName, 0);
                    }
                    else
                    {
                        IAfamPropertyInstance inst = tmpPropInstList.CreatePropertyInstance("MoleComposition");
                        inst.Parameter.StringValue = comp.AfamName;
                        var val = BulkProperty(inst);
                        // A null or undefined result leaves the component out of the map entirely,
                        // while the empty marker is stored as 0.
                        if (val != null && val.VType != AfamValueType.AFAM_UNDEF)
                        {
                            if (val.ValueSI == FEMPTY)
                            {
                                _refsysPurePropertyComp.Add(inst.Parameter.StringValue, 0);
                            }
                            else
                            {
                                _refsysPurePropertyComp.Add(inst.Parameter.StringValue, val.ValueSI);
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Builds a scratch table with the output table's cuts and three composition instances for
        /// each pure component with a positive amount, and recuts it. Each property's cut values
        /// then have the pure components' contribution removed, using volume, mass, index,
        /// viscosity, user-defined or molecular-weight blending. Finally each cut's mole yield is
        /// scaled down by the pure share.
        /// </summary>
        private void MatchPureRefsysProps()
        {
            // We should sync pure cuts
            if (!_refsysObject.IsValid)
            {
                return;
            }
            // Pure components with an amount of 0 or less get no composition columns, so they add
            // nothing to the factors below.
            AfamPropertiesForCutsTable recutTable = new AfamPropertiesForCutsTable(_case, this);
            recutTable.Cuts.Merge(_refsysOutputTable.Cuts);

            foreach (KeyValuePair<string, double> pair in _refsysPurePropertyComp)
            {
                if (pair.Value > 0)
                {
                    recutTable.Properties.CreatePropertyInstance("MoleComposition").Parameter.StringValue = pair.Key;
                    recutTable.Properties.CreatePropertyInstance("VolumeComposition").Parameter.StringValue = pair.Key;
                    recutTable.Properties.CreatePropertyInstance("MassComposition").Parameter.StringValue = pair.Key;
                }
            }

            string[] adjByVolPropNames = SetupAdjustVolTable();
            string[] adjByMassPropNames = SetupAdjustMassTable();
            string[] adjByIndexPropNames = SetupAdjustIndexTable();
           
            _case.Calculator().ReCut(this, recutTable);

            // Each property name in the lists is processed independently against the same scratch
            // table.
            Parallel.ForEach(adjByVolPropNames, (name) =>
            {
                PureRefsysAdjustByVol(name, recutTable);
            });
            Parallel.ForEach(adjByMassPropNames, (name) =>
            {
                PureRefsysAdjustByMass(name, recutTable);
            });
            Parallel.ForEach(adjByIndexPropNames, (name) =>
            {
                PureRefsysAdjustByIndex(name, recutTable);
            });
            Parallel.ForEach(_refsysOutputTable.Properties.PropertyInstancesForProperty("KinematicViscosity"), (propInst) =>
            {
                PureRefsysAdjustByVisc(propInst, recutTable);
            });
            
            AdjustUserProperties(recutTable);

            PureRefsysAdjustMW(recutTable);

            List<string> pureAfamNames = _refsysObject.PureComponentAfamNames();
            // Requires a CutYieldByMol instance in the output table; First throws
            // InvalidOperationException otherwise.
            foreach (IAfamCutDescription cut in _refsysOutputTable.Cuts.Cuts)
            {
                IAfamPropertyInstance inst = _refsysOutputTable.Properties.PropertyInstancesForProperty("CutYieldByMol").First();
                double totalMole = 0;
                foreach (var pair in recutTable.ValuesForCut(cut))
                {
                    if (pair.Key.Property.Name == "MoleComposition")
                    {
                        if (pair.Key.Parameter != null && pureAfamNames.Contains(pair.Key.Parameter.StringValue))
                        {
                            totalMole += pair.Value.ValueSI;
                        }
                    }
                }
                // Keeps only the non-pure share of the yield. For example, a cut whose pure
                // MoleComposition entries sum to 20 has its yield multiplied by 0.8. A sum above
                // 100 would make the yield negative, so it is clamped to 0.
                _refsysOutputTable[cut, inst].ValueSI *= (100.0 - totalMole) / 100.0;
                if (_refsysOutputTable[cut, inst].ValueSI < 0)
                {
                    _refsysOutputTable[cut, inst].ValueSI = 0;
                }
            }
        }

        /// <summary>
        /// Properties whose pure correction blends by volume fraction in PureRefsysAdjustByVol. A
        /// name the output table lacks is skipped.
        /// </summary>
        private string[] SetupAdjustVolTable()
        {
            return new string[]
            {
                "StdLiquidDensity",
                "AnilinePoint",
                "AromByVol",
                "MONClear",
                "MONLeaded",
                "NaphthenesByVol",
                "OlefinsByVol",
                "ParaffinsByVol",
                "RefractIdx",
                "RONClear",
                "RONLeaded",
                "TVP",
                "C5Vol",
                "MonoAromByVol",
                "TriAromByVol",
                "PolyAromByVol",
                "NaphthalenesByVol",
                "BromineNumber",
                "NaphthenicAcidByVol",
                "SaturatesByVol",
                "FreezePoint",
                "ResinsByVol",
                "TotalAcidNumberByVol"
            };
        }

        /// <summary>
        /// Properties whose pure correction blends by mass fraction in PureRefsysAdjustByMass.
        /// </summary>
        private string[] SetupAdjustMassTable()
        {
            return new string[]
            {
                "AromByWt",
                "AsphalteneByWt",
                "BasicNitrogenByWt",
                "CtoHRatioByWt",
                "ConradsonCarbonByWt",
                "CopperByWt",
                "NaphthenesByWt",
                "NickelByWt",
                "NitrogenByWt",
                "OlefinsByWt",
                "ParaffinsByWt",
                "SulfurByWt",
                "MercaptanSulfurByWt",
                "SodiumByWt",
                "VanadiumByWt",
                "IronByWt",
                "LuminometerNumber",
                "C5Mass",
                "WaxContent",
                "HydrogenByWt",
                "Arom-1RingByWt",
                "Arom-2RingByWt",
                "Arom-3RingByWt",
                "Arom-4RingByWt",
                "Arom-4+RingByWt",
                "Naphthenes-1RingByWt",
                "Naphthenes-2RingByWt",
                "Naphthenes-3RingByWt",
                "Naphthenes-4RingByWt",
                "Naphthenes-4+RingByWt",
                "HydroArom-1A1NByWt",
                "HydroArom-1A2NByWt",
                "HydroArom-1A3NByWt",
                "HydroArom-Naphthalene1NByWt",
                "HydroArom-FluoreneByWt",
                "HydroArom-2A2NByWt",
                "HydroArom-3A1NByWt",
                "HydroArom-1A3+NByWt",
                "HydroArom-2A2+NByWt",
                "HydroArom-3A1+NByWt",
                "HydroArom-3+AByWt",
                "NeutralNitrogen-0A0NByWt",
                "NeutralNitrogen-1AByWt",
                "NeutralNitrogen-2AByWt",
                "NeutralNitrogen-3AByWt",
                "NeutralNitrogen-1NByWt",
                "NeutralNitrogen-2NByWt",
                "NeutralNitrogen-3NByWt",
                "NeutralNitrogen-1A1NByWt",
                "NeutralNitrogen-2A1NByWt",
                "NeutralNitrogen-1A2NByWt",
                "NeutralNitrogen-2A1+NByWt",
                "NeutralNitrogen-1A2+NByWt",
                "NeutralNitrogen-3+AByWt",
                "NeutralNitrogen-0A3+NByWt",
                "BasicNitrogenRing-0A0NByWt",
                "BasicNitrogenRing-1NByWt",
                "BasicNitrogenRing-1AByWt",
                "BasicNitrogenRing-1A1NByWt",
                "BasicNitrogenRing-2AByWt",
                "BasicNitrogenRing-2NByWt",
                "BasicNitrogenRing-2A1NByWt",
                "BasicNitrogenRing-1A2NByWt",
                "BasicNitrogenRing-3AByWt",
                "BasicNitrogenRing-3NByWt",
                "BasicNitrogenRing-2A1+NByWt",
                "BasicNitrogenRing-1A2+NByWt",
                "BasicNitrogenRing-3+AByWt",
                "BasicNitrogenRing-0A3+NByWt",
                "Thiophenes-0A0NByWt",
                "Thiophenes-1AByWt",
                "Thiophenes-1NByWt",
                "Thiophenes-1A1NByWt",
                "Thiophenes-2AByWt",
                "Thiophenes-2NByWt",
                "Thiophenes-2A1NByWt",
                "Thiophenes-1A2NByWt",
                "Thiophenes-3AByWt",
                "Thiophenes-3NByWt",
                "Thiophenes-1A2+NByWt",
                "Thiophenes-2A1+NByWt",
                "Thiophenes-3+AByWt",
                "Thiophenes-0A3+NByWt",
                "AromaticCarbon_Ca",
                "NaphthenicCarbon_Cn",
                "C13_NMR_AromaticCarbon_Ca",
                "C13_NMR_NaphthenicCarbon_Cn",
                "C13_NMR_ParaffinicCarbon_Ctp",
                "C13_NMR_NparaffinicCarbon_Cnp",
                "C13_NMR_IsoparaffinicCarbon_Cip",
                "CarbonByWt",
                "MonoAromByWt",
                "MonoAromCore",
                "DiAromByVol",
                "DiAromByWt",
                "DiAromCore",
                "TriAromByWt",
                "TriAromCore",
                "PolyAromByWt",
                "PolyAromCore",
                "NaphthalenesByWt",
                "CuStripCorrosion",
                "RamsCarbonResidueByWt",
                "SulfideByWt",
                "ZincByWt",
                "TinByWt",
                "ChromiumByWt",
                "LeadByWt",
                "AluminiumByWt",
                "MagnesiumByWt",
                "MetalByWt",
                "nC7InsolublesByWt",
                "BariumByWt",
                "SeleniumByWt",
                "SiliconByWt",
                "ArsenicByWt",
                "CadmiumByWt",
                "MercuryByWt",
                "NaClByWt",
                "SaltByWt",
                "MudByWt",
                "ChloridesByWt",
                "MolybdenumByWt",
                "AshByWt",
                "GumByWt",
                "MicroCarbonResidueByWt",
                "nC5InsolublesByWt",
                "TolueneInsolubles",
                "NaphthenicAcidByWt",
                "SaturatesByWt",
                "ResinsByWt",
                "GrossHeatingValue",
                "NetHeatingValue",
                "OxygenContent",
                "OxygenateContent",
                "TotalAcidNumber",
                "CetaneNumber"
            };
        }

        /// <summary>
        /// Properties corrected on the calculator's index scale in PureRefsysAdjustByIndex.
        /// </summary>
        private string[] SetupAdjustIndexTable()
        {
            return new string[]
            {
                "CloudPoint",
                "FlashPoint",
                "PourPoint",
                "RVP",
                "SmokePt"
            };
        }

        /// <summary>
        /// Boiling point, in SI, of the component named by the advanced setting's LightestGC. It is
        /// 36 when no name is set or the name is not found in the component table, which is also
        /// the upper bound of the first micro cut.
        /// </summary>
        public double HeaviestPureTemperature
        {
            get
            {
                if (AdvSetting.LightestGC == null || _advSetting.LightestGC == "")
                {
                    return 36;
                }
                IAfamComponent comp = AfamComponentList.GetTable().FindComponent(_advSetting.LightestGC);
                if (comp == null)
                {
                    return 36;
                }
                return comp.BoilingPoint.ValueSI;
            }
        }

        /// <summary>
        /// Returns the case's run mode, or RUNMODE_UNDEFINED when the assay has no case.
        /// </summary>
        public RunMode GetRunMode()
        {
            if (_case != null)
            {
                return _case.AAMRunMode;
            }
            return RunMode.RUNMODE_UNDEFINED;
        }

        /// <summary>
        /// For each cut, f is the summed volume fraction of pure components (percent divided by
        /// 100), and the pure average is the f-weighted mean of their values. A pure component
        /// without the property still adds to f, so it counts as zero in the average. When f is
        /// within 0.001 of 1, the cell becomes the pure average. Otherwise the pure share is
        /// removed as (cell - average * f) / (1 - f) and stored only inside the property's limits.
        /// Temperatures are blended in kelvin.
        /// </summary>
        private void PureRefsysAdjustByVol(string name, AfamPropertiesForCutsTable table)
        {
            var props = _refsysOutputTable.Properties.PropertyInstancesForProperty(name);
            if (props.Count() < 1)
                return;
            IAfamPropertyInstance prop = props.First();

            foreach (IAfamCutDescription cut in table.Cuts.Cuts)
            {
                // Processing stops at the first cut whose upper temperature is above 250 SI, so
                // later cuts are left unchanged even if they lie lower.
                if (cut.UpperTemperature.ValueSI > 250)
                {
                    return;
                }
                double adjustedVal = 0;
                double factor = 0;
                int cutIndex = table.Cuts.IndexOf(cut);
                foreach (IAfamPropertyInstance pure in table.Properties.PropertyInstancesForProperty("VolumeComposition"))
                {
                    int pureIndex = table.Properties.IndexOf(pure);
                    string afamName = pure.Parameter.StringValue;
                    IAfamComponent comp = AfamComponentList.GetTable().FindComponent(afamName);
                    double percentVal = table[cutIndex, pureIndex].ValueSI;
                    percentVal /= 100.0;
                    IAfamPropertyValue val = comp.GetPropertyByName(name);
                    if (val != null && val.VType != AfamValueType.AFAM_UNDEF && val.ValueSI != FEMPTY)
                    {
                        double bp = val.ValueSI;
                        if(prop.Property.UnitDimensionName == "Temperature")
                        {
                            bp += 273.15;
                        }
                        adjustedVal += percentVal * bp;
                    }
                    factor += percentVal;
                }

                if (factor != 0)
                {
                    adjustedVal /= factor;

                    int outPropIndex = _refsysOutputTable.Properties.IndexOf(prop);
                    // For example, a cell of 0.80 with f 0.25 and a pure average of 0.72 gives
                    // (0.80 - 0.18) / 0.75 = 0.8267.
                    if (System.Math.Abs(1 - factor) < 0.001)
                    {
                        if (prop.Property.UnitDimensionName == "Temperature" && adjustedVal != FEMPTY)
                        {
                            adjustedVal -= 273.15;
                        }
                        _refsysOutputTable[cutIndex, outPropIndex].SetValueSI(adjustedVal, false);
                    }
                    else
                    {
                        if (prop.Property.UnitDimensionName == "Temperature")
                        {
                            double val = _refsysOutputTable[cutIndex, outPropIndex].ValueSI;
                            // An empty cell is left empty. A result outside LowerLimit..UpperLimit
                            // is discarded, so the cell keeps its recut value.
                            if (val != FEMPTY)
                            {
                                val += 273.15;

                                double finalVal = FEMPTY;
                                if (adjustedVal == FEMPTY)
                                {
                                    finalVal = val / (1 - factor);
                                }
                                else
                                {
                                    finalVal = (val - adjustedVal * factor) / (1 - factor);
                                }

                                finalVal -= 273.15;

                                if (finalVal >= prop.Property.LowerLimit && finalVal <= prop.Property.UpperLimit)
                                {
                                    _refsysOutputTable[cutIndex, outPropIndex].SetValueSI(finalVal, false);
                                }

                            }
                        }
                        else
                        {
                            double val = _refsysOutputTable[cutIndex, outPropIndex].ValueSI;
                            if (val != FEMPTY)
                            {
                                double finalVal = FEMPTY;
                                if (adjustedVal == FEMPTY)
                                {
                                    finalVal = val / (1 - factor);
                                }
                                else
                                {
                                    finalVal = (val - adjustedVal * factor) / (1 - factor);
                                }

                                if (finalVal >= prop.Property.LowerLimit && finalVal <= prop.Property.UpperLimit)
                                {
                                    _refsysOutputTable[cutIndex, outPropIndex].SetValueSI(finalVal, false);
                                }
                            }
                        }
                    }
                }
            }   
        }

        /// <summary>
        /// Same correction as PureRefsysAdjustByVol, but weighted by the pure components'
        /// MassComposition fractions.
        /// </summary>
        private void PureRefsysAdjustByMass(string name, AfamPropertiesForCutsTable table)
        {
            var props = _refsysOutputTable.Properties.PropertyInstancesForProperty(name);
            if (props.Count() < 1)
                return;
            var prop = props.First();

            foreach (IAfamCutDescription cut in table.Cuts.Cuts)
            {
                if (cut.UpperTemperature.ValueSI > 250)
                {
                    return;
                }
                double adjustedVal = 0;
                double factor = 0;
                int cutIndex = table.Cuts.IndexOf(cut);
                foreach (IAfamPropertyInstance pure in table.Properties.PropertyInstancesForProperty("MassComposition"))
                {
                    int pureIndex = table.Properties.IndexOf(pure);
                    string afamName = pure.Parameter.StringValue;
                    IAfamComponent comp = AfamComponentList.GetTable().FindComponent(afamName);
                    double percentVal = table[cutIndex, pureIndex].ValueSI;
                    percentVal /= 100.0;
                    IAfamPropertyValue val = comp.GetPropertyByName(name);
                    if(val != null && val.VType != AfamValueType.AFAM_UNDEF && val.ValueSI != FEMPTY)
                    {
                        double bp = val.ValueSI;
                        if (prop.Property.UnitDimensionName == "Temperature")
                        {
                            bp += 273.15;
                        }
                        adjustedVal += percentVal * bp;
                    }
                    factor += percentVal;
                }

                if (factor != 0)
                {
                    adjustedVal /= factor;

                    int outPropIndex = _refsysOutputTable.Properties.IndexOf(prop);
                    if (System.Math.Abs(1 - factor) < 0.001)
                    {
                        if (prop.Property.UnitDimensionName == "Temperature" && adjustedVal != FEMPTY)
                        {
                            adjustedVal -= 273.15;
                        }
                        _refsysOutputTable[cutIndex, outPropIndex].SetValueSI(adjustedVal, false);
                    }
                    else
                    {
                        if (prop.Property.UnitDimensionName == "Temperature")
                        {
                            double val = _refsysOutputTable[cutIndex, outPropIndex].ValueSI;
                            if (val != FEMPTY)
                            {
                                val += 273.15;

                                double finalVal = FEMPTY;
                                if (adjustedVal == FEMPTY)
                                {
                                    finalVal = val / (1 - factor);
                                }
                                else
                                {
                                    finalVal = (val - adjustedVal * factor) / (1 - factor);
                                }

                                finalVal -= 273.15;

                                if (finalVal >= prop.Property.LowerLimit && finalVal <= prop.Property.UpperLimit)
                                {
                                    _refsysOutputTable[cutIndex, outPropIndex].SetValueSI(finalVal, false);
                                }

                            }
                        }
                        else
                        {
                            double val = _refsysOutputTable[cutIndex, outPropIndex].ValueSI;
                            if (val != FEMPTY)
                            {
                                double finalVal = FEMPTY;
                                if (adjustedVal == FEMPTY)
                                {
                                    finalVal = val / (1 - factor);
                                }
                                else
                                {
                                    finalVal = (val - adjustedVal * factor) / (1 - factor);
                                }

                                if (finalVal >= prop.Property.LowerLimit && finalVal <= prop.Property.UpperLimit)
                                {
                                    _refsysOutputTable[cutIndex, outPropIndex].SetValueSI(finalVal, false);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Corrects MolecularWeight using mole fractions. When the pure share is within 0.001 of 1,
        /// the cell becomes the pure average. Otherwise the pure share is removed, and a negative
        /// result falls back to the pure average. For example, a cell of 80 with f 0.5 and a pure
        /// average of 100 gives (80 - 50) / 0.5 = 60; a pure average of 200 gives -40, so 200 is
        /// stored.
        /// </summary>
        private void PureRefsysAdjustMW(AfamPropertiesForCutsTable table)
        {
            foreach (IAfamCutDescription cut in table.Cuts.Cuts)
            {
                if (cut.UpperTemperature.ValueSI > 250)
                {
                    return;
                }
                double adjustedVal = 0;
                double factor = 0;
                int cutIndex = table.Cuts.IndexOf(cut);
                foreach (IAfamPropertyInstance pure in table.Properties.PropertyInstancesForProperty("MoleComposition"))
                {
                    int pureIndex = table.Properties.IndexOf(pure);
                    string afamName = pure.Parameter.StringValue;
                    IAfamComponent comp = AfamComponentList.GetTable().FindComponent(afamName);
                    double percentVal = table[cutIndex, pureIndex].ValueSI;
                    percentVal /= 100.0;
                    // Every pure component is assumed to have a MolecularWeight value; no empty
                    // check is made here.
                    double prop = comp.GetPropertyByName("MolecularWeight").ValueSI;
                    adjustedVal += percentVal * prop;
                    factor += percentVal;
                }

                if (factor != 0)
                {
                    adjustedVal /= factor;                    
                    // Requires a MolecularWeight instance in the output table; First throws
                    // otherwise.
                    int outPropIndex = _refsysOutputTable.Properties.IndexOf(
                        _refsysOutputTable.Properties.PropertyInstancesForProperty("MolecularWeight").First());

                    if (System.Math.Abs(1 - factor) < 0.001)
                    {
                        _refsysOutputTable[cutIndex, outPropIndex].SetValueSI(adjustedVal, false);
                    }
                    else
                    {
                        double finalVal = (_refsysOutputTable[cutIndex, outPropIndex].ValueSI - adjustedVal * factor) / (1 - factor);
                        if (finalVal < 0)
                        {
                            _refsysOutputTable[cutIndex, outPropIndex].SetValueSI(adjustedVal, false);
                        }
                        else
                        {
                            _refsysOutputTable[cutIndex, outPropIndex].SetValueSI(finalVal, false);
                        }                        
                    }
                }
            }
        }

        /// <summary>
        /// Like the volume correction, but each value is converted to the calculator's index scale
        /// before blending and converted back afterwards. When no pure component has a value, the
        /// pure average becomes the empty marker, and removing the pure share reduces to index / (1
        /// - f).
        /// </summary>
        private void PureRefsysAdjustByIndex(string name, AfamPropertiesForCutsTable table)
        {
            var props = _refsysOutputTable.Properties.PropertyInstancesForProperty(name);
            if (props.Count() < 1)
                return;
            IAfamPropertyInstance prop = props.First();
            IAfamCalculateAssay calculation = _case.Calculator();

            foreach (IAfamCutDescription cut in table.Cuts.Cuts)
            {
                if (cut.UpperTemperature.ValueSI > 250)
                {
                    return;
                }
                double adjustedVal = 0;
                double factor = 0;
                int cutIndex = table.Cuts.IndexOf(cut);
                bool hasVal = false;
                foreach (IAfamPropertyInstance pure in table.Properties.PropertyInstancesForProperty("VolumeComposition"))
                {
                    int pureIndex = table.Properties.IndexOf(pure);
                    string afamName = pure.Parameter.StringValue;
                    IAfamComponent comp = AfamComponentList.GetTable().FindComponent(afamName);
                    double percentVal = table[cutIndex, pureIndex].ValueSI;
                    percentVal /= 100.0;
                    IAfamPropertyValue val = comp.GetPropertyByName(name);
                    if (val != null && val.VType != AfamValueType.AFAM_UNDEF && val.ValueSI != FEMPTY)
                    {
                        hasVal = true;
                        double dval = val.ValueSI;
                        double indexVal = calculation.ConvertToIndex(dval, name);
                        adjustedVal += percentVal * indexVal;
                    }
                    factor += percentVal;
                }

                if (factor != 0)
                {
                    if (hasVal)
                    {
                        adjustedVal /= factor;
                    }
                    else
                    {
                        adjustedVal = FEMPTY;
                    }

                    int outPropIndex = _refsysOutputTable.Properties.IndexOf(prop);

                    if (System.Math.Abs(1 - factor) < 0.001)
                    {
                        adjustedVal = calculation.ConvertFromIndex(adjustedVal, name);
                        _refsysOutputTable[cutIndex, outPropIndex].SetValueSI(adjustedVal, false);
                    }
                    else
                    {
                        double val = _refsysOutputTable[cutIndex, outPropIndex].ValueSI;
                        if (val != FEMPTY)
                        {

                            double indexVal = calculation.ConvertToIndex(val, name);
                            double finalVal = FEMPTY;
                            if (adjustedVal == FEMPTY)
                            {
                                finalVal = indexVal / (1 - factor);
                            }
                            else
                            {
                                finalVal = (indexVal - adjustedVal * factor) / (1 - factor);
                            }
                            finalVal = calculation.ConvertFromIndex(finalVal, name);

                            if (finalVal >= prop.Property.LowerLimit && finalVal <= prop.Property.UpperLimit)
                            {
                                _refsysOutputTable[cutIndex, outPropIndex].SetValueSI(finalVal, false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each property in the global "User Defined" group that the output table has, picks
        /// the composition column from the blending method: mass by default, volume for
        /// VolumeBlend, mole for MoleBlend. Pure values come from the case's PureUserValues, keyed
        /// by property name and then by component display name. Fractions are normalized by the
        /// total pure fraction and passed to one of five blend rules chosen by MixingEquation.
        /// </summary>
        private void AdjustUserProperties(AfamPropertiesForCutsTable table)
        {
            IAfamPropertyGroup group = AfamPropertyList.GetTable().GroupList.Find("User Defined");
            if (group == null)
            {
                return;
            }

            foreach (IAfamProperty prop in group.Properties)
            {
                string propName = prop.Name;
                if (_refsysOutputTable.Properties.PropertyInstancesForProperty(propName).Count() == 0)
                {
                    continue;
                }

                IAfamPropertyInstance propInst = _refsysOutputTable.Properties.PropertyInstancesForProperty(propName).First();
                string compositionPropName = "MassComposition";
                if (propInst.Property.BlendingMethod == "VolumeBlend")
                {
                    compositionPropName = "VolumeComposition";
                }
                if (propInst.Property.BlendingMethod == "MoleBlend")
                {
                    compositionPropName = "MoleComposition";
                }

                foreach (IAfamCutDescription cut in table.Cuts.Cuts)
                {
                    // Unlike the other corrections, this one only ends the current property's loop
                    // at the first cut above 250 SI, then moves on to the next user property.
                    if (cut.UpperTemperature.ValueSI > 250)
                    {
                        break;
                    }

                    double val = 0;
                    double factor = 0;
                    double percentTotal = 0;
                    int cutIndex = table.Cuts.IndexOf(cut);
                    List<double> massFracs = new List<double>();
                    List<double> propVal = new List<double>();

                    foreach (IAfamPropertyInstance pure in table.Properties.PropertyInstancesForProperty(compositionPropName))
                    {
                        int pureIndex = table.Properties.IndexOf(pure);
                        string afamName = pure.Parameter.StringValue;
                        IAfamComponent comp = AfamComponentList.GetTable().FindComponent(afamName);
                        double percentVal = table[cutIndex, pureIndex].ValueSI;
                        percentVal /= 100.0;
                        // Components without a stored value, or whose stored value is the empty
                        // marker for that matter, still enter the fraction list. Missing ones
                        // enter with an empty value, but only components with a real value add to
                        // percentTotal.
                        if (PureUserValues.ContainsKey(propName) && PureUserValues[propName].ContainsKey(comp.HysysDisplayName))
                        {
                            double tmpVal = PureUserValues[propName][comp.HysysDisplayName];
                            if (tmpVal != FEMPTY)
                            {
                                propVal.Add(tmpVal);
                                massFracs.Add(percentVal);
                                percentTotal += percentVal;
                            }
                        }
                        else
                        {
                            massFracs.Add(percentVal);
                            propVal.Add(FEMPTY);
                        }
                        factor += percentVal;
                    }

                    if (factor != 0)
                    {
                        for (int i = 0; i < massFracs.Count; i++)
                        {
                            massFracs[i] = massFracs[i] / factor;
                        }
                    }

                    bool useEmpty = prop.UseEmpty == 1;
                    // Any MixingEquation other than 1 to 5 leaves val at 0.
                    switch (prop.MixingEquation)
                    {
                        case 1:
                            val = _case.Calculator().BlendUserRuleA(propVal.ToArray(), massFracs.ToArray(), 0, prop.MixingParams, useEmpty);
                            break;
                        case 2:
                            val = _case.Calculator().BlendUserRuleB(propVal.ToArray(), massFracs.ToArray(), 0, prop.MixingParams, useEmpty);
                            break;
                        case 3:
                            val = _case.Calculator().BlendUserRuleC(propVal.ToArray(), massFracs.ToArray(), 0, prop.MixingParams, useEmpty);
                            break;
                        case 4:
                            val = _case.Calculator().BlendUserRuleD(propVal.ToArray(), massFracs.ToArray(), 0, prop.MixingParams, useEmpty);
                            break;
                        case 5:
                            val = _case.Calculator().BlendUserRuleE(propVal.ToArray(), massFracs.ToArray(), 0, prop.MixingParams, useEmpty);
                            break;
                        default:
                            break;
                    }

                    int outPropIndex = _refsysOutputTable.Properties.IndexOf(propInst);
                    // When the pure share is within 0.001 of 1, the blended value is stored, or
                    // the empty marker if no pure component had a value. Otherwise the calculator
                    // removes the pure share from a non-empty cell, and an empty cell stays empty.
                    if (System.Math.Abs(1 - factor) < 0.001)
                    {
                        if (percentTotal == 0)
                        {
                            val = FEMPTY;
                        }
                        _refsysOutputTable[cutIndex, outPropIndex].SetValueSI(val, false);
                    }
                    else
                    {
                        double val2 = _refsysOutputTable[cutIndex, outPropIndex].ValueSI;
                        double finalVal = FEMPTY;
                        if (val2 != FEMPTY)
                            finalVal = _case.Calculator().AdjustUserProperty(prop, val2, val, percentTotal, factor);
                        _refsysOutputTable[cutIndex, outPropIndex].SetValueSI(finalVal, false);
                    }
                }
            }
        }

        /// <summary>
        /// Corrects one KinematicViscosity instance, whose parameter's ValueSI is the viscosity
        /// temperature. Each pure component's viscosity index at that temperature comes from the
        /// calculator and is blended by volume fraction. The share is removed on the index scale
        /// and converted back.
        /// </summary>
        private void PureRefsysAdjustByVisc(IAfamPropertyInstance outPropInst, AfamPropertiesForCutsTable table)
        {
            double temp = outPropInst.Parameter.ValueSI;
            IAfamCalculateAssay calculation = _case.Calculator();

            foreach (IAfamCutDescription cut in table.Cuts.Cuts)
            {
                if (cut.UpperTemperature.ValueSI > 250)
                {
                    return;
                }
                double adjustedVal = 0;
                double factor = 0;
                int cutIndex = table.Cuts.IndexOf(cut);
                bool hasVal = false;
                foreach (IAfamPropertyInstance pure in table.Properties.PropertyInstancesForProperty("VolumeComposition"))
                {
                    int pureIndex = table.Properties.IndexOf(pure);
                    string afamName = pure.Parameter.StringValue;
                    IAfamComponent comp = AfamComponentList.GetTable().FindComponent(afamName);
                    double percentVal = table[cutIndex, pureIndex].ValueSI;
                    percentVal /= 100.0;

                    double vLogVal = _case.Calculator().GetCompViscIdx(comp, temp);
                    if (vLogVal != FEMPTY)
                    {
                        hasVal = true;
                        adjustedVal += percentVal * vLogVal;
                    }

                    factor += percentVal;
                }

                if (factor != 0)
                {
                    if (hasVal)
                    {
                        adjustedVal /= factor;
                    }
                    else
                    {
                        adjustedVal = FEMPTY;
                    }

                    int outPropIndex = _refsysOutputTable.Properties.IndexOf(outPropInst);
                    if (System.Math.Abs(1 - factor) < 0.001)
                    {
                        adjustedVal = calculation.ConvertFromIndex(adjustedVal, outPropInst.Property.Name);
                        _refsysOutputTable[cutIndex, outPropIndex].SetValueSI(adjustedVal, false);
                    }
                    else
                    {
                        double val = _refsysOutputTable[cutIndex, outPropIndex].ValueSI;
                        if (val != FEMPTY)
                        {
                            double indexVal = calculation.ConvertToIndex(val, outPropInst.Property.Name);

                            double finalVal = FEMPTY;
                            if (adjustedVal == FEMPTY)
                            {
                                finalVal = indexVal / (1 - factor);
                            }
                            else
                            {
                                finalVal = (indexVal - adjustedVal * factor) / (1 - factor);
                            }
                            
                            // An index result above 4.35 is skipped and leaves the cell unchanged.
                            // A converted result of 0.2 or less is replaced by the empty marker
                            // before the limit check.
                            if (finalVal > 4.35)
                            {
                                continue;
                            }
                            finalVal = calculation.ConvertFromIndex(finalVal, outPropInst.Property.Name);
                            if (finalVal<= 0.2)
                            {
                                finalVal = FEMPTY;
                            }

                            if (finalVal >= outPropInst.Property.LowerLimit && finalVal <= outPropInst.Property.UpperLimit)
                            {
                                _refsysOutputTable[cutIndex, outPropIndex].SetValueSI(finalVal, false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sums the non-negative CutYieldByMol values and the non-negative pure amounts, then
        /// scales both by 100 / total. For example, yields 50 and 30 with one pure amount of 10
        /// give a total of 90, so they become 55.56, 33.33 and 11.11, which sum to 100.
        /// </summary>
        private void NormalizePropertyTable()
        {
            IAfamPropertyInstance propInst = _refsysOutputTable.Properties.PropertyInstancesForProperty("CutYieldByMol").First();
            double total = 0;
            foreach (IAfamCutDescription cut in _refsysOutputTable.Cuts.Cuts)
            {
                if(_refsysOutputTable[cut, propInst] != null && _refsysOutputTable[cut, propInst].VType != AfamValueType.AFAM_UNDEF)
                {
                    if (_refsysOutputTable[cut, propInst].ValueSI >= 0)
                    {
                        total += _refsysOutputTable[cut, propInst].ValueSI;
                    }
                }
            }

            foreach (double val in _refsysPurePropertyComp.Values)
            {
                if (val >= 0)
                {
                    total += val;
                }
            }

            
            foreach (IAfamCutDescription cut in _refsysOutputTable.Cuts.Cuts)
            {
                _refsysOutputTable[cut, propInst].ValueSI *= 100 / total;
            }
            
            foreach (string afamName in _refsysPurePropertyComp.Keys.ToList())
            {
                _refsysPurePropertyComp[afamName] *= 100 / total;
            }
        }

        /// <summary>
        /// Rebuilds the refsys cuts and picks the raw-data source the same way as
        /// OverWriteMicroCuts, falling back to MergedRawData. The calculator then recuts the
        /// overwrite data into the refsys table.
        /// </summary>
        public void RecutOverwritePropertyTable()
        {
            GenerateRefSYSCuts();
            IAfamPropertiesForCutsTable table = null;
            if (OverWriteType == 1)
            {
                table = MergedRawData;
            }
            else if (OverWriteType == 2)
            {
                table = namedRawDataCuts["InputByCSV"];
            }
            if (table == null)
            {
                table = MergedRawData;
            }
            _case.Calculator().RecutOverWrite(this, table);
        }

        /// <summary>
        /// Never returns null: a missing map is replaced by an empty one.
        /// </summary>
        public Dictionary<string, double> PureRefsysCompProps
        {
            get
            {
                if(_refsysPurePropertyComp == null)
                {
                    _refsysPurePropertyComp = new Dictionary<string, double>();
                }
                return _refsysPurePropertyComp;
            }

            set
            {
                _refsysPurePropertyComp = value;
            }
        }

        /// <summary>
        /// True only when CCStatus is up to date and the overwrite type is above 0. Both Save and
        /// the CSV recut path use it to decide whether the original snapshots matter.
        /// </summary>
        public bool IsFromRawCSV()
        {
            bool isCSV = false;
            if (_desc.CCStatus == AfamAssayStatus.AFAM_ASSAYSTATUS_UPTODATE)
            {
                isCSV = (_overWriteType > 0);
            }
            return isCSV;
        }

        /// <summary>
        /// Collects the names of user-defined properties, first from the micro cuts and then from
        /// the refsys table, without duplicates. Reading MicroCuts may build the micro table.
        /// </summary>
        public List<string> UserProperties()
        {
            List<string> userPropNames = new List<string>();
            foreach (IAfamPropertyInstance propInst in MicroCuts.Properties.PropertyInstances)
            {
                if (propInst.Property.GroupName == "User Defined")
                {
                    userPropNames.Add(propInst.Property.Name);
                }
            }
            foreach (IAfamPropertyInstance propInst in RefSYSPropertyTable.Properties.PropertyInstances)
            {
                if (propInst.Property.GroupName == "User Defined" && (!userPropNames.Contains(propInst.Property.Name)))
                {
                    userPropNames.Add(propInst.Property.Name);
                }
            }

            return userPropNames;
        }

        /// <summary>
        /// Asks the calculator to populate its tables. In the DLL run mode it snapshots the output
        /// table and pure amounts as originals and refits them without normal boiling points.
        /// Success sets the overwrite type to 3 and marks the assay up to date, so IsFromRawCSV
        /// holds afterwards and a later refsys recut takes the CSV path. Failure marks the active
        /// status outdated and returns false.
        /// </summary>
        public bool SpiralRefit()
        {
            bool result = _case.Calculator().PopulateSpiralTables(this);

            if (result)
            {
                if (_case.GetAFAMRunMode() == (int)RunMode.RUNMODE_AAMDLL)
                {
                    // Save the previous results.
                    _refsysOutputTableOriginal = new AfamPropertiesForCutsTable(_refsysOutputTable, this);
                    _refsysPurePropertyCompOriginal = new Dictionary<string, double>();
                    foreach (KeyValuePair<string, double> pair in _refsysPurePropertyComp)
                    {
                        _refsysPurePropertyCompOriginal.Add(pair.Key, pair.Value);
                    }

                    // perform refitting based on these results.
                    result = RecutRefsysTableCSV(false);
                }
            }

            if (!result)
            {
                _desc.Status = AfamAssayStatus.AFAM_ASSAYSTATUS_OUTDATE;
                if (MolecularCharacterization)
                {
                    _desc.MCStatus = AfamAssayStatus.AFAM_ASSAYSTATUS_OUTDATE;
                }
                else
                {
                    _desc.CCStatus = AfamAssayStatus.AFAM_ASSAYSTATUS_OUTDATE;
                }
                return false;
            }
            _overWriteType = 3;
            _desc.Status = AfamAssayStatus.AFAM_ASSAYSTATUS_UPTODATE;
            _desc.CCStatus = AfamAssayStatus.AFAM_ASSAYSTATUS_UPTODATE;
            _desc.MCStatus = AfamAssayStatus.AFAM_ASSAYSTATUS_REGRESSION;
            _desc.CharacterizationDate = DateTime.Now;
            _desc.CharacterizationDateAsString = _desc.CharacterizationDate.ToShortDateString();
            SetDirty(true);
            if(OnCharacterized != null) OnCharacterized(this, new EventArgs());
            RefreshSummaryAndBulk();
            return true;
        }

        /// <summary>
        /// A library assay that is not being edited, not molecular and already up to date in
        /// CCStatus returns true without doing anything. Otherwise regression is switched off for
        /// this run and restored to its previous setting after Characterize2 returns.
        /// </summary>
        public bool Characterize()
        {
            if( _isFromLibrary && !_isEditInput && !_bMolecularCharacterization && _desc.CCStatus == AfamAssayStatus.AFAM_ASSAYSTATUS_UPTODATE )
            {
                return true;
            }

            bool bkup_reg = MolChar.EnableRegression;
            MolChar.EnableRegression = false;
            bool result = Characterize2();
            MolChar.EnableRegression = bkup_reg;

            return result;
        }

        //  Generate Segment Profile based on assay data
        public bool GenerateSegmentProfile(Dictionary<string, string> advClassesUserSelectedList)
        {
            return _case.Calculator().RefreshMCSegmentProfile(this, advClassesUserSelectedList);
        }

        // Auto, progressive identification of Segment Profile based assay data starts with Paraffin
        public bool IDSegmentProfile(Dictionary<string, string> advClassesFoundList)
        {
            return _case.Calculator().IDMCSegmentProfile(this, advClassesFoundList);
        }

        /// <summary>
        /// Only while input editing is on, each existing result table is detached and its cuts and
        /// property list are stashed. The Create methods merge them into new tables. Without input
        /// editing the tables stay in place.
        /// </summary>
        private void PreparePreviousResultsTables()
        {
            if (_characterizationTable != null && _isEditInput)
            {
                _characterizationTable_previousCutSets = _characterizationTable.Cuts;
                _characterizationTable_previousPropertyInstanceList = _characterizationTable.Properties;
                _characterizationTable = null;
            }
            if (_characterizedComponents != null && _isEditInput)
            {
                _characterizedComponents_previousCutSets = _characterizedComponents.Cuts;
                _characterizedComponents_previousPropertyInstanceList = _characterizedComponents.Properties;
                _characterizedComponents = null;
            }
            if (_characterizedDistillation != null && _isEditInput)
            {
                _characterizedDistillation_previousCutSets = _characterizedDistillation.Cuts;
                _characterizedDistillation_previousPropertyInstanceList = _characterizedDistillation.Properties;
                _characterizedDistillation = null;
            }

        }

        public bool Characterize2()
        {
            // Runs before anything else, so every result table is rebuilt and picks up the stashed
            // cuts and properties.
            PreparePreviousResultsTables();

            bool result = false;
            if (_isBackBlend)
            {
                // In back-blend mode only the fixed micro cuts are rebuilt, and the result is
                // whatever the back-blend object reports.
                GenerateMicroCuts();
                result = _backblend.isBlendedAssay();
            }
            else
            {
                // The overwrite path for non-molecular assays builds refsys cuts, copies micro
                // cuts from raw data, and characterizes by overwrite. It then snapshots the output
                // table, pure amounts and refsys object as the originals that a later CSV refit
                // compares against.
                if (!_bMolecularCharacterization && 0 < _overWriteType)
                {
                    GenerateRefSYSCuts();

                    OverWriteMicroCuts();

                    result = _case.Calculator().CharacterizeAssayOverWrite(this);

                    // Save the previous results.
                    _refsysOutputTableOriginal = new AfamPropertiesForCutsTable(_refsysOutputTable, this);
                    _refsysPurePropertyCompOriginal = new Dictionary<string, double>();
                    foreach (KeyValuePair<string, double> pair in _refsysPurePropertyComp)
                    {
                        _refsysPurePropertyCompOriginal.Add(pair.Key, pair.Value);
                    }

                    if (_refsysObject != null)
                    {
                        _refsysFPOriginal = new AfamAssayRefsys(_refsysObject);
                    }
                }
                else
                {
                    
                    AfamPropertiesForCutsTable backupMergedRawData = null;
                    AfamPropertiesForCutsTable backupComponentData = null;
                    AfamPropertiesForCutsTable backupDistData = null;
                    List<AfamPropertiesForCutsTable> backupLibraryAdjustedData = null;

                    // For a library assay that is not being edited, copies the current raw tables
                    // first. ReAssembleRawData then writes the original raw values back into them
                    // from the stored differences, so the calculator runs on the reassembled data.
                    if (_isFromLibrary && !_isEditInput)
                    {
                        backupMergedRawData = new AfamPropertiesForCutsTable(MergedRawData as AfamPropertiesForCutsTable, this, _case);
                        backupComponentData = new AfamPropertiesForCutsTable(ComponentData as AfamPropertiesForCutsTable, this, _case);
                        backupDistData = new AfamPropertiesForCutsTable(DistillationData as AfamPropertiesForCutsTable, this, _case);
                        backupLibraryAdjustedData = ReAssembleRawData();
                    }

                    GenerateMicroCuts();
                    result = _case.Calculator().CharacterizeAssay(this);

                    // Temporarily reassemble and store some of the lib data repeated characterization
                    // We need to use the original library data
                    if (_isFromLibrary && !_isEditInput && backupMergedRawData != null)
                    {
                        // Restores the copied raw tables and clears errors. The reassembled tables
                        // are passed to HideRawDataAdjustedTable, which stores fresh differences
                        // against the new results.
                        MergedRawData.Reset();
                        MergedRawData.MergeAndOverwrite(backupMergedRawData);
                        ComponentData.Reset();
                        ComponentData.MergeAndOverwrite(backupComponentData);
                        DistillationData.Reset();
                        DistillationData.MergeAndOverwrite(backupDistData);

                        ClearErrors();

                        if (backupLibraryAdjustedData != null)
                        {
                            HideRawDataAdjustedTable(backupLibraryAdjustedData[0], backupLibraryAdjustedData[1], backupLibraryAdjustedData[2]);
                        }
                    }
                }
            }

            // Failure marks Status outdated, along with MCStatus or CCStatus depending on the
            // molecular flag. Success marks the active one up to date, sets the other to
            // REGRESSION, and stamps the characterization date.
            if (!result)
            {
                _desc.Status = AfamAssayStatus.AFAM_ASSAYSTATUS_OUTDATE;
                if (MolecularCharacterization)
                {
                    _desc.MCStatus = AfamAssayStatus.AFAM_ASSAYSTATUS_OUTDATE;
                }
                else
                {
                    _desc.CCStatus = AfamAssayStatus.AFAM_ASSAYSTATUS_OUTDATE;
                }
            }
            else
            {
                _desc.Status = AfamAssayStatus.AFAM_ASSAYSTATUS_UPTODATE;
                if (MolecularCharacterization)
                {
                    _desc.MCStatus = AfamAssayStatus.AFAM_ASSAYSTATUS_UPTODATE;
                    _desc.CCStatus = AfamAssayStatus.AFAM_ASSAYSTATUS_REGRESSION;
                }
                else
                {
                    _desc.CCStatus = AfamAssayStatus.AFAM_ASSAYSTATUS_UPTODATE;
                    _desc.MCStatus = AfamAssayStatus.AFAM_ASSAYSTATUS_REGRESSION;
                }
                _desc.CharacterizationDate = DateTime.Now;
                _desc.CharacterizationDateAsString = _desc.CharacterizationDate.ToShortDateString();
            }
            // For a molecular library assay that is not being edited, input editing is switched on
            // only around RefreshSummaryAndBulk and switched off again.
            if (MolecularCharacterization && !_isEditInput && _isFromLibrary)
            {
                _isEditInput = true;
                RefreshSummaryAndBulk();
                _isEditInput = false;
            }
            else
            {
                RefreshSummaryAndBulk();
            }
            
            // SetDirty(true) raises AssayChanged as a Characterized change, before OnCharacterized
            // fires.
            SetDirty (true);

            if (OnCharacterized != null)
                OnCharacterized.Invoke(this, new EventArgs());

            return result;
        }

        /// <summary>
        /// Takes results from another, already characterized assay instead of running the
        /// calculator. A source with REGRESSION or DELTA status only has that status copied.
        /// Otherwise its errors are added, extra micro-cut property instances are appended, the
        /// result tables are rebuilt, and every cell is copied by index. Status, boiling points and
        /// molecular mass fractions follow the source's status. The method returns true on every
        /// path.
        /// </summary>
        public bool CopyCharacterized(AfamAssay other)
        {
            // Same early exit as Characterize: a library assay that is not being edited and not
            // molecular is left untouched.
            if (_isFromLibrary && !_isEditInput && !_bMolecularCharacterization)
            {
                return true;
            }

            if (other._desc.Status == AfamAssayStatus.AFAM_ASSAYSTATUS_REGRESSION || other._desc.Status == AfamAssayStatus.AFAM_ASSAYSTATUS_DELTA)
            {
                _desc.Status = other._desc.Status;
                return true;
            }

            if (other._errorMessages != null)
            {
                foreach (string s in other._errorMessages)
                {
                    AddError(s);
                }
            }

            AfamPropertiesForCutsTable backupMergedRawData = null;
            List<AfamPropertiesForCutsTable> backupLibraryAdjustedData = null;

            if (_isFromLibrary && !_isEditInput)
            {
                backupMergedRawData = new AfamPropertiesForCutsTable(MergedRawData as AfamPropertiesForCutsTable, this, _case);
                backupLibraryAdjustedData = ReAssembleRawData();
            }

            GenerateMicroCuts();
            
            // Make a copy of any User properties to our table.
            if (other.MicroCuts.Properties.PropertyInstances.Count() > MicroCuts.Properties.PropertyInstances.Count())
            {
                for( int i = MicroCuts.Properties.PropertyInstances.Count(); i < other.MicroCuts.Properties.PropertyInstances.Count();i++)
                {
                    IAfamPropertyInstance src = other.MicroCuts.Properties.PropertyInstances.ElementAt(i);
                    IAfamPropertyInstance p = MicroCuts.Properties.CreatePropertyInstance(src.Property.Name);
                    if (p.Property.ParameterType == AfamValueType.AFAM_STRING && src.Parameter != null && src.Parameter.VType == AfamValueType.AFAM_STRING)
                    {
                        p.Parameter.StringValue = src.Parameter.StringValue;
                    }
                    if (p.Property.ParameterType == AfamValueType.AFAM_INT && src.Parameter != null && src.Parameter.VType == AfamValueType.AFAM_INT)
                    {
                        p.Parameter.ValueSI = src.Parameter.ValueSI;
                    }
                }
            }
            PreparePreviousResultsTables();

            CreateCharacterizationTable();
            CreateCharacterizedComponents();
            CreateCharacterizedDistillation();

            // Copying is by position, so it relies on both assays' tables having the same cut and
            // property order. CopyPropertiesTable only walks this table's dimensions.
            CopyPropertiesTable(_microTable, other._microTable);
            CopyPropertiesTable(_characterizationTable, other._characterizationTable);
            CopyPropertiesTable(_characterizedComponents, other._characterizedComponents);
            CopyPropertiesTable(_characterizedDistillation, other._characterizedDistillation);

            if (other._desc.Status == AfamAssayStatus.AFAM_ASSAYSTATUS_OUTDATE)
            {
                _desc.Status = AfamAssayStatus.AFAM_ASSAYSTATUS_OUTDATE;
                if (MolecularCharacterization)
                {
                    _desc.MCStatus = AfamAssayStatus.AFAM_ASSAYSTATUS_OUTDATE;
                }
                else
                {
                    _desc.CCStatus = AfamAssayStatus.AFAM_ASSAYSTATUS_OUTDATE;
                }
            }
            else
            {
                // Boiling points are copied only when the source has defined values; otherwise the
                // existing ones are kept.
                if (other.InitialBoilingPoint.VType != AfamValueType.AFAM_UNDEF)
                {
                    InitialBoilingPoint.ValueSI = other.InitialBoilingPoint.ValueSI;
                }
                if (other.FinalBoilingPoint.VType != AfamValueType.AFAM_UNDEF)
                {
                    FinalBoilingPoint.ValueSI = other.FinalBoilingPoint.ValueSI;
                }
                _desc.Status = AfamAssayStatus.AFAM_ASSAYSTATUS_UPTODATE;
                if (MolecularCharacterization)
                {
                    _desc.MCStatus = AfamAssayStatus.AFAM_ASSAYSTATUS_UPTODATE;
                    _desc.CCStatus = AfamAssayStatus.AFAM_ASSAYSTATUS_REGRESSION;
                    _molChar.MassFrac = new double[other._molChar.MassFrac.Count()];
                    for( int i = 0;i< _molChar.MassFrac.Count(); i++)
                    {
                        _molChar.MassFrac[i] = other._molChar.MassFrac[i];
                    }
                }
                else
                {
                    _desc.CCStatus = AfamAssayStatus.AFAM_ASSAYSTATUS_UPTODATE;
                    _desc.MCStatus = AfamAssayStatus.AFAM_ASSAYSTATUS_REGRESSION;
                }
                _desc.CharacterizationDate = DateTime.Now;
                _desc.CharacterizationDateAsString = _desc.CharacterizationDate.ToShortDateString();
                RefreshSummaryAndBulk();
            }
            if (_isFromLibrary && !_isEditInput && backupMergedRawData != null)
            {
                MergedRawData.Reset();
                MergedRawData.MergeAndOverwrite(backupMergedRawData);

                ClearErrors();

                if (backupLibraryAdjustedData != null)
                {
                    HideRawDataAdjustedTable(backupLibraryAdjustedData[0], backupLibraryAdjustedData[1], backupLibraryAdjustedData[2]);
                }
            }
            return true;
        }

        /// <summary>
        /// Copies values cell by cell, by row and column index, over this table's dimensions. A
        /// null source cell clears the target cell, and an undefined one makes the target
        /// undefined. Otherwise the SI value is set, creating the target cell first if needed. Null
        /// tables, cut sets or property lists return without copying.
        /// </summary>
        public void CopyPropertiesTable(IAfamPropertiesForCutsTable table, IAfamPropertiesForCutsTable overwrite)
        {
            if (table == null || overwrite == null)
            {
                return;
            }

            if (table.Cuts == null || table.Cuts.Cuts == null)
            {
                return;
            }

            if (table.Properties == null || table.Properties.PropertyInstances == null)
            {
                return;
            }
            for (int i = 0; i < table.Cuts.Cuts.Count(); ++i)
            {
                for (int j = 0; j < table.Properties.PropertyInstances.Count(); ++j)
                {
                    IAfamPropertyValue overwriteValue = overwrite[i, j];
                    if (overwriteValue == null)
                    {
                        table[i, j] = null;
                    }
                    else
                    {
                        if (table[i, j] == null)
                            table.CreateAt(i, j);

                        if (overwriteValue.VType == AfamValueType.AFAM_UNDEF)
                            table[i, j].VType = AfamValueType.AFAM_UNDEF;
                        else
                            table[i, j].SetValueSI(overwriteValue.ValueSI, false);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds refsys cuts from this assay's own component list and recreates the source's
        /// named property instances with their parameters. Each one is registered by name, and its
        /// ID is taken from the source's ID map at the same enumeration position. Column i is
        /// copied for each instance, then any further source columns are copied by position, and
        /// finally the pure amounts.
        /// </summary>
        public void CopyRefsysData(AfamAssay other)
        {
            GenerateRefSYSCuts();

            _refsysPropIDs = new Dictionary<int, IAfamPropertyInstance>();
            _refsysPropNames = new Dictionary<string, IAfamPropertyInstance>();

            int i = 0;
            
            foreach (var pair in other._refsysPropNames)
            {
                IAfamPropertyInstance oPropInst = pair.Value;
                IAfamPropertyInstance propInst = _refsysOutputTable.Properties.CreatePropertyInstance(oPropInst.Property.Name);
                if (oPropInst.Parameter != null && oPropInst.Parameter.VType != AfamValueType.AFAM_UNDEF)
                {
                    switch (oPropInst.Parameter.VType)
                    {
                        case AfamValueType.AFAM_INT:
                        case AfamValueType.AFAM_DOUBLE:
                        case AfamValueType.AFAM_DATE:
                            propInst.Parameter.ValueSI = oPropInst.Parameter.ValueSI;
                            break;
                        case AfamValueType.AFAM_STRING:
                            propInst.Parameter.StringValue = oPropInst.Parameter.StringValue;
                            break;
                        default:
                            break;
                    }
                }
                _refsysPropNames.Add(pair.Key, propInst);
                // This pairs the i-th name entry with the i-th ID entry and the i-th table column.
                // For example, a source with three named properties and five columns fills columns
                // 0 to 2 here and columns 3 to 4 in the loop below.
                _refsysPropIDs.Add(other._refsysPropIDs.ElementAt(i).Key, propInst);
                for (int j = 0; j < _refsysOutputTable.Cuts.Cuts.Count(); j++)
                {
                    if (other._refsysOutputTable[j, i] != null)
                    {
                        var val = _refsysOutputTable.CreateAt(j, i);

                        if (other._refsysOutputTable[j, i].VType == AfamValueType.AFAM_UNDEF)
                        {
                            val.VType = AfamValueType.AFAM_UNDEF;
                        }
                        else
                        {
                            val.SetValueSI(other._refsysOutputTable[j, i].ValueSI, false);
                        }
                    }
                }
                i++;
            }

            // Copy remaining value.
            for (int j = i; j < other._refsysOutputTable.Properties.PropertyInstances.Count(); j++)
            {
                IAfamPropertyInstance inst = other.RefSYSPropertyTable.Properties.PropertyInstances.ElementAt(j);
                _refsysOutputTable.Properties.CreatePropertyInstance(inst.Property.Name);
                for (int ii = 0; ii < _refsysOutputTable.Cuts.Cuts.Count(); ii++)
                {
                    if (other._refsysOutputTable[ii, j] != null)
                    {
                        var val = _refsysOutputTable.CreateAt(ii, j);

                        if (other._refsysOutputTable[ii, j].VType == AfamValueType.AFAM_UNDEF)
                        {
                            val.VType = AfamValueType.AFAM_UNDEF;
                        }
                        else
                        {
                            val.SetValueSI(other._refsysOutputTable[ii, j].ValueSI, false);
                        }
                    }
                }
            }
            
            _refsysPurePropertyComp = new Dictionary<string, double>();
            foreach (KeyValuePair<string, double> pair in other._refsysPurePropertyComp)
            {
                _refsysPurePropertyComp.Add(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Tells the case summary table, if there is one, that this assay was characterized, then
        /// refreshes the description's bulk details.
        /// </summary>
        public void RefreshSummaryAndBulk()
        {
            AfamSummaryTable summaryTable = (AfamSummaryTable)_case.AssaySummaryTable;
            if (summaryTable != null)
            {
                summaryTable.AssayCharacterized(this);
            }
            _desc.UpdateBulkDetails(this);
        }

        /// <summary>
        /// Replaces this assay's entry in the case's RefCompMap, keyed by name, with the mole
        /// values whose keys end in "*", in dictionary order. For example, keys "A*", "B" and "C*"
        /// store the values for A* and C*. The three dictionaries are kept by reference.
        /// </summary>
        public void SetRefComp(Dictionary<string, double> mol, Dictionary<string, double> wt, Dictionary<string, double> bp)
        {
            if(_case.RefCompMap.ContainsKey(this.Name))
            {
                _case.RefCompMap.Remove(this.Name);
            }
            List<double> tmp = new List<double>();
            foreach (KeyValuePair<string, double> pair in mol)
            {
                if (pair.Key.EndsWith("*"))
                {
                    tmp.Add(pair.Value);
                }
            }
            _case.RefCompMap.Add(this.Name, tmp);

            _molFraction = mol;
            _wtFraction = wt;
            _boilingPoint = bp;
        }

        /// <summary>
        /// Ignores text already in the list. SetDirty(true) then raises a Characterized change and
        /// marks the case dirty, even for library assays.
        /// </summary>
        public void AddError(string errorString)
        {
            if (_errorMessages == null)
            {
                _errorMessages = new List<string>();
            }
            if( !_errorMessages.Contains(errorString) )
            {
                _errorMessages.Add(errorString);
            }
            
            SetDirty(true);
        }

        /// <summary>
        /// Goes through SetDirty(), so for a library assay that is not being edited the errors are
        /// cleared without any event.
        /// </summary>
        public void ClearErrors()
        {
            _errorMessages = null;
            SetDirty();
        }
        /// <summary>
        /// Yields lazily from the live list; a null list yields nothing.
        /// </summary>
        public IEnumerable<string> Errors
        {
            get
            {
                if (_errorMessages != null)
                {
                    foreach (string s in _errorMessages)
                    {
                        yield return s;
                    }
                }
            }
        }

        public Dictionary<string, double> CSVMolFraction
        {
            get => _molFraction;
            set => _molFraction = value;
        }

        public Dictionary<string, double> CSVMassFraction
        {
            get => _wtFraction;
            set => _wtFraction = value;
        }

        public Dictionary<string, double> CSVBoilingPoint
        {
            get => _boilingPoint;
            set => _boilingPoint = value;
        }

        /// <summary>
        /// Empty hook that PrepareChevronAssay calls last, after the result tables have been set
        /// up.
        /// </summary>
        public virtual void HideRawData()
        {
        }

        /// <summary>
        /// Lets the calculator prepare the assay, makes sure MergedRawData has a CutYieldByWt
        /// instance, and copies raw property instances into the result tables, marking them up to
        /// date. Only then is the HideRawData hook called.
        /// </summary>
        public void PrepareChevronAssay()
        {
            _case.Calculator().PrepareChevronForHideRawData(this);
            AddCutYieldToChevron();
            SetUpTables();
            HideRawData();
        }

        private void AddCutYieldToChevron()
        {
            // Inserts CutYieldByWt at position 0 only when the raw data has no instance of it.
            if (System.Linq.Enumerable.Count(MergedRawData.Properties.PropertyInstancesForProperty("CutYieldByWt")) == 0)
            {
                MergedRawData.Properties.CreatePropertyInstanceAt("CutYieldByWt", 0);
            }
        }

        /// <summary>
        /// Copies property instances from the merged raw data into the characterization table. It
        /// then makes sure the component data has a whole-crude cut before copying its instances
        /// into the component results. Status and CCStatus are set up to date without the
        /// calculator running.
        /// </summary>
        private void SetUpTables()
        {
            CopyChevronTable(MergedRawData, Characterization);

            GetWholeCrudeCut(ComponentData);
            CopyChevronTable(ComponentData, CharacterizedComponents);

            _desc.Status = AfamAssayStatus.AFAM_ASSAYSTATUS_UPTODATE;
            _desc.CCStatus = AfamAssayStatus.AFAM_ASSAYSTATUS_UPTODATE;
        }

        /// <summary>
        /// Returns the existing cut spanning exactly -12345 to 12345 SI, or creates one named
        /// "WholeCrude" with those bounds.
        /// </summary>
        private IAfamCutDescription GetWholeCrudeCut(IAfamPropertiesForCutsTable table)
        {
            Double min = -12345;
            Double max = 12345;
            foreach (IAfamCutDescription cut in table.Cuts.Cuts)
                if (cut.UpperTemperature.ValueSI == max && cut.LowerTemperature.ValueSI == min)
                    return cut;

            IAfamCutDescription newCut = table.Cuts.CreateCut();
            newCut.LowerTemperature.ValueSI = min;
            newCut.UpperTemperature.ValueSI = max;
            newCut.Name = "WholeCrude";

            return newCut;
        }

        /// <summary>
        /// Copy the properties of the hideraw table
        /// </summary>
        /// <param name="table">Source Table</param>
        /// <param name="copyTable"> Target Table</param>
        
        private void CopyChevronTable(IAfamPropertiesForCutsTable table, IAfamPropertiesForCutsTable copyTable)
        {
            List<String> massCompList = new List<String>();
            foreach (IAfamPropertyInstance property in table.Properties.PropertyInstances)
            {
                if (!(massCompList.Contains(property.Property.Name)))
                {
                    // Only instances that the target list's IndexOf does not find are recreated,
                    // by property name, with a copy of their parameter (string or SI). Cell values
                    // are not copied.
                    if (copyTable.Properties.IndexOf(property) < 0)
                    {
                        IAfamPropertyInstance property2 = copyTable.Properties.CreatePropertyInstanceNoUpdate(property.Property.Name);
                        if (property.Parameter != null)
                        {
                            if (property.Parameter.VType != AfamValueType.AFAM_STRING)
                                property2.Parameter.SetValueSI(property.Parameter.ValueSI, false);
                            else
                                property2.Parameter.SetStringValue(property.Parameter.StringValue, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Set pure components value
        /// </summary>
        public void ChevronSetPureComponent(IAfamPropertyInstance inst, IAfamComponent comp, double compVal, bool byWt)
        {
            // Delegates entirely to the calculator.
            _case.Calculator().ChevronSetPureComponents(this, inst, comp, compVal, byWt);
        }

        /// <summary>
        /// Appends a text dump of the three tables to "ReassembledLibraryData.txt", resolved
        /// against the current working directory. Each section is framed by start and end marker
        /// lines even when its table is null. Header cells read as name(lower~upperC) in G4 format,
        /// for example "Naphtha(36~180C)". Undefined cells print as "empty". The component section
        /// lists only MassComposition rows, and the distillation rows are labelled by each
        /// instance's parameter value.
        /// </summary>
        public void PrintRawDataAdjustedTable(
            IAfamPropertiesForCutsTable rawInput,
            IAfamPropertiesForCutsTable rawGC,
            IAfamPropertiesForCutsTable rawDist)
        {
            System.IO.TextWriter sw = new System.IO.StreamWriter("ReassembledLibraryData.txt", true);

            if (rawInput != null)
            {

                IAfamPropertiesForCutsTable table = rawInput;

                IEnumerable<IAfamPropertyInstance> properties = table.Properties.PropertyInstances;

                sw.WriteLine("==========StartInputSummary========");
                String titleStr = String.Empty;
                foreach (IAfamCutDescription cut in table.Cuts.Cuts)
                {
                    String lowerTemp = cut.LowerTemperature.ValueSI.ToString("G4");
                    String upperTemp = cut.UpperTemperature.ValueSI.ToString("G4");
                    String temp = "(" + lowerTemp + "~" + upperTemp + "C)";
                    String cutName = cut.Name + temp;
                    titleStr += cutName + "   ";
                }
                sw.WriteLine(titleStr);
                sw.Flush();

                int propIndex = 0;
                foreach (IAfamPropertyInstance pInstance in properties)
                {
                    String valStr = String.Empty;
                    String propName = pInstance.Property.Name;
                    valStr += propName + propIndex + "     ";

                    foreach (IAfamCutDescription cut in table.Cuts.Cuts)
                    {
                        IAfamPropertyValue val = table[cut, pInstance];
                        if (val != null && val.VType != AfamValueType.AFAM_UNDEF)
                        {
                            valStr += val.ValueStringSI + "    ";
                        }
                        else
                        {
                            valStr = valStr + "empty" + "    ";
                        }
                    }
                    sw.WriteLine(valStr);
                    sw.Flush();
                    propIndex++;
                }
                sw.WriteLine("==========EndInputputSummary========");

            }
            else
            {
                sw.WriteLine("==========StartInputSummary========");
                sw.WriteLine("==========EndInputputSummary========");
            }

            if (rawGC != null)
            {
                IAfamPropertiesForCutsTable table2 = rawGC;
                IEnumerable<IAfamPropertyInstance> properties2 = table2.Properties.PropertyInstances;

                sw.WriteLine("==========StartInputPureComponent========");
                String titleStr = String.Empty;
                foreach (IAfamCutDescription cut in table2.Cuts.Cuts)
                {
                    String lowerTemp = cut.LowerTemperature.ValueSI.ToString("G4");
                    String upperTemp = cut.UpperTemperature.ValueSI.ToString("G4");
                    String temp = "(" + lowerTemp + "~" + upperTemp + "C)";
                    String cutName = cut.Name + temp;
                    titleStr += cutName + "   ";
                }
                sw.WriteLine(titleStr);
                sw.Flush();

                for (int j = 0; j < properties2.Count(); ++j)
                {
                    IAfamPropertyInstance pInstance = properties2.ElementAt(j);
                    String valStr = String.Empty;
                    String propName = pInstance.Property.Name;
                    if (pInstance.Parameter != null && propName == "MassComposition")
                    {
                        String comp = pInstance.Parameter.StringValue;
                        valStr = valStr + comp + " (wt%)     ";
                        foreach (IAfamCutDescription cut in table2.Cuts.Cuts)
                        {
                            IAfamPropertyValue val = table2[cut, pInstance];
                            if (val != null && val.VType != AfamValueType.AFAM_UNDEF)
                            {
                                valStr += val.ValueSI.ToString("G4") + "    ";
                            }
                            else
                            {
                                valStr = valStr + "empty" + "    ";
                            }
                        }
                        sw.WriteLine(valStr);
                        sw.Flush();
                    }
                }
                sw.WriteLine("==========EndInput_PureComponent========");

            }
            else
            {
                sw.WriteLine("==========StartInputPureComponent========");
                sw.WriteLine("==========EndInput_PureComponent========");
            }

            if (rawDist != null)
            {
                IAfamPropertiesForCutsTable table2 = rawDist;
                IEnumerable<IAfamPropertyInstance> properties2 = table2.Properties.PropertyInstances;

                sw.WriteLine("==========StartInput_Distillation========");
                String titleStr = String.Empty;
                foreach (IAfamCutDescription cut in table2.Cuts.Cuts)
                {
                    String lowerTemp = cut.LowerTemperature.ValueSI.ToString("G4");
                    String upperTemp = cut.UpperTemperature.ValueSI.ToString("G4");
                    String temp = "(" + lowerTemp + "~" + upperTemp + "C)";
                    String cutName = cut.Name + temp;
                    titleStr += cutName + "   ";
                }
                sw.WriteLine(titleStr);
                sw.Flush();

                for (int j = 0; j < properties2.Count(); ++j)
                {
                    IAfamPropertyInstance pInstance = properties2.ElementAt(j);
                    String valStr = String.Empty;
                    String propVal = pInstance.Parameter.ValueSI.ToString();
                    valStr = valStr + "Temp. at " + propVal + " % Vol. Distil.     ";
                    foreach (IAfamCutDescription cut in table2.Cuts.Cuts)
                    {
                        IAfamPropertyValue val = table2[cut, pInstance];
                        if (val != null && val.VType != AfamValueType.AFAM_UNDEF)
                        {
                            valStr += val.ValueSI.ToString("G4") + "    ";
                        }
                        else
                        {
                            valStr = valStr + "empty" + "    ";
                        }
                    }
                    sw.WriteLine(valStr);
                    sw.Flush();
                }
                sw.WriteLine("==========EndInput_Distillation========");

            }
            else
            {
                sw.WriteLine("==========StartInput_Distillation========");
                sw.WriteLine("==========EndInput_Distillation========");
            }

            sw.Close();
        }

        /// <summary>
        /// Stores, for each defined cell of the given raw tables, the raw value minus the value
        /// CutProperty now calculates for that cut. Cells whose calculation fails or throws keep
        /// the raw value. For example, raw 0.85 and calculated 0.84 store 0.01. Existing adjusted
        /// tables are reset and refilled; missing ones are created as copies. The component and
        /// distillation parts are skipped when their input is null.
        /// </summary>
        public void HideRawDataAdjustedTable(
            IAfamPropertiesForCutsTable rawInput,
            IAfamPropertiesForCutsTable rawGC,
            IAfamPropertiesForCutsTable rawDist)
        {
            if (_rawDataTableAdjusted == null)
            {
                AfamPropertiesForCutsTable apft = rawInput as AfamPropertiesForCutsTable;
                _rawDataTableAdjusted = new AfamPropertiesForCutsTable(apft, this, _case);
            }
            else
            {
                _rawDataTableAdjusted.Reset();
                _rawDataTableAdjusted.MergeAndOverwrite(rawInput);
            }
            IEnumerable<IAfamCutDescription> allCuts = _rawDataTableAdjusted.Cuts.Cuts;
            IEnumerable<IAfamPropertyInstance> propInst = _rawDataTableAdjusted.Properties.PropertyInstances;

            foreach (IAfamCutDescription cut in allCuts)
            {
                foreach (IAfamPropertyInstance oInst in propInst)
                {
                    if (_rawDataTableAdjusted[cut, oInst] != null && _rawDataTableAdjusted[cut, oInst].VType != AfamValueType.AFAM_UNDEF)
                    {
                        double origVal = _rawDataTableAdjusted[cut, oInst].ValueSI;

                        IAfamPropertyValue pvalue = null;
                        try
                        {
                            pvalue = CutProperty(oInst, cut);
                        }
                        catch (Exception)
                        {
                            pvalue = null;
                        }

                        if (pvalue != null && pvalue.VType != AfamValueType.AFAM_UNDEF)
                        {
                            double curVal = pvalue.ValueSI;
                            double val = origVal - curVal;
                            _rawDataTableAdjusted[cut, oInst].ValueSI = val;
                        }

                    }
                }
            }

            if (rawGC != null)
            {
                if (_rawGCTableAdjusted == null)
                {
                    AfamPropertiesForCutsTable apft = rawGC as AfamPropertiesForCutsTable;
                    _rawGCTableAdjusted = new AfamPropertiesForCutsTable(apft, this, _case);
                }
                else
                {
                    _rawGCTableAdjusted.Reset();
                    _rawGCTableAdjusted.MergeAndOverwrite(rawGC);
                }
                IEnumerable<IAfamCutDescription> gcAllCuts = _rawGCTableAdjusted.Cuts.Cuts;
                IEnumerable<IAfamPropertyInstance> gcPropInst = _rawGCTableAdjusted.Properties.PropertyInstances;

                foreach (IAfamCutDescription cut in gcAllCuts)
                {
                    foreach (IAfamPropertyInstance oInst in gcPropInst)
                    {
                        if (_rawGCTableAdjusted[cut, oInst] != null && _rawGCTableAdjusted[cut, oInst].VType != AfamValueType.AFAM_UNDEF)
                        {
                            double origVal = _rawGCTableAdjusted[cut, oInst].ValueSI;

                            IAfamPropertyValue pvalue = null;
                            try
                            {
                                pvalue = CutProperty(oInst, cut);
                            }
                            catch (Exception)
                            {
                                pvalue = null;
                            }
                            if (pvalue != null && pvalue.VType != AfamValueType.AFAM_UNDEF)
                            {
                                double curVal = pvalue.ValueSI;
                                double val = origVal - curVal;
                                _rawGCTableAdjusted[cut, oInst].ValueSI = val;
                            }
                        }
                    }
                }
            }

            if (rawDist != null)
            {
                if (_rawDistTableAdjusted == null)
                {
                    AfamPropertiesForCutsTable apft = rawDist as AfamPropertiesForCutsTable;
                    _rawDistTableAdjusted = new AfamPropertiesForCutsTable(apft, this, _case);
                }
                else
                {
                    _rawDistTableAdjusted.Reset();
                    _rawDistTableAdjusted.MergeAndOverwrite(rawDist);
                }
                IEnumerable<IAfamCutDescription> distAllCuts = _rawDistTableAdjusted.Cuts.Cuts;
                IEnumerable<IAfamPropertyInstance> distPropInst = _rawDistTableAdjusted.Properties.PropertyInstances;

                foreach (IAfamCutDescription cut in distAllCuts)
                {
                    foreach (IAfamPropertyInstance oInst in distPropInst)
                    {
                        if (_rawDistTableAdjusted[cut, oInst] != null && _rawDistTableAdjusted[cut, oInst].VType != AfamValueType.AFAM_UNDEF)
                        {
                            double origVal = _rawDistTableAdjusted[cut, oInst].ValueSI;

                            IAfamPropertyValue pvalue = null;
                            try
                            {
                                pvalue = CutProperty(oInst, cut);
                            }
                            catch (Exception)
                            {
                                pvalue = null;
                            }
                            if (pvalue != null && pvalue.VType != AfamValueType.AFAM_UNDEF)
                            {
                                double curVal = pvalue.ValueSI;
                                double val = origVal - curVal;
                                _rawDistTableAdjusted[cut, oInst].ValueSI = val;
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Inverse of HideRawDataAdjustedTable: each defined cell becomes stored difference plus
        /// current calculation. For example, 0.01 plus 0.84 gives 0.85 again, provided the
        /// calculation has not changed. The rebuilt tables overwrite MergedRawData, ComponentData
        /// and DistillationData. The list always has three entries, in that order, with null where
        /// no adjusted table exists.
        /// </summary>
        private List<AfamPropertiesForCutsTable> ReAssembleRawData()
        {
            List<AfamPropertiesForCutsTable> ret = new List<AfamPropertiesForCutsTable>();
            if (_rawDataTableAdjusted != null)
            {
                AfamPropertiesForCutsTable rawDataTableClone = new AfamPropertiesForCutsTable(_rawDataTableAdjusted, this, _case);
                IEnumerable<IAfamCutDescription> allCuts = _rawDataTableAdjusted.Cuts.Cuts;
                IEnumerable<IAfamPropertyInstance> propInst = _rawDataTableAdjusted.Properties.PropertyInstances;

                foreach (IAfamCutDescription cut in allCuts)
                {
                    foreach (IAfamPropertyInstance oInst in propInst)
                    {
                        if (_rawDataTableAdjusted[cut, oInst] != null && _rawDataTableAdjusted[cut, oInst].VType != AfamValueType.AFAM_UNDEF)
                        {
                            double origVal = _rawDataTableAdjusted[cut, oInst].ValueSI;

                            IAfamPropertyValue pvalue = null;
                            try
                            {
                                pvalue = CutProperty(oInst, cut);
                            }
                            catch (Exception)
                            {
                                pvalue = null;
                            }

                            if (pvalue != null && pvalue.VType != AfamValueType.AFAM_UNDEF)
                            {
                                double curVal = pvalue.ValueSI;
                                double val = origVal + curVal;
                                // The clone started as a copy of the differences, so a cell whose
                                // calculation fails keeps the difference and not a raw value.
                                rawDataTableClone[cut, oInst].ValueSI = val;
                            }
                        }
                    }
                }

                MergedRawData.Reset();
                MergedRawData.MergeAndOverwrite(rawDataTableClone);

                ret.Add(rawDataTableClone);
            }
            else
            {
                ret.Add(null);
            }

            if (_rawGCTableAdjusted != null)
            {
                AfamPropertiesForCutsTable rawGCTableClone = new AfamPropertiesForCutsTable(_rawGCTableAdjusted, this, _case);
                IEnumerable<IAfamCutDescription> gcAllCuts = _rawGCTableAdjusted.Cuts.Cuts;
                IEnumerable<IAfamPropertyInstance> gcPropInst = _rawGCTableAdjusted.Properties.PropertyInstances;

                foreach (IAfamCutDescription cut in gcAllCuts)
                {
                    foreach (IAfamPropertyInstance oInst in gcPropInst)
                    {
                        if (_rawGCTableAdjusted[cut, oInst] != null && _rawGCTableAdjusted[cut, oInst].VType != AfamValueType.AFAM_UNDEF)
                        {
                            double origVal = _rawGCTableAdjusted[cut, oInst].ValueSI;

                            IAfamPropertyValue pvalue = null;
                            try
                            {
                                pvalue = CutProperty(oInst, cut);
                            }
                            catch (Exception)
                            {
                                pvalue = null;
                            }

                            if (pvalue != null && pvalue.VType != AfamValueType.AFAM_UNDEF)
                            {
                                double curVal = pvalue.ValueSI;
                                double val = origVal + curVal;
                                rawGCTableClone[cut, oInst].ValueSI = val;
                            }
                        }
                    }
                }
                ComponentData.Reset();
                ComponentData.MergeAndOverwrite(rawGCTableClone);

                ret.Add(rawGCTableClone);
            }
            else
            {
                ret.Add(null);
            }

            if (_rawDistTableAdjusted != null)
            {
                AfamPropertiesForCutsTable rawDistTableClone = new AfamPropertiesForCutsTable(_rawDistTableAdjusted, this, _case);
                IEnumerable<IAfamCutDescription> distAllCuts = _rawDistTableAdjusted.Cuts.Cuts;
                IEnumerable<IAfamPropertyInstance> distPropInst = _rawDistTableAdjusted.Properties.PropertyInstances;

                foreach (IAfamCutDescription cut in distAllCuts)
                {
                    foreach (IAfamPropertyInstance oInst in distPropInst)
                    {
                        if (_rawDistTableAdjusted[cut, oInst] != null && _rawDistTableAdjusted[cut, oInst].VType != AfamValueType.AFAM_UNDEF)
                        {
                            double origVal = _rawDistTableAdjusted[cut, oInst].ValueSI;

                            IAfamPropertyValue pvalue = null;
                            try
                            {
                                pvalue = CutProperty(oInst, cut);
                            }
                            catch (Exception)
                            {
                                pvalue = null;
                            }

                            if (pvalue != null && pvalue.VType != AfamValueType.AFAM_UNDEF)
                            {
                                double curVal = pvalue.ValueSI;
                                double val = origVal + curVal;
                                rawDistTableClone[cut, oInst].ValueSI = val;
                            }
                        }
                    }
                }
                DistillationData.Reset();
                DistillationData.MergeAndOverwrite(rawDistTableClone);
                ret.Add(rawDistTableClone);
            }
            else
            {
                ret.Add(null);
            }

            return ret;
        }

        /// <summary>
        /// Empty hook for subclasses.
        /// </summary>
        public virtual void ShowValidMicroCutData(double assayIBP, double assayFBP)
        {
        }

        /// <summary>
        /// Set the assay status according to if it's molecular characterization result or not.
        /// </summary>
        /// <param name="isMCEnabled"></param>
        public void SetStatus(bool isMCEnabled)
        {
            if (isMCEnabled)
            {
                _desc.Status = _desc.MCStatus;
            }
            else
            {
                _desc.Status = _desc.CCStatus;
            }
        }

        /// <summary>
        /// Marks the assay and case dirty and moves each status to DELTA unless it is REGRESSION.
        /// For example, Status UPTODATE with CCStatus REGRESSION becomes DELTA and REGRESSION. It
        /// then raises AssayChanged with InputChanged and OnInputChanged.
        /// </summary>
        public void SetInputChanged()
        {
            _isDirty = true;
            if (_desc.Status != AfamAssayStatus.AFAM_ASSAYSTATUS_REGRESSION)
            {
                _desc.Status = AfamAssayStatus.AFAM_ASSAYSTATUS_DELTA;
            }
            if (_desc.CCStatus != AfamAssayStatus.AFAM_ASSAYSTATUS_REGRESSION)
            {
                _desc.CCStatus = AfamAssayStatus.AFAM_ASSAYSTATUS_DELTA;
            }
            if (_desc.MCStatus != AfamAssayStatus.AFAM_ASSAYSTATUS_REGRESSION)
            {
                _desc.MCStatus = AfamAssayStatus.AFAM_ASSAYSTATUS_DELTA;
            }
            _case.SetDirty ();
            if (AssayChanged != null)
                AssayChanged(this, new AssayChangedEventArgs(_desc.Name, AssayChangeType.InputChanged));
            if (OnInputChanged != null) OnInputChanged(this, new EventArgs());
        }
        /// <summary>
        /// Sets all three statuses to REGRESSION and raises the same events as SetInputChanged.
        /// </summary>
        public void SetNotCharacterized()
        {
            _isDirty = true;
            _desc.Status = AfamAssayStatus.AFAM_ASSAYSTATUS_REGRESSION;
            _desc.CCStatus = AfamAssayStatus.AFAM_ASSAYSTATUS_REGRESSION;
            _desc.MCStatus = AfamAssayStatus.AFAM_ASSAYSTATUS_REGRESSION;
            _case.SetDirty();
            if (AssayChanged != null)
                AssayChanged(this, new AssayChangedEventArgs(_desc.Name, AssayChangeType.InputChanged));
            if (OnInputChanged != null) OnInputChanged(this, new EventArgs());
        }
        /// <summary>
        /// Always marks the assay and case dirty. AssayChanged reports Characterized when
        /// isCharacterizing is set and ResultChanged otherwise.
        /// </summary>
        public void SetDirty (Boolean isCharacterizing)
        {
            _isDirty = true;
            _case.SetDirty ();
            if (AssayChanged != null)
            {
                if (isCharacterizing)
                    AssayChanged (this, new AssayChangedEventArgs (_desc.Name, AssayChangeType.Characterized));
                else
                    AssayChanged (this, new AssayChangedEventArgs (_desc.Name, AssayChangeType.ResultChanged));
            }
        }

        /// <summary>
        /// Does nothing for a library assay that is not being edited: no flag, no case change, no
        /// event.
        /// </summary>
        public void SetDirty ()
        {
            if (IsEditInput || !IsFromLibrary)
            {
                SetDirty (false);
            }
        }

        /// <summary>
        /// Only the case is cleaned; this assay's own flag stays as it is.
        /// </summary>
        public void SetClean () { 
            _case.SetClean (); 
        }

        public virtual void SetDirty (AfamPropertiesForCutsTable table)
        {
            SetDirty (false);
        }

        public void SetDeleting()
        {
            if (AssayChanged != null)
                AssayChanged(this, new AssayChangedEventArgs(_desc.Name, AssayChangeType.Deleting));
        }

        public System.DateTime CreationData
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        public string VersionIdentifier
        {
            get
            {
                throw new System.NotImplementedException();
            }

            set
            {
                throw new System.NotImplementedException();
            }
        }

        public bool IsLatest
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        public IAfamVersionable Previous
        {
            get
            {
                throw new System.NotImplementedException();
            }

            set
            {
                throw new System.NotImplementedException();
            }
        }

        public IAfamVersionable Next
        {
            get
            {
                throw new System.NotImplementedException();
            }

            set
            {
                throw new System.NotImplementedException();
            }
        }

        public IAfamVersionable[] AllVersions
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            throw new System.NotImplementedException();
        }

        public Guid ObjectType
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }
        

        #region Save / Restore
        /// <summary>
        /// A requested save version of 33.0 writes 19 as the header. That matches the early return
        /// below, because Restore stops after the flash assay when the version is not above 19.
        /// </summary>
        private static Dictionary<double, int> _versionMap = new Dictionary<double, int>()
        {
            {33.0, 19 }
        };
        /// <summary>
        /// Writes a fixed sequence: the version, the property list, a presence flag before each
        /// optional table or object, the change log, the boiling points, errors, the molecular
        /// block, flags, the refsys data, the guid and settings. For dver below 34 it stops there;
        /// otherwise the CSV dictionaries and originals follow. Restore must read fields in exactly
        /// this order.
        /// </summary>
        public virtual void Save(System.IO.Stream saveStream, double dver = -1)
        {
            System.IO.BinaryWriter bw = new System.IO.BinaryWriter(saveStream);
            if (dver > -1)
            {
                if (_versionMap.ContainsKey(dver))
                    bw.Write(_versionMap[dver]);
                else
                    bw.Write(_internalVersion);
            }
            else
                bw.Write(_internalVersion);

            bw.Flush();
            
            // Written before any table, matching the order Restore reads.
            _properties.Save(saveStream, dver);
            if (_microTable == null)
            {
                bw.Write(false);
            }
            else
            {
                bw.Write(true);
                _microTable.Save(saveStream, dver);
            }
            if (_characterizationTable == null)
            {
                bw.Write(false);
            }
            else
            {
                bw.Write(true);
                _characterizationTable.Save(saveStream, dver);
            }
            if (_characterizedComponents == null)
            {
                bw.Write(false);
            }
            else
            {
                bw.Write(true);
                _characterizedComponents.Save(saveStream, dver);
            }
            if (_characterizedDistillation == null)
            {
                bw.Write(false);
            }
            else
            {
                bw.Write(true);
                _characterizedDistillation.Save(saveStream, dver);
            }
            bw.Write(_characterizationChanges.Count);
            // Each change writes its action flag, its kind and the cut or property. tableFlag is
            // not written, so restored entries carry 0.
            foreach (_characterizationChange change in _characterizationChanges)
            {
                bw.Write(change.actionFlag);
                bw.Write(change.isCutChange);
                bw.Flush();
                if (change.isCutChange)
                {
                    change.cut.Save(saveStream, dver);
                }
                else
                {
                    change.property.Save(saveStream, dver);
                }
            }

            // Undefined boiling points are written as absent, so Restore leaves them null and the
            // getters create fresh ones.
            if (_ibp == null || _ibp.VType == AfamValueType.AFAM_UNDEF)
            {
                bw.Write(false);
            }
            else
            {
                bw.Write(true);
                bw.Flush();
                _ibp.Save(saveStream, dver);
            }
            if (_fbp == null || _fbp.VType == AfamValueType.AFAM_UNDEF)
            {
                bw.Write(false);
            }
            else
            {
                bw.Write(true);
                bw.Flush();
                _fbp.Save(saveStream, dver);
            }
            if (_errorMessages == null)
            {
                bw.Write(0);
            }
            else
            {
                bw.Write(_errorMessages.Count);
                for (int i = 0; i < _errorMessages.Count; ++i)
                {
                    bw.Write(_errorMessages[i]);
                }
            }
            // The three regression tables are written only inside the molecular block, so they are
            // lost when _molChar is null.
            if (_molChar == null)
            {
                bw.Write(false);
            }
            else
            {
                bw.Write(true);
                bw.Flush();
                _molChar.Save(saveStream, dver);
                bw.Flush();
                if (_regressionExp == null)
                {
                    bw.Write(false);
                }
                else
                {
                    bw.Write(true);
                    _regressionExp.Save(saveStream, dver);
                }
                bw.Flush();
                if (_regressionEst == null)
                {
                    bw.Write(false);
                }
                else
                {
                    bw.Write(true);
                    _regressionEst.Save(saveStream, dver);
                }
                bw.Flush();
                if (_regressionErr == null)
                {
                    bw.Write(false);
                }
                else
                {
                    bw.Write(true);
                    _regressionErr.Save(saveStream, dver);
                }
                bw.Flush();

            }

            bw.Write(_bMolecularCharacterization);
            bw.Flush();

            bw.Write(_bMCFineTune);
            bw.Flush();

            if (_refsysObject == null)
            {
                bw.Write(false);
            }
            else
            {
                bw.Write(true);
                _refsysObject.Save(saveStream, dver);
            }
            bw.Flush();

            if (_refsysOutputTable == null)
            {
                bw.Write(false);
            }
            else
            {
                bw.Write(true);
                _refsysOutputTable.Save(saveStream, dver);
            }
            bw.Flush();

            bw.Write(_isRefsysSimEnv);
            bw.Flush();

            bw.Write(_isAutoCharacterize);
            bw.Flush();

            bw.Write(_isBackBlend);
            if (_backblend == null)
            {
                bw.Write(false);
            }
            else
            {
                bw.Write(true);
                _backblend.Save(saveStream, dver);
            }

            bw.Write(_overWriteType);
            bw.Flush();

            // Each ID or name key is followed by its instance's own serialized form.
            bw.Write(_refsysPropIDs.Count());
            foreach (var pair in _refsysPropIDs)
            {
                bw.Write(pair.Key);
                pair.Value.Save(saveStream, dver);
            }
            bw.Flush();

            bw.Write(_refsysPropNames.Count());
            foreach (var pair in _refsysPropNames)
            {
                bw.Write(pair.Key);
                pair.Value.Save(saveStream, dver);
            }

            bw.Write(_ident.ToString());
            bw.Flush();

            if(_refsysPurePropertyComp == null)
            {
                bw.Write(0);
            }
            else
            {
                bw.Write(_refsysPurePropertyComp.Count);
                foreach(KeyValuePair<string,double> pair in _refsysPurePropertyComp)
                {
                    bw.Write(pair.Key);
                    bw.Write(pair.Value);
                }
            }
            bw.Flush();

            bw.Write(_isFromLibrary);
            bw.Write(_isEditInput);
            bw.Flush();
            if (_rawDataTableAdjusted == null)
            {
                bw.Write(false);
            }
            else
            {
                bw.Write(true);
                _rawDataTableAdjusted.Save(saveStream, dver);
            }
            if (_rawGCTableAdjusted == null)
            {
                bw.Write(false);
            }
            else
            {
                bw.Write(true);
                _rawGCTableAdjusted.Save(saveStream, dver);
            }
            if (_rawDistTableAdjusted == null)
            {
                bw.Write(false);
            }
            else
            {
                bw.Write(true);
                _rawDistTableAdjusted.Save(saveStream, dver);
            }
            bw.Flush();

            if (_advSetting == null)
            {
                bw.Write(false);
            }
            else
            {
                bw.Write(true);
                _advSetting.Save(saveStream, dver);
            }
            bw.Flush();

            bw.Write(_adjustbulk);
            if (_flashAssay == null)
            {
                bw.Write(false);
            }
            else
            {
                bw.Write(true);
                _flashAssay.Save(saveStream, dver);
            }
            bw.Flush();

            // Saves requested for versions from 0 up to 34 (exclusive) end here, after the flash
            // assay.
            if(dver > -1 && dver < 34)
            {
                return;
            }

            bw.Write(_isSingleStream);
            bw.Flush();

            if(_molFraction != null)
            {
                bw.Write(true);
                bw.Write(_molFraction.Count);
                foreach (KeyValuePair<string,double> pair in _molFraction)
                {
                    bw.Write(pair.Key);
                    bw.Write(pair.Value);
                }
            }
            else
            {
                bw.Write(false);
            }
            bw.Flush();
            if (_wtFraction != null)
            {
                bw.Write(true);
                bw.Write(_wtFraction.Count);
                foreach (KeyValuePair<string, double> pair in _wtFraction)
                {
                    bw.Write(pair.Key);
                    bw.Write(pair.Value);
                }
            }
            else
            {
                bw.Write(false);
            }
            bw.Flush();
            if (_boilingPoint != null)
            {
                bw.Write(true);
                bw.Write(_boilingPoint.Count);
                foreach (KeyValuePair<string, double> pair in _boilingPoint)
                {
                    bw.Write(pair.Key);
                    bw.Write(pair.Value);
                }
            }
            else
            {
                bw.Write(false);
            }
            bw.Flush();

            // The originals are written only when IsFromRawCSV holds, behind one leading flag. On
            // read, a false flag leaves them unset.
            if (IsFromRawCSV())
            {
                bw.Write(true);

                if (_refsysOutputTableOriginal == null)
                {
                    bw.Write(false);
                }
                else
                {
                    bw.Write(true);
                    _refsysOutputTableOriginal.Save(saveStream, dver);
                }

                if (_refsysPurePropertyCompOriginal == null)
                {
                    bw.Write(0);
                }
                else
                {
                    bw.Write(_refsysPurePropertyCompOriginal.Count);
                    foreach (KeyValuePair<string, double> pair in _refsysPurePropertyCompOriginal)
                    {
                        bw.Write(pair.Key);
                        bw.Write(pair.Value);
                    }
                }

                if (_refsysFPOriginal == null)
                {
                    bw.Write(false);
                }
                else
                {
                    bw.Write(true);
                    _refsysFPOriginal.Save(saveStream, dver);
                }
            }
            else
            {
                bw.Write(false);
            }
        }
        
        /// <summary>
        /// The leading integer picks the type: 0 restores an AfamAssayTable, and any other value an
        /// AfamBlend. The rest of the stream is handed to that object's Restore.
        /// </summary>
        public static AfamAssay RestoreAssay(System.IO.Stream saveStream, AfamCase acase, AfamAssayDescription desc, string name)
        {
            System.IO.BinaryReader br = new System.IO.BinaryReader(saveStream);

            int assayType = br.ReadInt32();

            if (assayType == 0)
            {
                var tbl = new AfamAssayTable(name, acase, desc);
                tbl.Restore(saveStream);
                return tbl;
            }
            else
            {
                var blend = new AfamBlend(name, acase, desc);
                blend.Restore(saveStream);
                return blend;
            }
        }

        /// <summary>
        /// Reads the fields in the order Save writes them. Each group exists only above a version
        /// threshold, and lower versions keep their defaults or get the values set here.
        /// </summary>
        public virtual void Restore(System.IO.Stream saveStream)
        {
            System.IO.BinaryReader br = new System.IO.BinaryReader(saveStream);
            int version = br.ReadInt32();

            _properties.Restore(saveStream);
            if (br.ReadBoolean())
            {
                _microTable = new AfamPropertiesForCutsTable(_case, this);
                _microTable.Restore(saveStream);
            }
            else
            {
                _microTable = null;
            }
            if (br.ReadBoolean())
            {
                _characterizationTable = new AfamPropertiesForCutsTable(_case, this);
                _characterizationTable.Restore(saveStream);
                this._characterizationTable.TableChanged += new TableChangedEventHandler(this._characterizationTable_TableChanged);
            }
            else
            {
                _characterizationTable = null;
            }
            // Version 0 streams have no component or distillation results, so both are set to
            // null.
            if (version > 0)
            {
                if (br.ReadBoolean())
                {
                    _characterizedComponents = new AfamPropertiesForCutsTable(_case, this);
                    _characterizedComponents.Restore(saveStream);
                    this._characterizedComponents.TableChanged += new TableChangedEventHandler(this._characterizedComponents_TableChanged);
                }
                else
                {
                    _characterizedComponents = null;
                }
                if (br.ReadBoolean())
                {
                    _characterizedDistillation = new AfamPropertiesForCutsTable(_case, this);
                    _characterizedDistillation.Restore(saveStream);
                    this._characterizedDistillation.TableChanged += new TableChangedEventHandler(this._characterizedDistillation_TableChanged);
                }
                else
                {
                    _characterizedDistillation = null;
                }
            }
            else
            {
                _characterizedComponents = null;
                _characterizedDistillation = null;
            }
            int changeCount = br.ReadInt32();
            _characterizationChanges = new List<_characterizationChange>();
            for (int i = 0; i < changeCount; ++i)
            {
                _characterizationChange c = new _characterizationChange();
                c.actionFlag = br.ReadInt32();
                c.isCutChange = br.ReadBoolean();
                if (c.isCutChange)
                {
                    AfamCutDescription cut = new AfamCutDescription(_case);
                    cut.Restore(saveStream);
                    c.cut = cut;
                }
                else
                {
                    // Restored change entries get a fresh property instance or cut bound to this
                    // case, not the instances in the tables.
                    AfamPropertyInstance prop = new AfamPropertyInstance(_case, this);
                    prop.Restore(saveStream);
                    c.property = prop;
                }
                _characterizationChanges.Add(c);
            }
            _ibp = null;
            _fbp = null;
            if (version > 1)
            {
                // The boiling points are bound to the global "Temperature" property, which is
                // looked up at most once.
                IAfamProperty t = null;
                if (br.ReadBoolean())
                { 
                    t = AfamPropertyList.GetTable().Find("Temperature");
                    _ibp = new AfamPropertyValue(t, _case);
                    _ibp.Restore(saveStream);
                }
                if (br.ReadBoolean())
                {
                    if (t == null)
                        t = AfamPropertyList.GetTable().Find("Temperature");
                    _fbp = new AfamPropertyValue(t, _case);
                    _fbp.Restore(saveStream);
                }
            }
            if (version > 2)
            {
                int count = br.ReadInt32();
                _errorMessages = new List<string>(count);
                for (int i = 0; i < count; ++i )
                {
                    string s = br.ReadString();
                    _errorMessages.Add(s);
                }
            }
            else
            {
                _errorMessages = null;
            }

            if (version > 3)
            {
                if (br.ReadBoolean())
                {
                    _molChar = new AfamAssayMolecularCharacterization();
                    _molChar.Restore(saveStream);
                    if (br.ReadBoolean())
                    {
                        _regressionExp = new AfamPropertiesForCutsTable(_case, this);
                        _regressionExp.Restore(saveStream);
                    }
                    if (br.ReadBoolean())
                    {
                        _regressionEst = new AfamPropertiesForCutsTable(_case, this);
                        _regressionEst.Restore(saveStream);
                    }
                    if (br.ReadBoolean())
                    {
                        _regressionErr = new AfamPropertiesForCutsTable(_case, this);
                        _regressionErr.Restore(saveStream);
                    }
                }
            }
            if (version > 4)
            {
                _bMolecularCharacterization = br.ReadBoolean();
            }

            if (version > 5)
            {
                _bMCFineTune = br.ReadBoolean();
            }

            if (version > 6)
            {
                if (br.ReadBoolean())
                {
                    _refsysObject = new AfamAssayRefsys();
                    _refsysObject.Restore(saveStream);
                    // Streams older than version 20 have the first hypothetical component
                    // adjusted. If its FBP is above 36, its IBP is set to 36. For example, FBP 50
                    // gives IBP 36, while FBP 30 is left unchanged.
                    if(version < 20)
                    {
                        IRefsysComponent comp = _refsysObject.FirstHypo();
                        if(comp != null)
                        {
                            if (comp.FBP > 36)
                            {
                                comp.IBP = 36;
                            }
                        }
                    }
                }
            }
            if (version > 7)
            {
                if (br.ReadBoolean())
                {
                    _refsysOutputTable = new AfamPropertiesForCutsTable(_case, this);
                    _refsysOutputTable.Restore(saveStream);
                }
            }
            if (version > 8)
            {
                _isRefsysSimEnv = br.ReadBoolean();
            }

            if (version > 9)
            {
                _isAutoCharacterize = br.ReadBoolean();
            }

            if (version > 10)
            {
                // The back-blend flag is read on its own, and the data follows only when its
                // presence flag is set. LightstreamFixUp runs right after restoring it.
                _isBackBlend = br.ReadBoolean();
                if (br.ReadBoolean())
                {
                    _backblend = new Backblend(this, _case);
                    _backblend.Restore(saveStream);
                    _backblend.LightstreamFixUp();
                }
            }

            if (version > 11)
            {
                _overWriteType = br.ReadInt32();
            }

            if (version > 12)
            {
                int numElement = br.ReadInt32();
                _refsysPropIDs = new Dictionary<int, IAfamPropertyInstance>();
                for (int i = 0; i < numElement; ++i)
                {
                    int key = br.ReadInt32();
                    AfamPropertyInstance val = new AfamPropertyInstance(_case, this);
                    val.Restore(saveStream);

                    _refsysPropIDs.Add(key, val);
                }

                numElement = br.ReadInt32();
                _refsysPropNames = new Dictionary<string, IAfamPropertyInstance>();
                for (int i = 0; i < numElement; ++i)
                {
                    string key = br.ReadString();
                    AfamPropertyInstance val = new AfamPropertyInstance(_case, this);
                    val.Restore(saveStream);

                    _refsysPropNames.Add(key, val);
                }
            }

            if (version > 13)
            {
                string idS = br.ReadString();
                Guid id = Guid.Empty;
                // A saved guid that fails to parse is replaced by a new one rather than left
                // empty.
                if( Guid.TryParse(idS, out id) == true )
                {
                    _ident = id;
                }
                else
                {
                    _ident = Guid.NewGuid();
                }
            }
            if (version > 14)
            {
                int numPures = br.ReadInt32();
                _refsysPurePropertyComp = new Dictionary<string, double>();
                for (int i = 0; i < numPures; ++i)
                {
                    string compName = br.ReadString();
                    double val = br.ReadDouble();

                    _refsysPurePropertyComp.Add(compName, val);
                }
            }

            if (version > 15)
            {
                _isFromLibrary = br.ReadBoolean();
                _isEditInput = br.ReadBoolean();
                if (br.ReadBoolean())
                {
                    _rawDataTableAdjusted = new AfamPropertiesForCutsTable(_case, this);
                    _rawDataTableAdjusted.Restore(saveStream);
                }
                else
                {
                    _rawDataTableAdjusted = null;
                }
                if (br.ReadBoolean())
                {
                    _rawGCTableAdjusted = new AfamPropertiesForCutsTable(_case, this);
                    _rawGCTableAdjusted.Restore(saveStream);
                }
                else
                {
                    _rawGCTableAdjusted = null;
                }
                if (br.ReadBoolean())
                {
                    _rawDistTableAdjusted = new AfamPropertiesForCutsTable(_case, this);
                    _rawDistTableAdjusted.Restore(saveStream);
                }
                else
                {
                    _rawDistTableAdjusted = null;
                }
            }

            if (version > 16)
            {
                if (br.ReadBoolean())
                {
                    _advSetting = new AfamAssayAdvSetting(_case);
                    _advSetting.Restore(saveStream);
                }
                else
                {
                    _advSetting = null;
                }
            }

            if (version > 17)
            {
                _adjustbulk = br.ReadBoolean();
            }

            if (version > 18)
            {
                if (br.ReadBoolean())
                {
                    _flashAssay = new AfamAssayFlashAssay(_case, this);
                    _flashAssay.Restore(saveStream);
                }
                else
                {
                    _flashAssay = null;
                }
            }

            if (version > 19)
            {
                _isSingleStream = br.ReadBoolean();
            }

            if (version > 20)
            {
                if(br.ReadBoolean())
                {
                    _molFraction = new Dictionary<string, double>();
                    int count = br.ReadInt32();
                    for(int i = 0;i < count; ++i)
                    {
                        string name = br.ReadString();
                        double c = br.ReadDouble();
                        _molFraction.Add(name, c);
                    }
                }

                if (br.ReadBoolean())
                {
                    _wtFraction = new Dictionary<string, double>();
                    int count = br.ReadInt32();
                    for (int i = 0; i < count; ++i)
                    {
                        string name = br.ReadString();
                        double c = br.ReadDouble();
                        _wtFraction.Add(name, c);
                    }
                }

                if (br.ReadBoolean())
                {
                    _boilingPoint = new Dictionary<string, double>();
                    int count = br.ReadInt32();
                    for (int i = 0; i < count; ++i)
                    {
                        string name = br.ReadString();
                        double c = br.ReadDouble();
                        _boilingPoint.Add(name, c);
                    }
                }

            }

            if (version > 21)
            {
                // The originals are present only when Save's IsFromRawCSV flag was set. Each part
                // still has its own presence flag or count.
                if (br.ReadBoolean())
                {
                    if (br.ReadBoolean())
                    {
                        _refsysOutputTableOriginal = new AfamPropertiesForCutsTable(_case, this);
                        _refsysOutputTableOriginal.Restore(saveStream);
                    }

                    int numPures = br.ReadInt32();
                    _refsysPurePropertyCompOriginal = new Dictionary<string, double>();
                    for (int i = 0; i < numPures; ++i)
                    {
                        string compName = br.ReadString();
                        double val = br.ReadDouble();

                        _refsysPurePropertyCompOriginal.Add(compName, val);
                    }
                    
                    if (br.ReadBoolean())
                    {
                        _refsysFPOriginal = new AfamAssayRefsys();
                        _refsysFPOriginal.Restore(saveStream);
                    }
                }
            }
            // Backward compatability. Version earlier than 22.
            else
            {
                // For older streams of CSV-based assays, the originals are rebuilt from the
                // just-loaded table, pure amounts and refsys object. This gives
                // RecutRefsysTableCSV a baseline to restore or refit from.
                if (IsFromRawCSV())
                {
                    // Save the previous results.
                    _refsysOutputTableOriginal = new AfamPropertiesForCutsTable(_refsysOutputTable, this);
                    _refsysPurePropertyCompOriginal = new Dictionary<string, double>();
                    foreach (KeyValuePair<string, double> pair in _refsysPurePropertyComp)
                    {
                        _refsysPurePropertyCompOriginal.Add(pair.Key, pair.Value);
                    }
                    if (_refsysObject != null)
                    {
                        _refsysFPOriginal = new AfamAssayRefsys(_refsysObject);
                    }
                }
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Creates or resets the refsys output table, then adds one cut per hypothetical component,
        /// named by its RefsysName and spanning IBP to FBP in SI. For example, a pure A, a hypo H1
        /// from 36 to 80 and a hypo H2 from 80 to 150 give two cuts. It returns false, with an
        /// empty table, for an invalid object or an empty list, and true otherwise even if no entry
        /// is hypothetical.
        /// </summary>
        protected bool GenerateRefSYSCuts()
        {
            if (_refsysOutputTable == null)
            {
                _refsysOutputTable = new AfamPropertiesForCutsTable(_case, this);
            }
            else
            {
                _refsysOutputTable.Reset();
            }

            IAfamCutSet cuts = _refsysOutputTable.Cuts;

            if (_refsysObject == null || !_refsysObject.IsValid)
            {
                return false;
            }

            int refsysComps = _refsysObject.Complist.Count();
            if (refsysComps > 0)
            {
                for (int Index = 0; Index < refsysComps; ++Index)
                {
                    if (_refsysObject.Complist[Index].IsHypo == true)
                    {
                        var Cut = cuts.CreateCut();
                        Cut.Name = _refsysObject.Complist[Index].RefsysName;
                        Cut.LowerTemperature.ValueSI = _refsysObject.Complist[Index].IBP;
                        Cut.UpperTemperature.ValueSI = _refsysObject.Complist[Index].FBP;
                    }
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks the raw source from the overwrite type: 1 for MergedRawData, 2 for the
        /// "InputByCSV" named cuts, otherwise MergedRawData. A missing source also falls back to
        /// MergedRawData. The micro table is built or reset, the source's cuts and properties are
        /// merged in, and a cell is created for every cut and property pair.
        /// </summary>
        protected void OverWriteMicroCuts()
        {
            IAfamPropertiesForCutsTable intermediateTable = null;
            if (_overWriteType == 1)
            {
                intermediateTable = MergedRawData;
            }
            else if (_overWriteType == 2)
            {
                intermediateTable = namedRawDataCuts["InputByCSV"];
            }
            if (intermediateTable == null)
            {
                intermediateTable = MergedRawData;
            }

            if (_microTable == null)
            {
                _microTable = new AfamPropertiesForCutsTable((AfamPropertiesForCutsTable)intermediateTable);
            }
            else
            {
                _microTable.Reset();
            }

            _microTable.Cuts.Merge(intermediateTable.Cuts);
            _microTable.Properties.Merge(intermediateTable.Properties);

            IAfamPropertyInstanceList microProps = _microTable.Properties;
            for (int i = 0; i < _microTable.Cuts.Length; ++i)
            {
                for (int j = 0; j < microProps.Length; ++j)
                {
                    _microTable.CreateAt(i, j);
                }
            }
            SetDirty();
        }

        /// <summary>
        /// Zero out not used properties.
        /// </summary>
        /// <param name="table"> Table to be filtered </param>
        public void FilterComponents(IAfamPropertiesForCutsTable table)
        {
            // After recutting, each cut with a non-empty LightBasis of "mole", "mass" or "volume"
            // has its cells cleared to null for every instance whose description contains neither
            // "CutYield" nor the matching word ("Mole", "Mass" or "Volume"). For example, with
            // basis "mass", an instance described without either word loses that cut's value. The
            // match is case-sensitive.
            ReCut(table);
            foreach (IAfamCutDescription basecut in table.Cuts.Cuts)
            {
                if (basecut.LightBasis != "")
                {
                    int cutIndex = table.Cuts.IndexOf(basecut);

                    if (basecut.LightBasis == "mole")
                    {
                        foreach (IAfamPropertyInstance pInst in table.Properties.PropertyInstances)
                        {
                            if (!pInst.Description.Contains("CutYield") && !pInst.Description.Contains("Mole"))
                            {
                                int propIndex = table.Properties.IndexOf(pInst);
                                table[cutIndex, propIndex] = null;
                            }
                        }
                    }
                    else if (basecut.LightBasis == "mass")
                    {
                        foreach (IAfamPropertyInstance pInst in table.Properties.PropertyInstances)
                        {
                            if (!pInst.Description.Contains("CutYield") && !pInst.Description.Contains("Mass"))
                            {
                                int propIndex = table.Properties.IndexOf(pInst);
                                table[cutIndex, propIndex] = null;
                            }
                        }
                    }
                    else if (basecut.LightBasis == "volume")
                    {
                        foreach (IAfamPropertyInstance pInst in table.Properties.PropertyInstances)
                        {
                            if (!pInst.Description.Contains("CutYield") && !pInst.Description.Contains("Volume"))
                            {
                                int propIndex = table.Properties.IndexOf(pInst);
                                table[cutIndex, propIndex] = null;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds 71 fixed bands in SI: first from -273.15 to 36, then 36 to 40, then 10-degree
        /// bands to 460, 20-degree bands to 600, 25-degree bands to 1000, 50-degree bands to 1150,
        /// and finally 1150 to 1350. Every name ends in "*". The micro properties are added next,
        /// and then a cell is created for every cut and property pair.
        /// </summary>
        protected void GenerateMicroCuts()
        {
            if (_microTable == null)
            {
                _microTable = new AfamPropertiesForCutsTable(_case, this);
            }
            else
            {
                _microTable.Reset();
            }

            IAfamCutSet microCuts = _microTable.Cuts;
            var newCut = microCuts.CreateCut();
            newCut.Name = "IBP-36*";
            newCut.LowerTemperature.ValueSI = -273.15;
            newCut.UpperTemperature.ValueSI = 36;

            newCut = microCuts.CreateCut();
            newCut.Name = "36-40*";
            newCut.LowerTemperature.ValueSI = 36;
            newCut.UpperTemperature.ValueSI = 40;

            newCut = microCuts.CreateCut();
            newCut.Name = "40-50*";
            newCut.LowerTemperature.ValueSI = 40;
            newCut.UpperTemperature.ValueSI = 50;

            newCut = microCuts.CreateCut();
            newCut.Name = "50-60*";
            newCut.LowerTemperature.ValueSI = 50;
            newCut.UpperTemperature.ValueSI = 60;

            newCut = microCuts.CreateCut();
            newCut.Name = "60-70*";
            newCut.LowerTemperature.ValueSI = 60;
            newCut.UpperTemperature.ValueSI = 70;

            newCut = microCuts.CreateCut();
            newCut.Name = "70-80*";
            newCut.LowerTemperature.ValueSI = 70;
            newCut.UpperTemperature.ValueSI = 80;

            newCut = microCuts.CreateCut();
            newCut.Name = "80-90*";
            newCut.LowerTemperature.ValueSI = 80;
            newCut.UpperTemperature.ValueSI = 90;

            newCut = microCuts.CreateCut();
            newCut.Name = "90-100*";
            newCut.LowerTemperature.ValueSI = 90;
            newCut.UpperTemperature.ValueSI = 100;

            newCut = microCuts.CreateCut();
            newCut.Name = "100-110*";
            newCut.LowerTemperature.ValueSI = 100;
            newCut.UpperTemperature.ValueSI = 110;

            newCut = microCuts.CreateCut();
            newCut.Name = "110-120*";
            newCut.LowerTemperature.ValueSI = 110;
            newCut.UpperTemperature.ValueSI = 120;

            newCut = microCuts.CreateCut();
            newCut.Name = "120-130*";
            newCut.LowerTemperature.ValueSI = 120;
            newCut.UpperTemperature.ValueSI = 130;

            newCut = microCuts.CreateCut();
            newCut.Name = "130-140*";
            newCut.LowerTemperature.ValueSI = 130;
            newCut.UpperTemperature.ValueSI = 140;

            newCut = microCuts.CreateCut();
            newCut.Name = "140-150*";
            newCut.LowerTemperature.ValueSI = 140;
            newCut.UpperTemperature.ValueSI = 150;

            newCut = microCuts.CreateCut();
            newCut.Name = "150-160*";
            newCut.LowerTemperature.ValueSI = 150;
            newCut.UpperTemperature.ValueSI = 160;

            newCut = microCuts.CreateCut();
            newCut.Name = "160-170*";
            newCut.LowerTemperature.ValueSI = 160;
            newCut.UpperTemperature.ValueSI = 170;

            newCut = microCuts.CreateCut();
            newCut.Name = "170-180*";
            newCut.LowerTemperature.ValueSI = 170;
            newCut.UpperTemperature.ValueSI = 180;

            newCut = microCuts.CreateCut();
            newCut.Name = "180-190*";
            newCut.LowerTemperature.ValueSI = 180;
            newCut.UpperTemperature.ValueSI = 190;

            newCut = microCuts.CreateCut();
            newCut.Name = "190-200*";
            newCut.LowerTemperature.ValueSI = 190;
            newCut.UpperTemperature.ValueSI = 200;

            newCut = microCuts.CreateCut();
            newCut.Name = "200-210*";
            newCut.LowerTemperature.ValueSI = 200;
            newCut.UpperTemperature.ValueSI = 210;

            newCut = microCuts.CreateCut();
            newCut.Name = "210-220*";
            newCut.LowerTemperature.ValueSI = 210;
            newCut.UpperTemperature.ValueSI = 220;

            newCut = microCuts.CreateCut();
            newCut.Name = "220-230*";
            newCut.LowerTemperature.ValueSI = 220;
            newCut.UpperTemperature.ValueSI = 230;

            newCut = microCuts.CreateCut();
            newCut.Name = "230-240*";
            newCut.LowerTemperature.ValueSI = 230;
            newCut.UpperTemperature.ValueSI = 240;

            newCut = microCuts.CreateCut();
            newCut.Name = "240-250*";
            newCut.LowerTemperature.ValueSI = 240;
            newCut.UpperTemperature.ValueSI = 250;

            newCut = microCuts.CreateCut();
            newCut.Name = "250-260*";
            newCut.LowerTemperature.ValueSI = 250;
            newCut.UpperTemperature.ValueSI = 260;

            newCut = microCuts.CreateCut();
            newCut.Name = "260-270*";
            newCut.LowerTemperature.ValueSI = 260;
            newCut.UpperTemperature.ValueSI = 270;

            newCut = microCuts.CreateCut();
            newCut.Name = "270-280*";
            newCut.LowerTemperature.ValueSI = 270;
            newCut.UpperTemperature.ValueSI = 280;

            newCut = microCuts.CreateCut();
            newCut.Name = "280-290*";
            newCut.LowerTemperature.ValueSI = 280;
            newCut.UpperTemperature.ValueSI = 290;

            newCut = microCuts.CreateCut();
            newCut.Name = "290-300*";
            newCut.LowerTemperature.ValueSI = 290;
            newCut.UpperTemperature.ValueSI = 300;

            newCut = microCuts.CreateCut();
            newCut.Name = "300-310*";
            newCut.LowerTemperature.ValueSI = 300;
            newCut.UpperTemperature.ValueSI = 310;

            newCut = microCuts.CreateCut();
            newCut.Name = "310-320*";
            newCut.LowerTemperature.ValueSI = 310;
            newCut.UpperTemperature.ValueSI = 320;

            newCut = microCuts.CreateCut();
            newCut.Name = "320-330*";
            newCut.LowerTemperature.ValueSI = 320;
            newCut.UpperTemperature.ValueSI = 330;

            newCut = microCuts.CreateCut();
            newCut.Name = "330-340*";
            newCut.LowerTemperature.ValueSI = 330;
            newCut.UpperTemperature.ValueSI = 340;

            newCut = microCuts.CreateCut();
            newCut.Name = "340-350*";
            newCut.LowerTemperature.ValueSI = 340;
            newCut.UpperTemperature.ValueSI = 350;

            newCut = microCuts.CreateCut();
            newCut.Name = "350-360*";
            newCut.LowerTemperature.ValueSI = 350;
            newCut.UpperTemperature.ValueSI = 360;

            newCut = microCuts.CreateCut();
            newCut.Name = "360-370*";
            newCut.LowerTemperature.ValueSI = 360;
            newCut.UpperTemperature.ValueSI = 370;

            newCut = microCuts.CreateCut();
            newCut.Name = "370-380*";
            newCut.LowerTemperature.ValueSI = 370;
            newCut.UpperTemperature.ValueSI = 380;

            newCut = microCuts.CreateCut();
            newCut.Name = "380-390*";
            newCut.LowerTemperature.ValueSI = 380;
            newCut.UpperTemperature.ValueSI = 390;

            newCut = microCuts.CreateCut();
            newCut.Name = "390-400*";
            newCut.LowerTemperature.ValueSI = 390;
            newCut.UpperTemperature.ValueSI = 400;

            newCut = microCuts.CreateCut();
            newCut.Name = "400-410*";
            newCut.LowerTemperature.ValueSI = 400;
            newCut.UpperTemperature.ValueSI = 410;

            newCut = microCuts.CreateCut();
            newCut.Name = "410-420*";
            newCut.LowerTemperature.ValueSI = 410;
            newCut.UpperTemperature.ValueSI = 420;

            newCut = microCuts.CreateCut();
            newCut.Name = "420-430*";
            newCut.LowerTemperature.ValueSI = 420;
            newCut.UpperTemperature.ValueSI = 430;

            newCut = microCuts.CreateCut();
            newCut.Name = "430-440*";
            newCut.LowerTemperature.ValueSI = 430;
            newCut.UpperTemperature.ValueSI = 440;

            newCut = microCuts.CreateCut();
            newCut.Name = "440-450*";
            newCut.LowerTemperature.ValueSI = 440;
            newCut.UpperTemperature.ValueSI = 450;

            newCut = microCuts.CreateCut();
            newCut.Name = "450-460*";
            newCut.LowerTemperature.ValueSI = 450;
            newCut.UpperTemperature.ValueSI = 460;

            newCut = microCuts.CreateCut();
            newCut.Name = "460-480*";
            newCut.LowerTemperature.ValueSI = 460;
            newCut.UpperTemperature.ValueSI = 480;

            newCut = microCuts.CreateCut();
            newCut.Name = "480-500*";
            newCut.LowerTemperature.ValueSI = 480;
            newCut.UpperTemperature.ValueSI = 500;

            newCut = microCuts.CreateCut();
            newCut.Name = "500-520*";
            newCut.LowerTemperature.ValueSI = 500;
            newCut.UpperTemperature.ValueSI = 520;

            newCut = microCuts.CreateCut();
            newCut.Name = "520-540*";
            newCut.LowerTemperature.ValueSI = 520;
            newCut.UpperTemperature.ValueSI = 540;

            newCut = microCuts.CreateCut();
            newCut.Name = "540-560*";
            newCut.LowerTemperature.ValueSI = 540;
            newCut.UpperTemperature.ValueSI = 560;

            newCut = microCuts.CreateCut();
            newCut.Name = "560-580*";
            newCut.LowerTemperature.ValueSI = 560;
            newCut.UpperTemperature.ValueSI = 580;

            newCut = microCuts.CreateCut();
            newCut.Name = "580-600*";
            newCut.LowerTemperature.ValueSI = 580;
            newCut.UpperTemperature.ValueSI = 600;

            newCut = microCuts.CreateCut();
            newCut.Name = "600-625*";
            newCut.LowerTemperature.ValueSI = 600;
            newCut.UpperTemperature.ValueSI = 625;

            newCut = microCuts.CreateCut();
            newCut.Name = "625-650*";
            newCut.LowerTemperature.ValueSI = 625;
            newCut.UpperTemperature.ValueSI = 650;

            newCut = microCuts.CreateCut();
            newCut.Name = "650-675*";
            newCut.LowerTemperature.ValueSI = 650;
            newCut.UpperTemperature.ValueSI = 675;

            newCut = microCuts.CreateCut();
            newCut.Name = "675-700*";
            newCut.LowerTemperature.ValueSI = 675;
            newCut.UpperTemperature.ValueSI = 700;

            newCut = microCuts.CreateCut();
            newCut.Name = "700-725*";
            newCut.LowerTemperature.ValueSI = 700;
            newCut.UpperTemperature.ValueSI = 725;

            newCut = microCuts.CreateCut();
            newCut.Name = "725-750*";
            newCut.LowerTemperature.ValueSI = 725;
            newCut.UpperTemperature.ValueSI = 750;

            newCut = microCuts.CreateCut();
            newCut.Name = "750-775*";
            newCut.LowerTemperature.ValueSI = 750;
            newCut.UpperTemperature.ValueSI = 775;

            newCut = microCuts.CreateCut();
            newCut.Name = "775-800*";
            newCut.LowerTemperature.ValueSI = 775;
            newCut.UpperTemperature.ValueSI = 800;

            newCut = microCuts.CreateCut();
            newCut.Name = "800-825*";
            newCut.LowerTemperature.ValueSI = 800;
            newCut.UpperTemperature.ValueSI = 825;

            newCut = microCuts.CreateCut();
            newCut.Name = "825-850*";
            newCut.LowerTemperature.ValueSI = 825;
            newCut.UpperTemperature.ValueSI = 850;

            newCut = microCuts.CreateCut();
            newCut.Name = "850-875*";
            newCut.LowerTemperature.ValueSI = 850;
            newCut.UpperTemperature.ValueSI = 875;

            newCut = microCuts.CreateCut();
            newCut.Name = "875-900*";
            newCut.LowerTemperature.ValueSI = 875;
            newCut.UpperTemperature.ValueSI = 900;

            newCut = microCuts.CreateCut();
            newCut.Name = "900-925*";
            newCut.LowerTemperature.ValueSI = 900;
            newCut.UpperTemperature.ValueSI = 925;

            newCut = microCuts.CreateCut();
            newCut.Name = "925-950*";
            newCut.LowerTemperature.ValueSI = 925;
            newCut.UpperTemperature.ValueSI = 950;

            newCut = microCuts.CreateCut();
            newCut.Name = "950-975*";
            newCut.LowerTemperature.ValueSI = 950;
            newCut.UpperTemperature.ValueSI = 975;

            newCut = microCuts.CreateCut();
            newCut.Name = "975-1000*";
            newCut.LowerTemperature.ValueSI = 975;
            newCut.UpperTemperature.ValueSI = 1000;

            newCut = microCuts.CreateCut();
            newCut.Name = "1000-1050*";
            newCut.LowerTemperature.ValueSI = 1000;
            newCut.UpperTemperature.ValueSI = 1050;

            newCut = microCuts.CreateCut();
            newCut.Name = "1050-1100*";
            newCut.LowerTemperature.ValueSI = 1050;
            newCut.UpperTemperature.ValueSI = 1100;

            newCut = microCuts.CreateCut();
            newCut.Name = "1100-1150*";
            newCut.LowerTemperature.ValueSI = 1100;
            newCut.UpperTemperature.ValueSI = 1150;

            newCut = microCuts.CreateCut();
            newCut.Name = "1150+*";
            newCut.LowerTemperature.ValueSI = 1150;
            newCut.UpperTemperature.ValueSI = 1350;

            // The properties must be added before the cell loop, since it creates cells up to the
            // property count.
            GenerateMicroProps();

            IAfamPropertyInstanceList microProps = _microTable.Properties;
            for (int i = 0; i < microCuts.Length; ++i)
            {
                for (int j = 0; j < microProps.Length; ++j)
                {
                    _microTable.CreateAt(i, j);
                }
            }
            SetDirty();
        }

        /// <summary>
        /// Adds one instance for each global property marked GenerateMicrocut that has no
        /// parameter. lastProp only skips a name equal to the one just added. For example, the
        /// sequence A, A, B adds A once, but A, B, A adds A twice.
        /// </summary>
        protected virtual void GenerateMicroProps()
        {
            var microProps = _microTable.Properties;
            string lastProp = "";
            foreach(IAfamProperty prop in AfamPropertyList.GetTable().Properties)
            {
                if(prop.GenerateMicrocut && lastProp.CompareTo(prop.Name) != 0 && prop.ParameterName == null)
                {
                    microProps.CreatePropertyInstance(prop.Name);
                    lastProp = prop.Name;
                }
            }
        }

        #endregion

        #region Aspen Plus Methods

        /// <summary>
        /// These three methods delegate to the export helper, with GetCentroidPercent also passing
        /// the case calculator.
        /// </summary>
        public IAfamPropertiesForCutsTable GetAspenPlusPropertyTable()
        {
            return AfamAspenPlusExport.GetPropertyTable(this);
        }

        public double GetCentroidPercent(IAfamCutDescription cut, bool byVol)
        {
            return AfamAspenPlusExport.GetCentroidPercent(this, cut, byVol, _case.Calculator());
        }

        public IAfamPropertiesForCutsTable GetAspenPlusDistillationTable()
        {
            return AfamAspenPlusExport.GetDistillationTable(this);
        }

        #region Interface Accessors
        /// <summary>
        /// These four values are read from the case's distillation options, not stored on the
        /// assay.
        /// </summary>
        public double IBPOption
        {
            get { return _case.DistOptions.IBP; }
        }

        public double FBPOption
        {
            get { return _case.DistOptions.FBP; }
        }

        public int D2887Option
        {
            get { return _case.DistOptions.D2887Option; }
        }

        public int CurveFitOption
        {
            get { return _case.DistOptions.CurveFitOption; }
        }

        #endregion
        
        #endregion

        #region Private Events

        /// <summary>
        /// The three handlers pass their table with flag 0 (characterization), 1 (components) or 2
        /// (distillation).
        /// </summary>
        protected void _characterizationTable_TableChanged(object sender, TableChangedEventArgs e)
        {
            CharacterizedTableChanged(_characterizationTable, 0, e);
        }

        private void _characterizedComponents_TableChanged(object sender, TableChangedEventArgs e)
        {
            CharacterizedTableChanged(_characterizedComponents, 1, e);
        }

        private void _characterizedDistillation_TableChanged(object sender, TableChangedEventArgs e)
        {
            CharacterizedTableChanged(_characterizedDistillation, 2, e);
        }

        /// <summary>
        /// Logs cut and property edits of one result table and recuts it. A cut add is logged with
        /// actionFlag 1. A cut change is logged with actionFlag 0 unless a logged cut of the same
        /// table compares equal. A cut remove drops the first logged add whose cut is gone from the
        /// table, so an add followed by a remove leaves no entry. Property events follow the same
        /// rules and always recut. A cut change recuts only in the cases marked below.
        /// </summary>
        private void CharacterizedTableChanged(AfamPropertiesForCutsTable table, int tableFlag, TableChangedEventArgs e)
        {
            if (e.isCutEvent)
            {
                CutSetChangedEventArgs cutChange = e.CutEventArgs;
                bool recut = false;
                int changeIndex;

                switch (cutChange.ChangeType)
                {
                    case CutSetChangeType.Add:
                        changeIndex = cutChange.NewIndex;
                        _characterizationChange c = new _characterizationChange();
                        c.tableFlag = tableFlag;
                        c.isCutChange = true;
                        c.actionFlag = 1;                       
                        c.cut = table.Cuts[changeIndex];
                        _characterizationChanges.Add(c);
                        break;

                    case CutSetChangeType.Change:
                        IAfamCutDescription changedCut = table.Cuts[cutChange.OldIndex];
                        AfamCutDescription changedAfamCut = (AfamCutDescription)changedCut;

                        // search for this cut in our change list. It may have been added in during this session.
                        Boolean foundAdd = false;
                        for (int i = 0; i < _characterizationChanges.Count; ++i)
                        {
                            _characterizationChange test = _characterizationChanges[i];
                            if (test.tableFlag == tableFlag && test.isCutChange && changedAfamCut.CompareTo(test.cut) == 0)
                            {
                                foundAdd = true;
                                break;
                            }
                        }

                        if (!foundAdd)
                        {
                            _characterizationChange c1 = new _characterizationChange();
                            c1.tableFlag = tableFlag;
                            c1.isCutChange = true;
                            c1.actionFlag = 0;
                            c1.cut = changedCut;
                            _characterizationChanges.Add(c1);
                        }

                        // A changed hypothetical cut recuts only once both temperatures are
                        // defined, and a changed component cut only when it has a component name.
                        // Other changes are just logged.
                        if (changedCut.isHypo)
                        {
                            if (changedCut.LowerTemperature.VType != AfamValueType.AFAM_UNDEF
                                && changedCut.UpperTemperature.VType != AfamValueType.AFAM_UNDEF)
                            {
                                recut = true;
                            }
                        }
                        else if (changedCut.ComponentName != null && changedCut.ComponentName.Length > 0)
                        {
                            recut = true;
                        }
                        break;

                    case CutSetChangeType.Remove:
                        // A removed cut always triggers a recut, whether or not a logged add
                        // matched.
                        recut = true;

                        // search for this new cut in our change list. It may have been added and removed in this session.
                        int removeIndex = -1;
                        for (int i = 0; i < _characterizationChanges.Count; ++i)
                        {
                            _characterizationChange test = _characterizationChanges[i];
                            if (test.tableFlag == tableFlag && test.isCutChange && test.actionFlag == 1)
                            {
                                IAfamCutDescription testCut = test.cut;
                                if (table.Cuts.IndexOf(testCut) == -1)
                                {
                                    removeIndex = i;
                                    break;
                                }
                            }
                        }

                        if (removeIndex > -1)
                        {
                            _characterizationChanges.RemoveAt(removeIndex);
                        }
                        break;
                }
                if (recut)
                {
                    _case.Calculator().ReCut(this, table);
                }
            }
            if (e.isPropEvent)
            {
                PropertyInstanceListChangedEventArgs propChange = e.PropEventArgs;
                switch (propChange.ChangeType)
                {
                    case PropertyInstanceListChangeType.Add:
                        _characterizationChange c = new _characterizationChange();
                        c.tableFlag = tableFlag;
                        c.isCutChange = false;
                        c.actionFlag = 1;
                        c.property = table.Properties[propChange.NewIndex];
                        _characterizationChanges.Add(c);
                        break;

                    case PropertyInstanceListChangeType.Change:
                        IAfamPropertyInstance changedProp = table.Properties[propChange.OldIndex];
                        AfamPropertyInstance changedAfamProp = (AfamPropertyInstance)changedProp;

                        // search for this property in our change list. It may have been added in during this session.
                        Boolean foundAdd2 = false;
                        for (int i = 0; i < _characterizationChanges.Count; ++i)
                        {
                            _characterizationChange test = _characterizationChanges[i];
                            if (test.tableFlag == tableFlag && !test.isCutChange && changedAfamProp.CompareTo(test.property) == 0)
                            {
                                foundAdd2 = true;
                                break;
                            }
                        }

                        if (!foundAdd2)
                        {
                            _characterizationChange c1 = new _characterizationChange();
                            c1.tableFlag = tableFlag;
                            c1.isCutChange = false;
                            c1.actionFlag = 0;
                            c1.property = changedProp;
                            _characterizationChanges.Add(c1);
                        }
                        break;

                    case PropertyInstanceListChangeType.Remove:
                        int removeIndex = -1;
                        for (int i = 0; i < _characterizationChanges.Count; ++i)
                        {
                            _characterizationChange test = _characterizationChanges[i];
                            if (test.tableFlag == tableFlag && !test.isCutChange && test.actionFlag == 1)
                            {
                                IAfamPropertyInstance testProp = test.property;
                                if (table.Properties.IndexOf(testProp) == -1)
                                {
                                    removeIndex = i;
                                    break;
                                }
                            }
                        }

                        if (removeIndex > -1)
                        {
                            _characterizationChanges.RemoveAt(removeIndex);
                        }
                        break;
                }
                // Property events recut unconditionally, whatever the change type.
                _case.Calculator().ReCut(this, table);
            }
            SetDirty();
        }

        /// <summary>
        /// Skips the recalculation while Status is REGRESSION. Otherwise the calculator
        /// re-characterizes the guide point's property and the assay is marked dirty.
        /// </summary>
        public void GuidePointUpdate(AfamGuidePointTable gpTable)
        {
            if (_desc.Status != AfamAssayStatus.AFAM_ASSAYSTATUS_REGRESSION)
            {
                IAfamPropertyInstance prop = gpTable.Property;
                _case.Calculator().ReCharacterizeProperty(this, prop);
                SetDirty();  // Set assay dirty
            }
        }

        #endregion


        #region Factories

        /// <summary>
        /// These create new, unattached objects bound to the case.
        /// </summary>
        public IAfamPropertyInstance CreatePropertyInstance(string propertyName)
        {
            return new AfamPropertyInstance(_case, propertyName);
        }

        public IAfamCutDescription CreateCut()
        {
            return new AfamCutDescription(_case);
        }

        /// <summary>
        /// Created on first access as a value of the global "Temperature" property, so it is never
        /// null.
        /// </summary>
        public IAfamPropertyValue InitialBoilingPoint
        {
            get
            {
                if(_ibp == null)
                {
                    IAfamProperty p = AfamPropertyList.GetTable().Find("Temperature");
                    _ibp = new AfamPropertyValue(p, _case);
                }
                return _ibp;
            }
        }

        public IAfamPropertyValue FinalBoilingPoint
        {
            get
            {
                if(_fbp == null)
                {
                    IAfamProperty p = AfamPropertyList.GetTable().Find("Temperature");
                    _fbp = new AfamPropertyValue(p, _case);
                }
                return _fbp;
            }
        }

        public IAfamPropertyValue FinalLightEndBP
        {
            get
            {
                if( _lebp == null)
                {
                    IAfamProperty p = AfamPropertyList.GetTable().Find("Temperature");
                    _lebp = new AfamPropertyValue(p, _case);
                }
                return _lebp;
            }
            set { _lebp = (AfamPropertyValue)value; }
        }

        #endregion

        /// <summary>
        /// Case-wide pure values, keyed by property name and then by component display name.
        /// AdjustUserProperties reads them.
        /// </summary>
        public Dictionary<string, Dictionary<string, double>> PureUserValues
        {
            get => _case.PureCaseProps;
        }

        /// <summary>
        /// Removes the property from the referenced list, then the first instance of it from the
        /// micro table, the characterization table and the merged raw data, and marks the assay
        /// dirty. It always returns true.
        /// </summary>
        public bool RemoveUserProperty(string PropertyName)
        {
            if (_properties != null)
            {
                _properties.RemoveProperty(PropertyName);
            }

            if (_microTable != null)
            {
                var mcProp = _microTable.Properties.PropertyInstancesForProperty(PropertyName).FirstOrDefault();
                if (mcProp != null)
                {
                    _microTable.Properties.RemovePropertyInstance(mcProp);
                }
            }

            if (_characterizationTable != null)
            {
                var charProp = _characterizationTable.Properties.PropertyInstancesForProperty(PropertyName).FirstOrDefault();
                if (charProp != null)
                {
                    _characterizationTable.Properties.RemovePropertyInstance(charProp);
                }
            }

            if (MergedRawData != null)
            {
                var rawProp = MergedRawData.Properties.PropertyInstancesForProperty(PropertyName).FirstOrDefault();
                if (rawProp != null)
                {
                    MergedRawData.Properties.RemovePropertyInstance(rawProp);
                }
            }

            SetDirty();
            return true;
        }

        public bool AddUserProperty(string PropertyName)
        {
            return true;
        }
        
        #endregion


        #endregion

        #endregion

        #endregion

        #region Protected Members
        /// <summary>
        /// Gives classes in the same assembly the case's calculator.
        /// </summary>
        internal IAfamCalculateAssay GetPropCalculator()
        {
            return _case.Calculator();
        }
        #endregion

        #region Temporary Interface
        /// <summary>
        /// Creates a new property instance list bound to this case and assay.
        /// </summary>
        public IAfamPropertyInstanceList CreatePropertyInstanceList()
        {
            return new AfamPropertyInstanceList(_case, this);
        }

        public virtual IAfamPropertiesForCutsTable CreatePropertiesForCutsTable(string name)
        {
            return new AfamPropertiesForCutsTable(_case, this);
        }

        public virtual IAfamPropertiesForCutsTable CreateRawDataTable(string name)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The base MergedRawData, ComponentData, DistillationData and namedRawDataCuts all throw
        /// NotImplementedException. The overwrite, library and hide-raw-data paths above therefore
        /// need a subclass that provides them.
        /// </summary>
        public virtual IAfamPropertiesForCutsTable MergedRawData
        {
            get
            {
                throw new NotImplementedException();
            }
        }
        public virtual void OverWriteComponentInput(IAfamPropertiesForCutsTable table)
        {
            throw new NotImplementedException();
        }

        public virtual IAfamPropertiesForCutsTable ComponentData
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public virtual IAfamPropertiesForCutsTable DistillationData
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public virtual IDictionary<string, IAfamPropertiesForCutsTable> namedRawDataCuts
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public virtual IDictionary<string, IAfamPropertiesForCutsTable> namedCuts { get { throw new NotImplementedException(); } }

        public virtual IAfamBulkOptions PropertyBulkOptions
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        #endregion

        #region Private Classes
        /// <summary>
        /// One change-log entry. isCutChange selects whether cut or property is set, actionFlag is
        /// 1 for an add and 0 for a change, and tableFlag is 0, 1 or 2 for the characterization,
        /// component or distillation table.
        /// </summary>
        public struct _characterizationChange
        {
            public Boolean isCutChange;
            public IAfamCutDescription cut;
            public IAfamPropertyInstance property;
            public int actionFlag;
            public int tableFlag;
        }
        #endregion
    }
}
