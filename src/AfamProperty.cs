/*
 * Holds the full definition of one property: naming and aliases, units, an optional parameter,
 * blending, estimation, range and extrapolation settings, formula methods and an optional mixing
 * rule. Most setters store a value only when it differs from the current one and then raise
 * PropertyChanged through FireChange. Save writes a versioned binary record, and Restore reads
 * each later section only when the stored version number is high enough, so older records load
 * with default values for the sections they lack. CompareTo gives a graded, tolerance-based
 * comparison and AreEqual an exact one. Formula methods are stored as structs and handed out as
 * '@'-joined strings, which AddFormulaMethod parses back in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// AliasList and MixingParams return the live backing lists, so a caller who edits them changes
    /// this instance without raising PropertyChanged.
    /// </summary>
    internal class AfamProperty : IAfamProperty, IAfamVersionable, IAfamObject
    {
        /// <summary>
        /// A new Guid is made for each instance. Duplicate does not copy it, so a duplicate keeps
        /// its own uuid.
        /// </summary>
        private Guid _ident = Guid.NewGuid();

        /// <summary>
        /// FireChange raises this event. UpdateName, DisplayContext, BulkPropertyCalculation,
        /// PIMSTag, SetBaseProperty, the mixing-rule setters, AddMethod, AddBlendingMethod and
        /// AddInterpolationMethod change state without raising it.
        /// </summary>
        public event Infrastructure.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// This flag is static, so the entry-assembly check in OneTimeInit runs once per process,
        /// on the first parameterless construction.
        /// </summary>
        private static bool _first = true;
        /// <summary>
        /// OneTimeInit sets this to true when the entry assembly's file name contains
        /// librarybuilder in any letter case.
        /// </summary>
        private static bool _inLibrary = false;

        /// <summary>
        /// _first is cleared before anything else, so the check is not retried even when there is
        /// no entry assembly.
        /// </summary>
        private static void OneTimeInit()
        {
            _first = false;
            // GetEntryAssembly can return null, for example when the process was started from
            // unmanaged code. In that case no flag is set and nothing is traced.
            System.Reflection.Assembly assem = System.Reflection.Assembly.GetEntryAssembly();

            if (assem != null)
            {
                // Example: an entry assembly file LibraryBuilder.exe gives sname "LibraryBuilder".
                // Its lower-case form contains "librarybuilder" at index 0, so _inLibrary becomes
                // true.
                string sname = System.IO.Path.GetFileNameWithoutExtension(assem.Location);
                if (sname.ToLowerInvariant().IndexOf("librarybuilder") >= 0)
                {
                    _inLibrary = true;
                }
                System.Diagnostics.Trace.WriteLine("Program: "+sname);
            }
        }

        /// <summary>
        /// Only this constructor triggers the one-time entry-assembly check. The formula
        /// constructor below does not call OneTimeInit.
        /// </summary>
        public AfamProperty()
        {
            if (_first) OneTimeInit();
        }

        /// <summary>
        /// The group, the formulas and the independent-property list are stored only when
        /// isUserDefined is true. The list reference is kept as given, not copied, so later edits
        /// by the caller show through. When isUserDefined is false, group is ignored and the
        /// formula fields are reset.
        /// </summary>
        public AfamProperty(bool isUserDefined, string group, string UserDefinedFormula, string FormulaForEngine, List<String> independentProperties)
        {
            _isFormula = isUserDefined;
            if (_isFormula)
            {
                _groupName = group;
                _formulaString = UserDefinedFormula;
                _formulaStringForEngine = FormulaForEngine;
                _indepPropInstList = independentProperties;
                // Only user-defined formula properties get a mixing rule from this constructor.
                // Without one, the F-parameter and MinThreshold getters return -32767 and their
                // setters do nothing.
                _mixingRules = new HysysMixingRule();

                // This goes through the UnitDimensionName setter, which looks the name up in
                // AfamUnitTable. If no dimension has that name, _units stays null. FireChange runs
                // here before any handler can be attached, so no event reaches anyone.
                UnitDimensionName = "Unitless";
            }
            else
            {
                _formulaString = null;
                _formulaStringForEngine = null;
                _indepPropInstList = new List<string>();
            }
        }

        /// <summary>
        /// Copies every field through Duplicate and then raises at most one change event, after all
        /// fields are assigned. Listeners therefore never see a half-copied state.
        /// </summary>
        public void Duplicate(AfamProperty other, bool fireChange)
        {
            this.Duplicate(other);
            if (fireChange)
                this.FireChange();
        }

        /// <summary>
        /// Copies settings field by field without raising any event. Lists are copied into new List
        /// instances, so later edits on either object do not leak into the other. Unit dimensions,
        /// unit values and the calculation method are shared by reference. Fields not assigned here
        /// keep this instance's own values: the formula-method list, the base-property name, the
        /// default parameter value and its flag, and _ident.
        /// </summary>
        public void Duplicate(AfamProperty other)
        {
            _name = other._name;
            _abbreviation = other._abbreviation;
            _description = other._description;
            _outputFormat = other._outputFormat;
            _units = other._units;
            _defaultUnit = other._defaultUnit;
            _parameterType = other._parameterType;
            _parameterName = other._parameterName;
            _parameterUnits = other._parameterUnits;
            _preferredName = other._preferredName;
            _refsysName = other._refsysName;
            _microCut = other._microCut;
            _pureProperty = other._pureProperty;
            _canHaveGuidePoints = other._canHaveGuidePoints;
            _groupName = other._groupName;
            _propertyClass = other._propertyClass;

            _blendingMethod = other._blendingMethod;
            // This copy constructor fails if other._blendingMethods is null. A list built by
            // either constructor starts non-null.
            _blendingMethods = new List<string>(other._blendingMethods);

            _blendingFormula = other._blendingFormula;
            _blendingUnits = other._blendingUnits;

            _calculationMethod = other._calculationMethod;

            _estimationMethod = other._estimationMethod;
            _estimationMethodList = new List<String>(other._estimationMethodList);
            _estimationFormula = other._estimationFormula;
            _estimationUnits = other._estimationUnits;

            _gradient = other._gradient;

            _extrapolationBelowRange = other._extrapolationBelowRange;
            _extrapolationAboveRange = other._extrapolationAboveRange;
            _fixedValueBelowRange = other._fixedValueBelowRange;
            _fixedValueAboveRange = other._fixedValueAboveRange;
            _interpolationOptions = new List<String>(other._interpolationOptions);

            _lowerLimit = other._lowerLimit;
            _upperLimit = other._upperLimit;

            _rangeType = other._rangeType;
            _rangeLower = other._rangeLower;
            _rangeUpper = other._rangeUpper;
            _alpha = other._alpha;
            _beta = other._beta;
            _selectedMethod = other._selectedMethod;
            _methodOptions = new List<String>(other._methodOptions);
            _bulkPropCalc = other._bulkPropCalc;
            _displayContext = other._displayContext;
            _PIMSTag = other._PIMSTag;

            _aliasList = new List<String>(other._aliasList);

            _adjustable = other._adjustable;
            _adjustBulkValue = other._adjustBulkValue;

            _isFormula = other._isFormula;
            _formulaString = other._formulaString;
            _formulaStringForEngine = other._formulaStringForEngine;
            _indepPropInstList = new List<String>(other._indepPropInstList);
            if (other._mixingRules == null)
            {
                _mixingRules = null;
            }
            else
            {
                // The HysysMixingRule copy constructor gives this object its own rule. Editing
                // F-parameters on the duplicate therefore does not reach the source object through
                // this reference.
                _mixingRules = new HysysMixingRule(other._mixingRules);
            }

        }

        protected string _name;
        public string Name
        {
            get { return _name; }
            // The string setters in this class share one rule: they store and fire when the
            // current value is null or differs by string.CompareTo. A null current value fires
            // even when the new value is also null, and a non-null current value compared with
            // null counts as different.
            set
            {
                if ((_name == null) || (_name.CompareTo(value) != 0))
                {
                    _name = value;
                    FireChange();
                }
            }
        }

        /// <summary>
        /// Renames without raising PropertyChanged, unlike the Name setter.
        /// </summary>
        public void UpdateName(string name)
        {
            _name = name;
        }

        protected string _abbreviation;
        public string Abbreviation
        {
            get { return _abbreviation; }
            set
            {
                if ((_abbreviation == null) || (_abbreviation.CompareTo(value) != 0))
                {
                    _abbreviation = value;
                    FireChange();
                }
            }
        }

        protected string _description;
        public string Description
        {
            get { return _description; }
            set
            {
                if ((_description == null) || (_description.CompareTo(value) != 0))
                {
                    _description = value;
                    FireChange();
                }
            }
        }

        protected IAfamUnitDimension _units;
        public IAfamUnitDimension Units
        {
            get { return _units; }
            // Equality here is by dimension Name. Assigning a different object with the same Name
            // keeps the existing object and raises no event.
            set
            {
                if (value == null)
                {
                    if (_units != null)
                    {
                        _units = null;
                        this.FireChange();
                    }
                }
                else
                {
                    if ((_units == null) || (_units.Name.CompareTo(value.Name) != 0))
                    {
                        _units = value;
                        FireChange();
                    }
                }
            }
        }

        /// <summary>
        /// Reading or writing this throws every time. The _calculationMethod field behind it is
        /// touched only by Duplicate, CompareTo and AreEqual.
        /// </summary>
        public IAfamCalculationMethod CalculationMethod
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Returns the per-instance Guid from _ident.
        /// </summary>
        public Guid uuid => _ident;

        protected IList<string> _aliasList = new List<String>();

        /// <summary>
        /// Exposes the live list. AddAlias is the member that also raises PropertyChanged.
        /// </summary>
        public IList<String> AliasList => _aliasList;

        protected string _preferredName;
        public string PreferredName
        {
            get
            {
                // This getter has a side effect. A preferred name that is no longer in the alias
                // list is cleared, and then Name is returned. Example: with aliases ["API"] and a
                // preferred name "Gravity", the getter sets _preferredName to null and returns
                // _name.
                if ((_preferredName != null) && (!_aliasList.Contains(_preferredName)))
                    _preferredName = null;

                return (_preferredName != null) ? _preferredName : _name;
            }
            set
            {
                if ((_preferredName == null) || (_preferredName.CompareTo(value) != 0))
                {
                    _preferredName = value;
                    FireChange();
                }
            }
        }

        protected string _refsysName;
        public string RefsysName
        {
            get
            {
                // Follows the same rule as PreferredName: a stored name that is not in the alias
                // list is dropped, and the getter falls back to Name.
                if ((_refsysName != null) && (!_aliasList.Contains(_refsysName)))
                    _refsysName = null;

                return (_refsysName != null) ? _refsysName : _name;
            }
            set
            {
                if ((_refsysName == null) || (_refsysName.CompareTo(value) != 0))
                {
                    _refsysName = value;
                    FireChange();
                }
            }
        }

        protected AfamValueType _parameterType;
        public AfamValueType ParameterType
        {
            get { return _parameterType; }
            set
            {
                // The npos value is rejected with an AfamValueTypeException before any comparison,
                // so it can never be stored through this setter. Restore assigns _parameterType
                // directly and maps unknown tokens to None instead.
                if (value == AfamValueType.AFAM_VALTYPE_npos)
                    throw new AfamValueTypeException();

                if (_parameterType != value)
                {
                    _parameterType = value;
                    FireChange();
                }
            }
        }

        protected string _parameterName;
        public string ParameterName
        {
            get { return _parameterName; }
            set
            {
                if ((_parameterName == null) || (_parameterName.CompareTo(value) != 0))
                {
                    _parameterName = value;
                    this.FireChange();
                }
            }
        }

        protected IAfamUnitDimension _parameterUnits;
        public IAfamUnitDimension ParameterUnits
        {
            get { return _parameterUnits; }
            set
            {
                // Like Units, this compares by dimension Name, so a different object with the same
                // name is not stored.
                if ((_parameterUnits == null) || (_parameterUnits.Name.CompareTo(value.Name) != 0))
                {
                    _parameterUnits = value;
                    FireChange();
                }
            }
        }

        public string ParameterUnitDimensionName
        {
            get
            {
                if (_parameterUnits == null) return null;
                return _parameterUnits.Name;
            }
            set
            {
                // Null and "" both mean no parameter unit. The event fires only if a unit was set.
                if ((value == null) || (value == ""))
                {
                    if (_parameterUnits != null)
                    {
                        _parameterUnits = null;
                        FireChange();
                    }
                }
                else
                {
                    // The name is resolved through the global unit table. An unknown name is
                    // ignored silently and the previous parameter unit stays in place.
                    IAfamUnitDimension newUnits = AfamUnitTable.GetTable().FindDimension(value);
                    if (newUnits != null)
                    {
                        if (_parameterUnits == null)
                        {
                            _parameterUnits = newUnits;
                            FireChange();
                        }
                        else
                        {
                            if (_parameterUnits.Name.CompareTo(newUnits.Name) != 0)
                            {
                                _parameterUnits = newUnits;
                                FireChange();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This flag records whether a default parameter value was ever set. Save writes the double
        /// only when it is true, and Restore reads the double only when it is true.
        /// </summary>
        protected bool _hasDefaultParameterValue;
        protected double _paramaterDefaultValue;
        public double ParameterDefaultValue
        {
            get { return _paramaterDefaultValue; }
            set
            {
                // The first assignment always counts as a change because the flag flips from false
                // to true. Example: setting 0.0 on a fresh instance raises PropertyChanged even
                // though the stored double was already 0.0. Setting 0.0 again afterwards raises
                // nothing.
                bool changed = !_hasDefaultParameterValue;
                _hasDefaultParameterValue = true;
                if (_paramaterDefaultValue != value)
                {
                    changed = true;
                    _paramaterDefaultValue = value;
                }
                if (changed)
                    FireChange();
            }
        }

        protected bool _microCut;
        public bool GenerateMicrocut
        {
            get { return _microCut; }
            set
            {
                if (_microCut != value)
                {
                    _microCut = value;
                    FireChange();
                }
            }
        }

        protected bool _pureProperty;
        public bool IsPureProperty
        {
            get { return _pureProperty; }
            set
            {
                if (_pureProperty != value)
                {
                    _pureProperty = value;
                    FireChange();
                }
            }
        }

        public bool CanInput
        {
            // True only for the Input and All display contexts. The setter throws, so input
            // capability is controlled through DisplayContext.
            get { return ((_displayContext == AfamDisplayContext.Input) || (_displayContext == AfamDisplayContext.All)); }
            set { throw new NotSupportedException(); }
        }

        protected bool _canHaveGuidePoints;
        public bool CanHaveGuidePoints
        {
            get { return _canHaveGuidePoints; }
            set
            {
                if (_canHaveGuidePoints != value)
                {
                    _canHaveGuidePoints = value;
                    FireChange();
                }
            }
        }

        /// <summary>
        /// BulkPropertyCalculation writes this field directly with no change check and no event.
        /// CompareTo treats a difference here as serious and returns -1.
        /// </summary>
        protected string _bulkPropCalc;

        public string BulkPropertyCalculation
        {
            get { return _bulkPropCalc; }
            set { _bulkPropCalc = value; }
        }

        protected string _PIMSTag;
        public string PIMSTag
        {
            get { return _PIMSTag; }
            set { _PIMSTag = value; }
        }
        /// <summary>
        /// Returns 0 when both are null, -1 when exactly one is null, and 1 when both exist. A
        /// result of 1 tells the caller that it still has to compare the contents.
        /// </summary>
        int CanCompareObjects(object o1, object o2)
        {
            if ((o1 == null) && (o2 == null))
                return 0;
            if ((o1 == null) || (o2 == null))
                return -1;

            return 1;
        }
        /// <summary>
        /// Treats two doubles as equal when they differ by less than 1% of the larger magnitude.
        /// Otherwise it orders them numerically.
        /// </summary>
        int RealCompare(double d1, double d2)
        {
            if (d1 == d2)
                return 0;

            // Example: 100 vs 100.5 gives 0.5/100.5, about 0.005, so the result is 0. 100 vs 102
            // gives 2/102, about 0.0196, so the result is -1 because d1 < d2. 0 vs 0.001 gives a
            // fraction of 1, so the values count as different. Equal values, including two zeros,
            // return before the division.
            double frac = Math.Abs(d2 - d1) / Math.Max(Math.Abs(d2), Math.Abs(d1));
            if (frac < 0.01)
                return 0;

            if (d1 > d2)
                return 1;

            return -1;
        }
        /// <summary>
        /// Null and "" are equal to each other. Otherwise a null string sorts after any non-null
        /// string, and two non-null strings use string.CompareTo. Example: ("", null) gives 0 and
        /// (null, "a") gives 1.
        /// </summary>
        int StringCompare(string s1, string s2)
        {
            if (string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2))
                return 0;
            if (s1 == null)
                return 1;
            if (s2 == null)
                return -1;

            return s1.CompareTo(s2);
        }
        /// <summary>
        /// Null lists follow the same ordering as StringCompare. A longer list sorts after a
        /// shorter one before any element is looked at, and lists of equal length compare element
        /// by element.
        /// </summary>
        int StringListCompare(IList<string> l1, IList<String> l2)
        {
            if ((l1 == null) && (l2 == null))
                return 0;
            if (l1 == null)
                return 1;
            if (l2 == null)
                return -1;
            if (l1.Count > l2.Count)
                return 1;
            if (l1.Count < l2.Count)
                return -1;

            for (int ndx = 0; ndx < l1.Count; ndx++)
            {
                string s1 = l1[ndx];
                string s2 = l2[ndx];
                if ((s1 == null) && (s2 == null))
                    return 0;
                if (s1 == null)
                    return 1;
                if (s2 == null)
                    return -1;
                int res = s1.CompareTo(s2);
                if (res != 0)
                    return res;
            }

            return 0;
        }
        /// <summary>
        /// This is not an ordering. It returns -1 as soon as a field that affects calculation
        /// differs, 1 when only descriptive or list fields differ, and 0 when nothing checked
        /// differs. Each check returns at the first difference, so the result reflects the earliest
        /// differing field in the sequence below. Doubles use RealCompare's 1% tolerance, and units
        /// are compared by Name.
        /// </summary>
        public int CompareTo(AfamProperty other)
        {
            // Example: if this has no units and other has units, CanCompareObjects returns -1 and
            // so does CompareTo. If both have units but their Names differ, the second test
            // returns -1.
            int res = CanCompareObjects(_units, other._units);
            if (res == -1)
                return -1;

            if ((res == 1) && (_units.Name.CompareTo(other._units.Name) != 0))
                return -1;

            if (_parameterType != other._parameterType)
                return -1;
            res = CanCompareObjects(_parameterName, other._parameterName);
            if (res == -1)
                return -1;

            if ((res == 1) && (_parameterName.CompareTo(other._parameterName) != 0))
                return -1;

            res = CanCompareObjects(_parameterUnits, other._parameterUnits);
            if (res == -1)
                return -1;

            if ((res == 1) && (_parameterUnits.Name.CompareTo(other._parameterUnits.Name) != 0))
                return -1;

            if (StringCompare(_blendingMethod, other._blendingMethod) != 0)
                return -1;

            if (StringCompare(_blendingFormula, other._blendingFormula) != 0)
                return -1;

            res = CanCompareObjects(_blendingUnits, other._blendingUnits);
            if (res == -1)
                return -1;

            if ((res == 1) && (_blendingUnits.Name.CompareTo(other._blendingUnits.Name) != 0))
                return -1;

            if (_calculationMethod != other._calculationMethod)
                return -1;

            if (StringCompare(_estimationMethod, other._estimationMethod) != 0)
                return -1;

            if (StringCompare(_estimationFormula, other._estimationFormula) != 0)
                return -1;

            res = CanCompareObjects(_estimationUnits, other._estimationUnits);
            if (res == -1)
                return -1;

            if ((res == 1) && (_estimationUnits.Name.CompareTo(other._estimationUnits.Name) != 0))
                return -1;

            if (_gradient != other._gradient)
                return -1;

            if (StringCompare(_extrapolationBelowRange, other._extrapolationBelowRange) != 0)
                return -1;

            if (StringCompare(_extrapolationAboveRange, other._extrapolationAboveRange) != 0)
                return -1;

            if (RealCompare(_fixedValueBelowRange, other._fixedValueBelowRange) != 0)
                return -1;

            if (RealCompare(_fixedValueAboveRange, other._fixedValueAboveRange) != 0)
                return -1;

            if (RealCompare(_lowerLimit, other._lowerLimit) != 0)
                return -1;

            if (RealCompare(_upperLimit, other._upperLimit) != 0)
                return -1;

            if (this._rangeType != other._rangeType)
                return -1;
            if (RealCompare(_rangeLower, other._rangeLower) != 0)
                return -1;

            if (RealCompare(_rangeUpper, other._rangeUpper) != 0)
                return -1;

            if (RealCompare(_alpha, other._alpha) != 0)
                return -1;

            if (RealCompare(_beta, other._beta) != 0)
                return -1;

            if (StringCompare(_selectedMethod, other._selectedMethod) != 0)
                return -1;

            if (StringCompare(_bulkPropCalc, other._bulkPropCalc) != 0)
                return -1;

            // Every check above returns -1. From here on, differences in descriptive fields, list
            // contents and the default unit return 1.
            if (StringCompare(_abbreviation, other._abbreviation) != 0)
                return 1;         // this is not serious enough for a non-compare

            if (StringCompare(_description, other._description) != 0)
                return 1;         // this is not serious enough for a non-compare

            if (StringCompare(_outputFormat, other._outputFormat) != 0)
                return 1;         // this is not serious enough for a non-compare

            if (StringCompare(_preferredName, other._preferredName) != 0)
                return 1;         // this is not serious enough for a non-compare

            if (StringCompare(_refsysName, other._refsysName) != 0)
                return 1;         // this is not serious enough for a non-compare

            if (_microCut != other._microCut)
                return 1;         // this is not serious enough for a non-compare

            if (_pureProperty != other._pureProperty)
                return 1;         // this is not serious enough for a non-compare

            if (_canHaveGuidePoints != other._canHaveGuidePoints)
                return 1;         // this is not serious enough for a non-compare

            if (_propertyClass != other._propertyClass)
                return 1;         // this is not serious enough for a non-compare

            if (_displayContext != other._displayContext)
                return 1;         // this is not serious enough for a non-compare

            if (StringCompare(_groupName, other._groupName) != 0)
                return 1;         // this is not serious enough for a non-compare

            if (StringCompare(_PIMSTag, other._PIMSTag) != 0)
                return 1;         // this is not serious enough for a non-compare

            if (StringListCompare(_blendingMethods, other._blendingMethods) != 0)
                return 1;         // this is not serious enough for a non-compare

            if (StringListCompare(_estimationMethodList, other._estimationMethodList) != 0)
                return 1;         // this is not serious enough for a non-compare

            if (StringListCompare(_interpolationOptions, other._interpolationOptions) != 0)
                return 1;         // this is not serious enough for a non-compare

            if (StringListCompare(_methodOptions, other._methodOptions) != 0)
                return 1;         // this is not serious enough for a non-compare

            if (StringListCompare(_aliasList, other._aliasList) != 0)
                return 1;         // this is not serious enough for a non-compare

            // The default unit is compared by Name only. Either side missing while the other is
            // present counts as a difference of 1.
            if (_defaultUnit == null)
            {
                if (other._defaultUnit != null)
                    return 1;
            }
            else
            {
                if (other._defaultUnit == null)
                    return 1;

                if (_defaultUnit.Name.CompareTo(other._defaultUnit.Name) != 0)
                    return 1;
            }

            // These flags, and the formula flag below, return -1 again. They are reached only when
            // all the descriptive checks above matched, so moving checks around changes which
            // result a multi-field difference produces.
            if (_adjustable != other._adjustable)
                return -1;
            if (_adjustBulkValue != other._adjustBulkValue)
                return -1;

            if (_isFormula != other._isFormula)
            {
                return -1;
            }

            // The formula texts and the independent-property list are checked last. Once
            // _isFormula matches, a difference in them counts only as 1.
            if (StringCompare(_formulaString, other._formulaString) != 0)
                return 1;         // this is not serious enough for a non-compare

            if (StringCompare(_formulaStringForEngine, other._formulaStringForEngine) != 0)
                return 1;         // this is not serious enough for a non-compare

            if (StringListCompare(_indepPropInstList, other._indepPropInstList) != 0)
                return 1;         // this is not serious enough for a non-compare

            return 0;

        }

        /// <summary>
        /// This member and the version and difference members below throw NotSupportedException on
        /// every access, so callers using IAfamVersionable or IAfamObject must not reach them
        /// through this class.
        /// </summary>
        public DateTime CreationData => throw new NotSupportedException();

        public string VersionIdentifier
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public bool IsLatest => throw new NotSupportedException();

        public IAfamVersionable Previous
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public IAfamVersionable Next
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public IAfamVersionable[] AllVersions => throw new NotSupportedException();


        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            throw new NotSupportedException();
        }

        public Guid ObjectType => throw new NotSupportedException();

        /// <summary>
        /// Save writes this as the current record version when no target release is requested.
        /// Restore handles every section up to it, with the mixing-rule flag read only for version
        /// &gt; 17.
        /// </summary>
        private const int _internalVersion = 18;
        /// <summary>
        /// Maps a target release number to the record version that release can read. A dver not
        /// listed here falls back to the 33.0 entry when below 34.0, otherwise to _internalVersion.
        /// </summary>
        private static Dictionary<double, int> _versionMap = new Dictionary<double, int>() { { 33.0, 17 } };

        /// <summary>
        /// Writes one record to the stream: an Int32 version first, then the sections in the fixed
        /// order that Restore reads them. Strings are length-prefixed by BinaryWriter, and most
        /// null strings are written as "". The writer is not disposed, so the caller's stream stays
        /// open and positioned after the record. Nested unit-value and mixing-rule records are
        /// written into the same stream.
        /// </summary>
        public void Save(Stream saveStream, double dver = -1.0)
        {
            // Version 1
            BinaryWriter writer = new BinaryWriter(saveStream);

            // Chooses the version number for a target release dver. Example: dver 33.0 is in the
            // map and gives 17. dver 32.5 is not in the map but is below 34.0, so it also gives
            // 17. dver 35.0 gives _internalVersion 18. The default of -1.0 skips the map and
            // writes 18.
            if (dver > -1.0)
            {
                if (_versionMap.ContainsKey(dver))
                {
                    writer.Write(_versionMap[dver]);
                }
                else if (dver < 34.0)
                {
                    writer.Write(_versionMap[33.0]);
                }
                else
                {
                    writer.Write(_internalVersion);
                }

            }
            else
            {
                writer.Write(_internalVersion);

            }


            writer.Flush();
            // _name is written as-is with no null substitution, unlike the string fields that
            // follow, which write "" for null.
            writer.Write(_name);
            if (_abbreviation != null)
                writer.Write(_abbreviation);
            else
                writer.Write("");
            if (_description != null)
                writer.Write(_description);
            else
                writer.Write("");
            if (_outputFormat != null)
                writer.Write(_outputFormat);
            else
                writer.Write("");
            if (_units != null)
                writer.Write(_units.Name);
            else
                writer.Write("");
            // Aliases are written as a count followed by that many strings. A null alias is
            // written as "" and comes back from Restore as "", not null.
            int n = _aliasList.Count;
            writer.Write(n);
            foreach (string s in _aliasList)
            {
                if (s != null)
                    writer.Write(s);
                else
                    writer.Write("");
            }

            // Version 2 (begin)
            switch (_parameterType)
            {
                case AfamValueType.AFAM_VALTYPE_Real:
                    writer.Write("Real");
                    break;

                case AfamValueType.AFAM_VALTYPE_String:
                    writer.Write("String");
                    break;

                case AfamValueType.AFAM_VALTYPE_Integer:
                    writer.Write("Integer");
                    break;

                default:
                    writer.Write("None");
                    break;
            }

            // The parameter name and unit name are written only for a non-None type, and Restore
            // reads them under the same condition. Adding fields here without mirroring them in
            // Restore would shift every later read.
            if (_parameterType != AfamValueType.AFAM_VALTYPE_None)
            {
                if (_parameterName == null)
                    writer.Write("");
                else
                    writer.Write(_parameterName);
                if (_parameterUnits == null)
                    writer.Write("");
                else
                    writer.Write(_parameterUnits.Name);
            }
            // Version 2 (end)

            // Version 3 (begin)
            writer.Write(_microCut);
            // Writes four booleans in a fixed order: microcut, pure property, a placeholder that
            // Restore reads and discards, and guide points. The group name follows them.
            writer.Write(_pureProperty);
            writer.Write(true);             // garbage filler
            writer.Write(_canHaveGuidePoints);
            if (_groupName == null)
                writer.Write("");
            else
                writer.Write(_groupName);
            // Version 3 (end)

            // Version 4 (begin)
            writer.Write(_hasDefaultParameterValue);
            // The double follows only when the flag is true, so the record length depends on this
            // flag.
            if (_hasDefaultParameterValue)
                writer.Write(_paramaterDefaultValue);
            //Version 4 (end)

            // Version 5 (begin)
            switch (_propertyClass)
            {
                case AfamPropertyClass.Component: writer.Write("Component"); break;
                case AfamPropertyClass.Distillation: writer.Write("Distillation"); break;
                // OutputOnly is written as the token "Summary", and Restore maps "Summary" back to
                // OutputOnly. Any class other than the three listed is written as "Internal".
                case AfamPropertyClass.OutputOnly: writer.Write("Summary"); break;
                default: writer.Write("Internal"); break;
            }
            // Version 5 (end)

            // Version 6 (begin)
            writer.Write(_blendingMethods.Count);
            // Lists here are written as a count followed by the strings, without a null check on
            // the entries.
            foreach (String s in _blendingMethods)
                writer.Write(s);

            if (_blendingMethod == null)
                writer.Write("");
            else
                writer.Write(_blendingMethod);
            
            if (_estimationMethod == null)
                writer.Write("");
            else
                writer.Write(_estimationMethod);
            writer.Write(_estimationMethodList.Count);
            foreach (String s in _estimationMethodList)
                writer.Write(s);
            if (_estimationUnits == null)
                writer.Write("");
            else
                writer.Write(_estimationUnits.Name);
            // Gradient is written as a text token. Restore recognises only "Increasing" and
            // "Decreasing" and treats anything else as None.
            switch (_gradient)
            {
                case AfamGradientType.Increasing: writer.Write("Increasing"); break;
                case AfamGradientType.Decreasing: writer.Write("Decreasing"); break;
                default: writer.Write("None"); break;
            }

            // The interpolation options use the count-prefixed list layout. Restore reads this
            // layout only for version 10 and later. For earlier versions it reads one string
            // instead.
            writer.Write(_interpolationOptions.Count);
            foreach (String s in _interpolationOptions)
                writer.Write(s);

            // Version 6 (end)

            switch (_rangeType)
            {
                // The range type token is followed by six doubles in a fixed order: range lower,
                // range upper, lower limit, upper limit, alpha and beta. Restore reads them back
                // in the same order.
                case AfamPropertyRange.Range: writer.Write("Range"); break;
                default: writer.Write("Whole"); break;
            }

            writer.Write(_rangeLower);
            writer.Write(_rangeUpper);
            writer.Write(_lowerLimit);
            writer.Write(_upperLimit);
            writer.Write(_alpha);
            writer.Write(_beta);
            if (_PIMSTag == null)
                writer.Write("");
            else
                writer.Write(_PIMSTag);

            // Version 7 (begin)
            switch (_displayContext)
            {
                // An unlisted display context is written as "All", and Restore maps any unknown
                // token to All.
                case AfamDisplayContext.None:
                    writer.Write("None"); break;

                case AfamDisplayContext.Input:
                    writer.Write("Input"); break;

                case AfamDisplayContext.Output:
                    writer.Write("Output"); break;

                default:
                    writer.Write("All"); break;
            }

            if (_bulkPropCalc == null)
                writer.Write("");
            else
                writer.Write(_bulkPropCalc);
            // Version 7 (end)

            // Version 9 (begin)
            writer.Write(_methodOptions.Count);
            // The method options list is followed by the selected method, with null written as "".
            foreach (string s in _methodOptions)
                writer.Write(s);
            if (_selectedMethod == null)
                writer.Write("");
            else
                writer.Write(_selectedMethod);
            // Version 9 (end)

            // Version 11 (begin)
            if (_extrapolationBelowRange == null)
                writer.Write("");
            else
                writer.Write(_extrapolationBelowRange);
            if (_extrapolationAboveRange == null)
                writer.Write("");
            else
                writer.Write(_extrapolationAboveRange);
            // These doubles are written unconditionally, and Restore reads them for version 11 and
            // later.
            writer.Write(_fixedValueBelowRange);
            writer.Write(_fixedValueAboveRange);
            //Version 11(end)

            if (_defaultUnit == null)
                writer.Write(false);
            else
            {
                // A true flag tells Restore that a nested unit-value record follows. The writer
                // flushes the underlying stream before handing that stream to _defaultUnit.Save,
                // which receives the same dver.
                writer.Write(true);
                writer.Flush();
                _defaultUnit.Save(saveStream, dver);
            }
            // Version 12 (end)

            writer.Write(_adjustable);

            // Version 14 (begin)
            if (String.IsNullOrEmpty(_basePropertyName))
                writer.Write("");
            else
                writer.Write(_basePropertyName);

            // Version 14 (end)
            writer.Flush();

            // Version 15 (begin)
            writer.Write(_adjustBulkValue);
            // Version 15 (end)
            writer.Flush();

            // The formula texts and the independent-property list are written only when the flag
            // is true, matching Restore's version-16 branch.
            writer.Write(_isFormula);

            if (_isFormula)
            {
                if (String.IsNullOrEmpty(_formulaString))
                    writer.Write("");
                else
                    writer.Write(_formulaString);
                writer.Flush();

                if (String.IsNullOrEmpty(_formulaStringForEngine))
                    writer.Write("");
                else
                    writer.Write(_formulaStringForEngine);
                writer.Flush();

                // A null list is written as a count of 0, which Restore reads back as an empty
                // list.
                if (_indepPropInstList == null)
                    writer.Write(0);
                else
                {
                    writer.Write(_indepPropInstList.Count);
                    foreach (string s in _indepPropInstList)
                        writer.Write(s);
                }
            }

            writer.Flush();

            // Formula methods are written for every target version. Save only ever writes version
            // 17 or 18, and Restore reads this block for version > 16, so every record Save
            // produces carries it.
            writer.Write(_formulaMethods.Count);
            foreach (_FormulaMethods formulaMethod in _formulaMethods)
            {
                writer.Write(formulaMethod.methodName);
                writer.Write(formulaMethod.formulaString);
                writer.Write(formulaMethod.formulaStringForEngine);
                writer.Flush();
                writer.Write(formulaMethod.indepPropInstList.Count);
                foreach (string s in formulaMethod.indepPropInstList)
                    writer.Write(s);
            }

            // Records written for a release below 34.0 carry version 17 and stop here without the
            // mixing-rule flag. Restore reads that flag only when the version is above 17.
            // Example: dver 33.5 writes 17 and returns, while dver 34.0 writes 18 and continues.
            if (dver > -1.0 && dver < 34.0)
            {
                // if we are making an older version database then we shouldn't write database entries which are not supported.
                return;
            }

            // A boolean flag comes first, then the nested mixing-rule record in the same stream
            // when a rule exists.
            bool mixingDefined = (_mixingRules != null);
            writer.Write(mixingDefined);
            if (mixingDefined)
                _mixingRules.Save(saveStream, dver);

            writer.Flush();
        }

        /// <summary>
        /// Holds one named alternative formula. As a struct it is copied by value in foreach loops
        /// and list reads, but indepPropInstList is a reference, so copies share the same list.
        /// </summary>
        public struct _FormulaMethods
        {
            public string methodName;
            public string formulaString;
            public string formulaStringForEngine;
            public List<String> indepPropInstList;
        }

        /// <summary>
        /// Maps two legacy property names to their current names during Restore. Any other name is
        /// returned unchanged.
        /// </summary>
        public static string FixupName(string oldName)
        {
            if (oldName.CompareTo("CharacterizationFactor") == 0)
            {
                return "Watson K";
            }
            if (oldName.CompareTo("Acidity") == 0)
            {
                return "TotalAcidNumber";
            }
            return oldName;
        }

        /// <summary>
        /// Names listed here get microcut forced on during Restore when the stored flag is false.
        /// </summary>
        List<String> _updateMicrocut = new List<string>() { "Color" };

        public bool FixupMicroCut(string name)
        {
            return _updateMicrocut.Contains(name);
        }
        /// <summary>
        /// Names listed here are forced to adjustable during Restore, whatever value was stored.
        /// </summary>
        List<String> _fixAdjustable = new List<string>()
        {
            "CarbonByWt", "HydrogenByWt"
        };

        public bool FixupAdjustable(string name)
        {
            return _fixAdjustable.Contains(name);
        }

        /// <summary>
        /// Reads a record in the layout written by Save, starting at the stream's current position,
        /// and gates each section on the stored version. Sections missing from older records leave
        /// the fields with their current values. The alias, blending, estimation and method-option
        /// lists are appended to rather than cleared, so restoring into an instance that already
        /// has entries keeps those entries.
        /// </summary>
        public void Restore(Stream saveStream)
        {
            BinaryReader reader = new BinaryReader(saveStream);
            int version = reader.ReadInt32();
            string strRead;

            // Version 1 (begin)
            _name = reader.ReadString();
            // The rename happens before any name-based fixups below, so the microcut, adjustable
            // and unitless checks all see the current name.
            _name = FixupName(_name);
            _abbreviation = reader.ReadString();
            _description = reader.ReadString();
            _outputFormat = reader.ReadString();
            string storedUnitName = reader.ReadString();
            // This property is always restored without a unit dimension, whatever unit name was
            // stored.
            if (_name == "CtoHRatioByWt")
                storedUnitName = "";
            // The unit is resolved through the UnitDimensionName setter and the unit table. An
            // unknown name leaves _units unchanged, and later unit-value lookups depend on it.
            if (storedUnitName.Length > 0)
                this.UnitDimensionName = storedUnitName;

            // A version 0 record has no alias list, so the count is read only for version 1 and
            // later.
            if (version > 0)
            {
                int n = reader.ReadInt32();
                for (int ndx = 0; ndx < n; ndx++)
                {
                    _aliasList.Add(reader.ReadString());
                }
            }
            // Version 1 (end)

            // Version 2 (begin)
            if (version > 1)
            {
                strRead = reader.ReadString();
                switch (strRead)
                {
                    case "Real":
                        _parameterType = AfamValueType.AFAM_VALTYPE_Real;
                        break;

                    case "String":
                        _parameterType = AfamValueType.AFAM_VALTYPE_String;
                        break;

                    case "Integer":
                        _parameterType = AfamValueType.AFAM_VALTYPE_Integer;
                        break;

                    // Any token other than the three known ones, including "None", gives type
                    // None, and then no parameter name or unit follows in the stream.
                    default:
                        _parameterType = AfamValueType.AFAM_VALTYPE_None;
                        break;
                }

                if (_parameterType != AfamValueType.AFAM_VALTYPE_None)
                {
                    _parameterName = reader.ReadString();
                    strRead = reader.ReadString();
                    // The parameter unit is resolved by name through the setter. An empty name
                    // leaves _parameterUnits untouched.
                    if (strRead.Length > 0)
                        this.ParameterUnitDimensionName = strRead;
                }
            }
            // Version 2 (end)

            // Version 3 (begin)
            if (version > 2)
            {
                _microCut = reader.ReadBoolean();
                // Stored records for names in _updateMicrocut come back with microcut on, even if
                // they were saved with it off.
                if (!_microCut && FixupMicroCut(_name))
                {
                    _microCut = true;
                }
                _pureProperty = reader.ReadBoolean();

                // Consumes the placeholder boolean that Save writes, keeping the reader aligned
                // with the fields that follow.
                bool ignored = reader.ReadBoolean();

                _canHaveGuidePoints = reader.ReadBoolean();
                strRead = reader.ReadString();
                // An empty stored group name becomes null, undoing Save's null-to-"" substitution.
                if (strRead.Length > 0)
                    _groupName = strRead;
                else
                    _groupName = null;
            }
            // Version 3 (end)

            // Version 4 (begin)
            if (version > 3)
            {
                _hasDefaultParameterValue = reader.ReadBoolean();
                if (_hasDefaultParameterValue)
                    _paramaterDefaultValue = reader.ReadDouble();
            }
            // Version 4 (end)

            // Version 5 (begin)
            if (version > 4)
            {
                strRead = reader.ReadString();
                switch (strRead)
                {
                    case "Component":
                        _propertyClass = AfamPropertyClass.Component;
                        break;

                    case "Distillation":
                        _propertyClass = AfamPropertyClass.Distillation;
                        break;

                    // "Input", "Summary" and "OutputOnly" all map to OutputOnly. Unknown tokens
                    // map to Internal.
                    case "Input":
                        _propertyClass = AfamPropertyClass.OutputOnly;
                        break;

                    case "Summary":
                        _propertyClass = AfamPropertyClass.OutputOnly;
                        break;

                    case "OutputOnly":
                        _propertyClass = AfamPropertyClass.OutputOnly;
                        break;

                    default:
                        _propertyClass = AfamPropertyClass.Internal;
                        break;
                }
            }
            // Version 5 (end)

            if (version > 4)
            {
                // Version 6 (begin)
                if (version < 6)
                {
                    // Version 5 records store a single blending token, a formula and a unit name
                    // instead of a method list. Example: "Volume" maps to "VolumeBlend", "Formula"
                    // maps to "FIX", and any other token maps to "MassBlend".
                    strRead = reader.ReadString();
                    switch (strRead)
                    {
                        case "Volume": _blendingMethod = "VolumeBlend"; break;
                        case "Formula": _blendingMethod = "FIX"; break;
                        default: _blendingMethod = "MassBlend"; break;
                    }
                    strRead = reader.ReadString();
                    if (strRead.Length > 0)
                        _blendingFormula = strRead;
                    strRead = reader.ReadString();
                    // The blending unit is looked up among the values of the unit dimension
                    // restored earlier from storedUnitName.
                    if (strRead.Length > 0)
                        _blendingUnits = _units.FindValue(strRead);
                }
                else
                {
                    // From version 6 on, the blending methods list is stored with a count prefix
                    // and is followed by the selected blending method, which is stored even when
                    // empty.
                    int Count = reader.ReadInt32();
                    for (int ndx = 0; ndx < Count; ndx++)
                    {
                        strRead = reader.ReadString();
                        _blendingMethods.Add(strRead);
                    }
                    strRead = reader.ReadString();
                    _blendingMethod = strRead;
                }

                strRead = reader.ReadString();

                // An empty estimation method leaves the field unchanged rather than clearing it.
                if (strRead.Length > 0)
                    _estimationMethod = strRead;

                int nCount = reader.ReadInt32();
                for (int ndx = 0; ndx < nCount; ndx++)
                {
                    strRead = reader.ReadString();
                    _estimationMethodList.Add(strRead);
                }

                strRead = reader.ReadString();
                // Like the old blending units, the estimation unit is resolved as a value of
                // _units.
                if (strRead.Length > 0)
                    _estimationUnits = _units.FindValue(strRead);

                strRead = reader.ReadString();
                if (strRead.CompareTo("Decreasing") == 0)
                    _gradient = AfamGradientType.Decreasing;
                else if (strRead.CompareTo("Increasing") == 0)
                    _gradient = AfamGradientType.Increasing;
                else
                    _gradient = AfamGradientType.None;

                if (version < 10)
                {
                    // Records before version 10 hold one interpolation string. It is read only to
                    // advance the stream and is then discarded.
                    strRead = reader.ReadString();
                }
                else
                {
                    int ioNum = reader.ReadInt32();
                    // This list is cleared before it is filled, unlike the alias, blending,
                    // estimation and method lists.
                    _interpolationOptions.Clear();

                    for (int i = 0; i < ioNum; ++i)
                    {
                        strRead = reader.ReadString();
                        _interpolationOptions.Add(strRead);
                    }
                }

                strRead = reader.ReadString();
                if (strRead.CompareTo("Range") == 0)
                    _rangeType = AfamPropertyRange.Range;
                else
                    _rangeType = AfamPropertyRange.Whole;

                // These six doubles are read in the same order that Save writes them.
                _rangeLower = reader.ReadDouble();
                _rangeUpper = reader.ReadDouble();
                _lowerLimit = reader.ReadDouble();
                _upperLimit = reader.ReadDouble();
                _alpha = reader.ReadDouble();
                _beta = reader.ReadDouble();
                strRead = reader.ReadString();
                if (strRead.Length > 0)
                    _PIMSTag = strRead;
                else
                    _PIMSTag = null;
            }

            // The display context exists from version 7. The bulk-property calculation string that
            // follows it exists only from version 8.
            if (version > 6)
            {
                // Version 7 (begin)
                strRead = reader.ReadString();
                switch (strRead)
                {
                    case "None":
                        _displayContext = AfamDisplayContext.None;
                        break;

                    case "Input":
                        _displayContext = AfamDisplayContext.Input;
                        break;

                    case "Output":
                        _displayContext = AfamDisplayContext.Output;
                        break;

                    default:
                        _displayContext = AfamDisplayContext.All;
                        break;
                }

                if (version > 7)
                {
                    strRead = reader.ReadString();
                    if (strRead.Length > 0)
                        _bulkPropCalc = strRead;
                    else
                        _bulkPropCalc = null;
                }

                // Version 7 (end)
            }

            // Version 9 adds the method options and the selected method. An empty selected method
            // becomes null.
            if (version > 8)
            {
                // Version 9 (begin)
                int nMethods = reader.ReadInt32();
                for (int i = 0; i < nMethods; ++i)
                {
                    strRead = reader.ReadString();
                    _methodOptions.Add(strRead);
                }
                strRead = reader.ReadString();
                if (strRead.Length > 0)
                    _selectedMethod = strRead;
                else
                    _selectedMethod = null;

                // Version 9 (end)
            }

            // The extrapolation strings are assigned directly, without the interpolation-option
            // check the setters apply, and empty strings stay "" rather than becoming null.
            if (version > 10)
            {
                // Version 11 (begin)
                _extrapolationBelowRange = reader.ReadString();
                _extrapolationAboveRange = reader.ReadString();
                _fixedValueBelowRange = reader.ReadDouble();
                _fixedValueAboveRange = reader.ReadDouble();
                //Version 11(end)
            }

            if (version > 11)
            {
                if (reader.ReadBoolean())
                {
                    // The unit value is built with the restored dimension cast to
                    // AfamUnitDimension and then reads its own nested record from the same stream.
                    _defaultUnit = new AfamUnitValue(null, (AfamUnitDimension)_units);
                    _defaultUnit.Restore(saveStream);
                }
                else
                {
                    _defaultUnit = null;
                }
                // Version 12 (end)
            }

            if (version > 12)
            {
                _adjustable = reader.ReadBoolean();
                // The stored adjustable flag is read first so the stream stays aligned, and the
                // name-based fixup may then override it.
                if (FixupAdjustable(_name))
                    _adjustable = true;
            }

            if (version > 13)
            {
                // Version 14 (begin)
                strRead = reader.ReadString();
                // An empty stored base-property name becomes null, which makes BaseProperty return
                // null.
                if (strRead.Length > 0)
                    _basePropertyName = strRead;
                else
                    _basePropertyName = null;
                // Version 14 (end)
            }

            if (version > 14)
            {
                // Version 15 (begin)
                _adjustBulkValue = reader.ReadBoolean();
                // The stored value is read to keep the reader aligned but is always replaced by
                // false, so AdjustBulkValue never comes back true from a record.
                _adjustBulkValue = false;
                // Version 15 (end)
            }

            if (version > 15)
            {
                // Version 16 (begin)
                _isFormula = reader.ReadBoolean();
                if (_isFormula)
                {
                    _formulaString = reader.ReadString();
                    _formulaStringForEngine = reader.ReadString();
                    int count = reader.ReadInt32();
                    _indepPropInstList.Clear();
                    for (int i = 0; i < count; ++i)
                    {
                        strRead = reader.ReadString();
                        _indepPropInstList.Add(strRead);
                    }
                }
                else
                {
                    _formulaString = null;
                    _formulaStringForEngine = null;
                    // A non-formula record swaps in a new empty list, so any list passed earlier
                    // through the constructor is no longer referenced.
                    _indepPropInstList = new List<string>();
                }
            }

            if (version > 16)
            {
                // Version 17 (begin)
                _formulaMethods = new List<_FormulaMethods>();

                int count = reader.ReadInt32();
                for (int i = 0; i < count; ++i)
                {
                    _FormulaMethods newOne = new _FormulaMethods();
                    newOne.methodName = reader.ReadString();
                    newOne.formulaString = reader.ReadString();
                    newOne.formulaStringForEngine = reader.ReadString();
                    newOne.indepPropInstList = new List<string>();
                    int count2 = reader.ReadInt32();
                    for (int j = 0; j < count2; ++j)
                    {
                        newOne.indepPropInstList.Add(reader.ReadString());
                    }

                    _formulaMethods.Add(newOne);
                }
            }

            if (version > 17)
            {
                // Version 18 records carry a flag and then a nested mixing-rule record. For
                // records of version 17 or lower, a formula property from version 5 or later gets
                // a fresh default HysysMixingRule instead.
                if (reader.ReadBoolean())
                {
                    // Version 18 (begin)
                    _mixingRules = new HysysMixingRule();
                    _mixingRules.Restore(saveStream);
                    // Version 18 (end)
                }
            }
            else
            {
                // Version 17 and older
                if (version > 4 && _isFormula)
                	_mixingRules = new HysysMixingRule();

            }
        }

        protected string _outputFormat;
        public string OutputFormat
        {
            get { return _outputFormat; }
            set
            {
                // Follows the same compare-then-fire rule as the other string setters.
                if ((_outputFormat == null) || (_outputFormat.CompareTo(value) != 0))
                {
                    _outputFormat = value;
                    FireChange();
                }
            }
        }

        /// <summary>
        /// This is the name-based view of Units. Reads return the dimension Name or null. Writes
        /// resolve the name through AfamUnitTable and ignore unknown names.
        /// </summary>
        public string UnitDimensionName
        {
            get
            {
                if (_units == null) return null;
                return _units.Name;
            }
            set
            {
                // Null or "" clears the units, raising the event only if a dimension was set.
                if ((value == null) || (value == ""))
                {
                    if (_units != null)
                    {
                        _units = null;
                        FireChange();
                    }
                }
                else
                {
                    IAfamUnitDimension newUnits = AfamUnitTable.GetTable().FindDimension(value);
                    if (newUnits != null)
                    {
                        if (_units == null)
                        {
                            _units = newUnits;
                            FireChange();
                        }
                        else
                        {
                            if (_units.Name.CompareTo(newUnits.Name) != 0)
                            {
                                _units = newUnits;
                                FireChange();
                            }
                        }
                    }
                }
            }
        }

        protected IAfamUnitValue _defaultUnit;

        public IAfamUnitValue DefaultUnit
        {
            get { return _defaultUnit; }
            set
            {
                // Null always clears the default unit. A non-null value is stored only when _units
                // exists and contains a value with the same Name, and otherwise it is ignored.
                // PropertyChanged fires in every case, even when nothing changed.
                if (value == null)
                {
                    _defaultUnit = null;
                }
                else
                {
                    if (_units != null)
                    {
                        IAfamUnitValue v = value;
                        if (_units.FindValue(v.Name) != null)
                        {
                            _defaultUnit = v;
                        }
                    }
                }

                FireChange();
            }
        }


        /// <summary>
        /// Adds the alias without a duplicate check and always raises PropertyChanged.
        /// </summary>
        public void AddAlias(string alias)
        {
            _aliasList.Add(alias);
            FireChange();
        }

        protected string _groupName;
        public string GroupName
        {
            get { return _groupName; }
            set
            {
                if ((_groupName == null) || (_groupName.CompareTo(value) != 0))
                {
                    _groupName = value;
                    FireChange();
                }
            }
        }

        protected AfamPropertyClass _propertyClass = AfamPropertyClass.Internal;
        public AfamPropertyClass PropertyClass
        {
            get { return _propertyClass; }
            set
            {
                if (_propertyClass != value)
                {
                    _propertyClass = value;
                    FireChange();
                }
            }
        }

        /// <summary>
        /// Starts as All, so CanInput is true until this is changed. The setter stores without a
        /// change event.
        /// </summary>
        protected AfamDisplayContext _displayContext = AfamDisplayContext.All;
        public AfamDisplayContext DisplayContext
        {
            get { return _displayContext; }
            set { _displayContext = value; }
        }

        protected string _blendingMethod;

        public string BlendingMethod
        {
            get { return _blendingMethod; }
            set
            {
                // Display labels are mapped to internal codes before comparing. Example: "Liquid
                // Volume Fraction" becomes "VolumeBlend". If that differs from the current method,
                // it is added to _blendingMethods when missing, stored, and announced.
                string bm = value;
                if (bm == "Mass Fraction")
                    bm = "MassBlend";
                if (bm == "Mole Fraction")
                    bm = "MoleBlend";
                if (bm == "Liquid Volume Fraction")
                    bm = "VolumeBlend";
                if (_blendingMethod == bm)
                    return;

                if (!_blendingMethods.Contains(bm))
                    _blendingMethods.Add(bm);

                _blendingMethod = bm;
                FireChange();
            }
        }

        protected List<string> _blendingMethods = new List<string>();

        public IEnumerable<string> BlendingMethods
        {
            // Yields entries from the live list one at a time, so changing the list while a caller
            // is still enumerating this throws InvalidOperationException.
            get { foreach (string st in _blendingMethods) yield return st; }
        }

        /// <summary>
        /// Adds a method only if it is not already present and raises no event.
        /// </summary>
        public void AddBlendingMethod(string method)
        {
            if (!_blendingMethods.Contains(method))
                _blendingMethods.Add(method);
        }

        protected string _blendingFormula;
        public string BlendingFormula
        {
            get { return _blendingFormula; }
            set
            {
                if ((_blendingFormula == null) || (_blendingFormula.CompareTo(value) != 0))
                {
                    _blendingFormula = value;
                    FireChange();
                }
            }
        }

        protected IAfamUnitValue _blendingUnits;

        /// <summary>
        /// The blending unit is set by value name, resolved among the values of _units. When _units
        /// is null, a non-empty name is ignored. When FindValue finds nothing, _blendingUnits
        /// becomes null and the event still fires.
        /// </summary>
        public string FormulaUnitDimensionName
        {
            get
            {
                if (_blendingUnits == null) return null;
                return _blendingUnits.Name;
            }
            set
            {
                if ((value == null) || (value.Length == 0))
                {
                    if (_blendingUnits != null)
                    {
                        _blendingUnits = null;
                        FireChange();
                    }
                }
                else
                {
                    if (_units != null)
                    {
                        if (_blendingUnits == null)
                        {
                            _blendingUnits = _units.FindValue(value);
                            FireChange();
                        }
                        else
                        {
                            if (_blendingUnits.Name.CompareTo(value) != 0)
                            {
                                _blendingUnits = _units.FindValue(value);
                                FireChange();
                            }
                        }
                    }
                }
            }
        }

        protected IAfamCalculationMethod _calculationMethod;

        #region Old Interface
        protected string _selectedMethod;
        public string Method
        {
            get { return _selectedMethod; }
            set
            {
                // With no method options, any value is accepted, including null. Once options
                // exist, only a value equal to one of them is stored, and any other value is
                // ignored without an error.
                if (_selectedMethod != value)
                {
                    if (_methodOptions.Count == 0)
                    {
                        _selectedMethod = value;
                        FireChange();
                    }
                    else
                    {
                        foreach (string s in _methodOptions)
                        {
                            if (s.CompareTo(value) == 0)
                            {
                                _selectedMethod = value;
                                FireChange();
                                break;
                            }
                        }
                    }
                }
            }
        }

        protected List<String> _methodOptions = new List<String>();
        public IEnumerable<String> Methods
        {
            get { foreach (string st in _methodOptions) yield return st; }
        }

        /// <summary>
        /// Adds an option only if it is not already present and raises no event. AddFormulaMethod
        /// and RemoveFormulaMethod also keep this list in step with the formula methods.
        /// </summary>
        public void AddMethod(string method)
        {
            if (!_methodOptions.Contains(method))
                _methodOptions.Add(method);
        }

        /// <summary>
        /// Save and Restore round-trip these entries, and EstimationMethods merges their names with
        /// the estimation methods. Duplicate does not copy this list.
        /// </summary>
        protected List<_FormulaMethods> _formulaMethods = new List<_FormulaMethods>();
        /// <summary>
        /// Returns false, and changes nothing from the new entry, only when a method with exactly
        /// the same name and formula already exists. Otherwise it adds the entry, renaming it on a
        /// name clash, registers its name in the method options, raises PropertyChanged and returns
        /// true. Before that check it may import other methods from the current case's property of
        /// the same name.
        /// </summary>
        public bool AddFormulaMethod(string method, string formula, string formulaforengine, List<String> indepProp)
        {
            _FormulaMethods temp;
            temp.methodName = method;
            temp.formulaString = formula;
            temp.formulaStringForEngine = formulaforengine;
            temp.indepPropInstList = indepProp;

            // Looks up the property with this name in the current case through AfamCaseManager and
            // imports that property's formula methods, which arrive as '@'-joined strings from its
            // FormulaMethods getter.
            IAfamProperty old = AfamCaseManager.GetCaseManager().CurrentCase.CaseProps.Find(_name);
            if (old != null)
            {
                foreach (string str in old.FormulaMethods)
                {
                    // The string format is method@formula@engineFormula@independent1@..., so index
                    // 0 is the name and indexes 3 and up are independent properties. Because
                    // FormulaMethods builds a new list, adding to _formulaMethods below does not
                    // disturb this enumeration.
                    string[] methodInfo = str.Split('@');
                    if (methodInfo[0] == method)
                        continue;
                    // An imported entry is skipped when its name equals the method being added, or
                    // when it has no independent-property parts (three parts or fewer).
                    if (methodInfo.Count() <= 3)
                        continue;

                    List<string> inPropInstList = new List<string>();
                    if (methodInfo.Count() > 3)
                    {
                        for (int i = 3; i < methodInfo.Count(); ++i)
                        {
                            inPropInstList.Add(methodInfo[i]);
                        }
                    }
                    _FormulaMethods tempOne;
                    tempOne.methodName = methodInfo[0];
                    tempOne.formulaString = methodInfo[1];
                    tempOne.formulaStringForEngine = methodInfo[2];
                    tempOne.indepPropInstList = inPropInstList;
                    bool isDuplicatedName = false;
                    // Names are compared here in upper case, so "custom" and "Custom" count as the
                    // same entry and the imported one is dropped.
                    foreach (_FormulaMethods l in _formulaMethods)
                    {
                        if (l.methodName.ToUpperInvariant() == tempOne.methodName.ToUpperInvariant())
                            isDuplicatedName = true;
                    }
                    if (!isDuplicatedName)
                    {
                        _formulaMethods.Add(tempOne);
                        if (!_methodOptions.Contains(methodInfo[0]))
                            _methodOptions.Add(methodInfo[0]);
                    }
                }
            }
            foreach (_FormulaMethods m in _formulaMethods)
            {
                // This clash check is case-sensitive, unlike the import check above. A method name
                // equal to the new one but with a different formula triggers a rename rather than
                // a rejection.
                if (temp.methodName == m.methodName)
                {
                    if (temp.formulaString == m.formulaString)
                    {
                        return false;
                    }
                    else
                    {
                        // There is a method name with same name but different function. Need to change the name.

                        string nameToModi = temp.methodName;    // method name to be modified.
                        string tempName = temp.methodName;    // Temp method name used in loop. 
                        int serialNum = 1;      // Serial number used for naming.
                        int number = 0;
                        // Strips an existing numeric suffix so that renaming does not stack
                        // suffixes. Example: for "Custom - 3", IndexOf(" - ")+2 points at the
                        // space before "3", Trim gives "3", which parses, so the base name becomes
                        // "Custom".
                        if (nameToModi.Contains(" - "))
                        {
                            string suffix = nameToModi.Substring(nameToModi.IndexOf(" - ") + 2).Trim();
                            if (int.TryParse(suffix, out number))
                            {
                                nameToModi = nameToModi.Substring(0, nameToModi.IndexOf(" - ")).Trim();
                            }
                        }


                        // Tries numbered names from 1 upward until one is unused. Example: with
                        // "Custom" and "Custom - 1" present, tempName goes from "Custom" to
                        // "Custom - 1", which is taken, and then to "Custom - 2", which is chosen.
                        while (ContainsFormulaMethod(_formulaMethods, tempName))
                        {
                            tempName = nameToModi + " - " + serialNum++;
                        }

                        // The renamed copy stays in the local struct, and the loop keeps checking
                        // later entries against the new name.
                        temp.methodName = tempName;
                    }
                }
            }

            _formulaMethods.Add(temp);
            if (!_methodOptions.Contains(temp.methodName))
                _methodOptions.Add(temp.methodName);

            FireChange();
            return true;
        }

        /// <summary>
        /// An exact, case-sensitive name search used by the renaming loop.
        /// </summary>
        private bool ContainsFormulaMethod(List<_FormulaMethods> list, string methodName)
        {
            foreach (_FormulaMethods formulaMethod in list)
            {
                if (methodName == formulaMethod.methodName)
                    return true;
            }
            return false;
        }

        public bool RemoveFormulaMethod(string method)
        {
            foreach (_FormulaMethods m in _formulaMethods)
            {
                if (method == m.methodName)
                {
                    // Removes the first entry with this exact name, along with its method option.
                    // Returning immediately after the Remove keeps the foreach from advancing over
                    // a list that has just been modified, which would throw.
                    _formulaMethods.Remove(m);
                    if (_methodOptions.Contains(method))
                        _methodOptions.Remove(method);
                    FireChange();
                    return true;
                }
            }

            return false;
        }

        public IEnumerable<string> FormulaMethods
        {
            get
            {
                List<string> formulaMethodsList = new List<string>();
                foreach (_FormulaMethods l in _formulaMethods)
                {
                    // Joins the fields with '@'. Example: a method "Custom" with formula "A+B",
                    // engine formula "x1+x2" and inputs API and SG gives
                    // "Custom@A+B@x1+x2@API@SG". AddFormulaMethod splits on the same character
                    // when importing.
                    string newEntry = l.methodName + "@" + l.formulaString + "@" + l.formulaStringForEngine;
                    foreach (string s in l.indepPropInstList)
                    {
                        newEntry += "@" + s;
                    }
                    formulaMethodsList.Add(newEntry);
                }
                return formulaMethodsList.AsEnumerable();
            }
        }

        protected AfamPropertyRange _rangeType;
        public AfamPropertyRange RangeType
        {
            get { return _rangeType; }
            set
            {
                // RangeType, RangeMin and RangeMax use exact comparison and fire only on a change.
                // CompareTo compares them with the 1% tolerance and AreEqual compares them
                // exactly.
                if (_rangeType != value)
                {
                    _rangeType = value;
                    FireChange();
                }
            }
        }

        protected double _rangeLower;
        public double RangeMin
        {
            get { return _rangeLower; }
            set
            {
                if (_rangeLower != value)
                {
                    _rangeLower = value;
                    FireChange();
                }
            }
        }

        protected double _rangeUpper;
        public double RangeMax
        {
            get { return _rangeUpper; }
            set
            {
                if (_rangeUpper != value)
                {
                    _rangeUpper = value;
                    FireChange();
                }
            }
        }

        protected double _lowerLimit;
        // store as lower number on microwindows so that they can be
        // printed
        public double LowerLimit
        {
            get { return _lowerLimit; }
            set
            {
                double new_value = value;

                // An input of exactly -32767 is stored as -1e+20. Any other value is stored
                // unchanged.
                if (new_value == -32767e0)
                    new_value = -1e+20;

                if (_lowerLimit != new_value)
                {
                    _lowerLimit = new_value;
                    FireChange();
                }
            }
        }

        protected double _upperLimit;
        // Store as high number on comp windows so that they can be
        // printed
        public double UpperLimit
        {
            get { return _upperLimit; }
            set
            {
                double new_value = value;

                // The same -32767 input is stored as +1e+20 here, the opposite sign to the
                // LowerLimit mapping.
                if (new_value == -32767e0)
                    new_value = 1e+20;

                if (_upperLimit != new_value)
                {
                    _upperLimit = new_value;
                    FireChange();
                }
            }
        }

        /// <summary>
        /// Null unless it is created by the formula constructor, copied by Duplicate or created by
        /// Restore. The properties below read from and write to it.
        /// </summary>
        protected HysysMixingRule _mixingRules;

        public double F1Param
        {
            // Each F-parameter property reads or writes one slot of FParams, from index 0 for F1
            // to index 4 for F5. Without a mixing rule the getters return -32767 and the setters
            // are ignored. None of these setters raises PropertyChanged.
            get
            {
                if (_mixingRules == null)
                    return -32767;
                return _mixingRules.FParams[0];
            }
            set
            {
                if (_mixingRules != null)
                    _mixingRules.FParams[0] = value;
            }
        }
        public double F2Param
        {
            get
            {
                if (_mixingRules == null)
                    return -32767;
                return _mixingRules.FParams[1];
            }
            set
            {
                if (_mixingRules != null)
                    _mixingRules.FParams[1] = value;
            }
        }
        public double F3Param
        {
            get
            {
                if (_mixingRules == null)
                    return -32767;
                return _mixingRules.FParams[2];
            }
            set
            {
                if (_mixingRules != null)
                    _mixingRules.FParams[2] = value;
            }
        }
        public double F4Param
        {
            get
            {
                if (_mixingRules == null)
                    return -32767;
                return _mixingRules.FParams[3];
            }
            set
            {
                if (_mixingRules != null)
                    _mixingRules.FParams[3] = value;
            }
        }

        public double F5Param
        {
            get
            {
                if (_mixingRules == null)
                    return -32767;
                return _mixingRules.FParams[4];
            }
            set
            {
                if (_mixingRules != null)
                    _mixingRules.FParams[4] = value;
            }
        }

        public int MixingEquation
        {
            get
            {
                // Without a mixing rule this reports rule index 1, and writes are dropped.
                if (_mixingRules == null)
                    return 1;
                return _mixingRules.RuleIndex;
            }
            set
            {
                if (_mixingRules != null)
                    _mixingRules.RuleIndex = value;
            }
        }

        public int UseEmpty
        {
            get
            {
                // Without a mixing rule this reports 0, and writes are dropped.
                if (_mixingRules == null)
                    return 0;
                return _mixingRules.UseEmpty;
            }
            set
            {
                if (_mixingRules != null)
                    _mixingRules.UseEmpty = value;
            }
        }


        /// <summary>
        /// Without a mixing rule there are no parameters, and null is returned.
        /// </summary>
        public List<double> MixingParams
        {
            get
            {
                // Returns the rule's live FParams list, so changes made through it act on the rule
                // directly.
                if (_mixingRules == null)
                    return null;
                return _mixingRules.FParams;
            }
        }


        public double MinThreshold
        {
            get
            {
                // Falls back to -32767 when there is no rule, the same as the F-parameters.
                if (_mixingRules == null)
                    return -32767;
                return _mixingRules.MinThreshold;
            }
            set
            {
                if (_mixingRules != null)
                    _mixingRules.MinThreshold = value;
            }
        }

        protected AfamGradientType _gradient;
        public AfamGradientType Gradient
        {
            get { return _gradient; }
            set
            {
                if (_gradient != value)
                {
                    _gradient = value;
                    FireChange();
                }
            }
        }

        protected string _extrapolationBelowRange;
        public string ExtrapolationBelowRange
        {
            get { return _extrapolationBelowRange; }
            set
            {
                // Only a value that already appears in the interpolation options is accepted. Any
                // other value, including null, is ignored silently. Register options with
                // AddInterpolationMethod first.
                if ((_interpolationOptions.Contains(value)) && (_extrapolationBelowRange != value))
                {
                    _extrapolationBelowRange = value;
                    FireChange();
                }
            }
        }

        protected string _extrapolationAboveRange;
        public string ExtrapolationAboveRange
        {
            get { return _extrapolationAboveRange; }
            set
            {
                // Uses the same membership rule as ExtrapolationBelowRange.
                if ((_interpolationOptions.Contains(value)) && (_extrapolationAboveRange != value))
                {
                    _extrapolationAboveRange = value;
                    FireChange();
                }
            }
        }

        protected double _fixedValueBelowRange;
        public double FixedValueBelowRange
        {
            get { return _fixedValueBelowRange; }
            set
            {
                if (_fixedValueBelowRange != value)
                {
                    _fixedValueBelowRange = value;
                    FireChange();
                }
            }
        }

        protected double _fixedValueAboveRange;
        public double FixedValueAboveRange
        {
            get { return _fixedValueAboveRange; }
            set
            {
                if (_fixedValueAboveRange != value)
                {
                    _fixedValueAboveRange = value;
                    FireChange();
                }
            }
        }

        /// <summary>
        /// Wraps the live list as an enumerable. Options are added through AddInterpolationMethod
        /// and never removed in this class.
        /// </summary>
        public IEnumerable<String> InterpolationMethods => _interpolationOptions.AsEnumerable();

        protected List<String> _interpolationOptions = new List<String>();
        public void AddInterpolationMethod(string method)
        {
            // Adds an option only if it is not already present and raises no event.
            if (!_interpolationOptions.Contains(method))
                _interpolationOptions.Add(method);
        }

        protected string _estimationMethod;
        public string EstimationMethod
        {
            get { return _estimationMethod; }
            set
            {
                if ((_estimationMethod == null) || (_estimationMethod.CompareTo(value) != 0))
                {
                    _estimationMethod = value;
                    FireChange();
                }
            }
        }

        protected IList<String> _estimationMethodList = new List<String>();
        public IEnumerable<String> EstimationMethods
        {
            get
            {
                // Builds a new list each time. It holds the plain estimation methods in stored
                // order, which can include duplicates, followed by each formula-method name not
                // already in the list. Example: estimation methods ["A"] and formula methods "A"
                // and "B" give ["A","B"].
                List<string> allEstimationMethods = new List<String>();

                foreach (string s in _estimationMethodList)
                {
                    allEstimationMethods.Add(s);
                }

                foreach (_FormulaMethods li in _formulaMethods)
                {
                    if (!allEstimationMethods.Contains(li.methodName))
                    {
                        allEstimationMethods.Add(li.methodName);
                    }
                }

                return allEstimationMethods.AsEnumerable();
            }
        }

        protected IAfamUnitValue _estimationUnits;

        protected string _estimationFormula;
        public string EstimationFormula
        {
            get { return _estimationFormula; }
            set
            {
                if ((_estimationFormula == null) || (_estimationFormula.CompareTo(value) != 0))
                {
                    _estimationFormula = value;
                    FireChange();
                }
            }
        }

        protected double _alpha;

        public double alpha
        {
            get { return _alpha; }
            set
            {
                // alpha and beta fire only on an exact change. Save and Restore write and read
                // them after the range limits.
                if (_alpha != value)
                {
                    _alpha = value;
                    FireChange();
                }
            }
        }

        protected double _beta;
        public double beta
        {
            get { return _beta; }
            set
            {
                if (_beta != value)
                {
                    _beta = value;
                    FireChange();
                }
            }
        }

        public void AddEstimationMethod(string method)
        {
            // Unlike the other Add helpers, this one does not check for duplicates and always
            // raises PropertyChanged.
            _estimationMethodList.Add(method);
            FireChange();
        }

        public void ResetDefaults()
        {
            // Hands the reset over to AfamPropertyList.ResetProperty with this instance.
            AfamPropertyList.ResetProperty(this);
        }

        protected bool _adjustable;
        public bool Adjustable
        {
            get { return _adjustable; }
            set
            {
                if (value != _adjustable)
                {
                    _adjustable = value;
                    FireChange();
                }
            }
        }

        protected bool _adjustBulkValue;
        public bool AdjustBulkValue
        {
            get { return _adjustBulkValue; }
            set
            {
                if (value != _adjustBulkValue)
                {
                    _adjustBulkValue = value;
                    FireChange();
                }
            }
        }

        /// <summary>
        /// These formula members are read-only here. They are set only by the formula constructor,
        /// Duplicate and Restore.
        /// </summary>
        protected bool _isFormula = false;
        public bool IsFormula => _isFormula;

        protected string _formulaString;
        public string FormulaString => _formulaString;

        protected string _formulaStringForEngine;
        public string FormulaStringForEngine => _formulaStringForEngine;

        protected List<string> _indepPropInstList = new List<string>();

        public IEnumerable<string> IndepPropInstList
        {
            // Yields entries from the live list lazily, with the same rule about modifying the
            // list during enumeration as BlendingMethods.
            get { foreach (string st in _indepPropInstList) yield return st; }
        }

        #endregion

        /// <summary>
        /// Only the name is stored. BaseProperty resolves it on each read, so the result follows
        /// whatever the property table holds at that moment.
        /// </summary>
        protected string _basePropertyName;

        public IAfamProperty BaseProperty
        {
            get
            {
                // Null or "" means there is no base property.
                if (String.IsNullOrEmpty(_basePropertyName))
                    return null;

                return AfamPropertyList.GetTable().Find(_basePropertyName);
            }
        }

        /// <summary>
        /// Stores the name without checking that it exists and without raising an event.
        /// </summary>
        public void SetBaseProperty(string name)
        {
            _basePropertyName = name;
        }

        /// <summary>
        /// An exact equality test, unlike CompareTo. Strings are compared with ==, doubles without
        /// tolerance, and unit dimensions by Name. Aliases, blending methods, interpolation and
        /// method options, formula methods, the default unit, the PIMS tag and the display context
        /// are not compared. It returns false at the first difference.
        /// </summary>
        public bool AreEqual(AfamProperty other)
        {
            if (_name != other._name)
                return false;

            if (_groupName != other._groupName)
                return false;

            if ((_units == null) && (other._units != null))
                return false;
            if ((_units != null) && (other._units == null))
                return false;
            if ((_units != null) && (_units.Name != other._units.Name))
                return false;

            if (_description != other._description)
                return false;

            if (_parameterType != other._parameterType)
                return false;

            if (_parameterName != other._parameterName)
                return false;

            if ((_parameterUnits == null) && (other._parameterUnits != null))
                return false;
            if ((_parameterUnits != null) && (other._parameterUnits == null))
                return false;
            if ((_parameterUnits != null) && (_parameterUnits.Name != other._parameterUnits.Name))
                return false;

            if (_abbreviation != other._abbreviation)
                return false;

            if (_outputFormat != other._outputFormat)
                return false;

            if (_preferredName != other._preferredName)
                return false;

            if (_refsysName != other._refsysName)
                return false;

            if (_microCut != other._microCut)
                return false;

            if (_pureProperty != other._pureProperty)
                return false;

            if (_canHaveGuidePoints != other._canHaveGuidePoints)
                return false;

            if (_propertyClass != other._propertyClass)
                return false;

            // String.Compare uses culture-sensitive comparison, while the other string fields here
            // use ordinal ==.
            if (String.Compare(_blendingMethod, other._blendingMethod) != 0)
                return false;

            if (_blendingFormula != other._blendingFormula)
                return false;

            // The blending and estimation units are compared by object reference, not by Name, so
            // two equal-named unit values from different lookups count as different.
            if (_blendingUnits != other._blendingUnits)
                return false;

            if (_calculationMethod != other._calculationMethod)
                return false;

            if (_estimationMethod != other._estimationMethod)
                return false;

            if (_estimationFormula != other._estimationFormula)
                return false;

            if (_estimationUnits != other._estimationUnits)
                return false;

            if (_gradient != other._gradient)
                return false;

            if (_extrapolationBelowRange != other._extrapolationBelowRange)
                return false;

            if (_extrapolationAboveRange != other._extrapolationAboveRange)
                return false;

            if (_lowerLimit != other._lowerLimit)
                return false;

            if (_upperLimit != other._upperLimit)
                return false;

            if (_rangeType != other._rangeType)
                return false;

            if (_rangeLower != other._rangeLower)
                return false;

            if (_rangeUpper != other._rangeUpper)
                return false;

            if (_alpha != other._alpha)
                return false;

            if (_beta != other._beta)
                return false;

            // The estimation method lists are compared by count and then by containment, so order
            // is ignored. Example: ["A","B"] and ["B","A"] count as equal.
            if (_estimationMethodList.Count != other._estimationMethodList.Count)
                return false;

            if (_fixedValueBelowRange != other._fixedValueBelowRange)
                return false;

            if (_fixedValueAboveRange != other._fixedValueAboveRange)
                return false;

            if (_adjustable != other._adjustable)
                return false;

            if (_adjustBulkValue != other._adjustBulkValue)
                return false;

            if (_isFormula != other._isFormula)
            {
                return false;
            }

            if (_formulaString != other._formulaString)
                return false;

            if (_formulaStringForEngine != other._formulaStringForEngine)
                return false;

            foreach (string s in _estimationMethodList)
            {
                if (!other._estimationMethodList.Contains(s))
                    return false;
            }

            return true;
        }

        void FireChange()
        {
            // Raises PropertyChanged with PropEventArgs for this instance. It does nothing when no
            // handler is attached.
            PropertyChanged?.Invoke(this, new PropEventArgs(this));
        }
    }
}
