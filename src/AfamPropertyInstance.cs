/*
 * Represents one use of a property inside a case, optionally tied to an assay and an instance
 * list. It resolves which AfamProperty object to use, owns an optional parameter value and
 * explicit unit choices, and builds a display description. Property resolution prefers the assay's
 * referenced-property list and copies an entry from the global property table into that list when
 * it is missing there. Changes are reported upward through SetDirty, which goes to the list, else
 * the assay, else the case, or through SetInputChanged. Save and Restore use a versioned binary
 * layout in a fixed field order, and CompareTo defines ordering and equality.
 */
using System;
using System.Collections.Generic;
using BelneLia.TorroRex.Infrastructure;
using System.IO;
using System.Linq;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// Ordering and equality both come from CompareTo. Unless the case supplies a sorter, two
    /// distinct instances compare equal when their property name, unit name, parameter and method
    /// all match.
    /// </summary>
    internal class AfamPropertyInstance : IAfamPropertyInstance, IAfamObject, IComparable<IAfamPropertyInstance>, IEquatable<AfamPropertyInstance>
    {
        /// <summary>
        /// Assigned by the field initializer, so every constructor, including the copy
        /// constructors, gives the new instance its own identifier.
        /// </summary>
        private Guid _ident = Guid.NewGuid();
        /// <summary>
        /// Written first by Save; Restore reads it back and uses it to decide which later fields
        /// exist in the stream.
        /// </summary>
        private const int _internalVersion = 4;
        private AfamProperty _property;
        private AfamCase _case;
        private AfamAssay _assay;
        private AfamPropertyValue _parameterValue;
        private AfamPropertyInstanceList _list;
        /// <summary>
        /// Replaces the property's own Units in UnitDimension and UnitDimensionName, but only while
        /// _useLocalDimension is true.
        /// </summary>
        private IAfamUnitDimension _localDimension;
        /// <summary>
        /// Explicit unit choice; null means the UnitValue getter falls back to the property's
        /// default unit or the case's current units.
        /// </summary>
        private IAfamUnitValue _unitValue;
        private IAfamUnitValue _parameterUnitValue;
        private bool _useLocalDimension;
        private string _methodName;

        public event PropertyInstanceChangedEventHandler PropertyInstanceChanged;

        #region IAfamObject Members

        public Guid uuid
        {
            get { return _ident; }
        }

        #endregion

        /// <summary>
        /// Leaves the property unset. The Property setter must therefore run before any member that
        /// dereferences _property, such as Description, UnitDimensionName, Save or CompareTo.
        /// </summary>
        public AfamPropertyInstance(AfamCase afamCase, AfamAssay assay)
        {
            _case = afamCase;
            _assay = assay;
            _list = null;
            _property = null;
            _parameterValue = null;
            _methodName = null;
            SetDirty();
        }

        public AfamPropertyInstance(AfamCase afamCase, string propertyName)
        {
            _case = afamCase;
            _assay = null;
            _list = null;
            // Looked up only in the global property table. An unknown name leaves _property null,
            // and then no parameter value or method name is set.
            _property = (AfamProperty)AfamPropertyList.GetTable().Find (propertyName);
            _parameterValue = null;
            _methodName = null;
            if (_property != null)
            {
                // For properties that have a special "parameter", create and initialize the appropriate PropertyValue object.
                if (_property.ParameterType != AfamValueType.NO_VALUE_TYPE)
                {
                    _parameterValue = new AfamPropertyValue(this, true, _case);
                    // The change event is forwarded, so an edit to the parameter marks inputs
                    // changed and raises PropertyInstanceChanged.
                    _parameterValue.PropertyValueChanged += new PropertyValueChangedEventHandler(_parameterValue_PropertyValueChanged);
                }
                if (_property.Method != null)
                {
                    _methodName = _property.Method;
                }
            }
            SetDirty();
        }

        public AfamPropertyInstance(AfamCase afamCase, AfamAssay assay, AfamPropertyInstanceList list, string propertyName)
        {
            _case = afamCase;
            _assay = assay;
            _list = list;
            _property = null;
            // Resolves the property in order: first the assay's referenced list, then the global
            // table. A table hit is copied into the assay's list through CreateProperty and
            // Duplicate when that list exists; otherwise the table object itself is used. The
            // result is null when the name is unknown everywhere.
            IAfamPropertyList propList = null;
            if (_assay != null)
            {
                propList = _assay.ReferencedProperties;
            }
            if (propList != null)
            {
                _property = (AfamProperty)propList.Find(propertyName);
            }
            if (_property == null)
            {
                AfamProperty tableProp = (AfamProperty)AfamPropertyList.GetTable().Find(propertyName);
                if (tableProp != null && propList != null)
                {
                    _property = (AfamProperty)propList.CreateProperty(propertyName);
                    _property.Duplicate(tableProp);
                }
                else
                {
                    _property = tableProp;
                }
            }
            _parameterValue = null;
            _methodName = null;
            if (_property != null)
            {
                // For properties that have a special "parameter", create and initialize the appropriate PropertyValue object.
                if (_property.ParameterType != AfamValueType.NO_VALUE_TYPE)
                {
                    _parameterValue = new AfamPropertyValue(this, true, _case);
                    _parameterValue.PropertyValueChanged += new PropertyValueChangedEventHandler(_parameterValue_PropertyValueChanged);
                }
                if (_property.Method != null)
                {
                    _methodName = _property.Method;
                }
            }
            SetDirty();
        }

        /// <summary>
        /// Copies into another case. The assay, the property and the explicit unit values are
        /// shared by reference with the source, while the parameter value is rebuilt for myCase and
        /// gets its own change subscription.
        /// </summary>
        internal AfamPropertyInstance(AfamPropertyInstance other, AfamPropertyInstanceList list, AfamCase myCase)
            // Copy property instance to new case
        {
            _case = myCase;
            _assay = other._assay;
            _list = list;
            _property = other._property;
            _parameterValue = null;
            if (other._parameterValue != null)
            {
                _parameterValue = new AfamPropertyValue(other._parameterValue, myCase);
                _parameterValue.PropertyValueChanged += new PropertyValueChangedEventHandler(_parameterValue_PropertyValueChanged);
            }
            _methodName = other._methodName;
            if (other.UnitValue != null)
            {
                 _unitValue = other._unitValue;
            }
            if (other._parameterUnitValue != null)
            {
                _parameterUnitValue = other._parameterUnitValue;
            }
            SetDirty();
        }

        /// <summary>
        /// Copies into another assay. The property is looked up by name in the target assay's
        /// referenced list, falling back to the source's property object, so assay must be non-null
        /// whenever the source has a property. Only the property, the parameter value and the
        /// method name carry over; unit values and the local dimension stay unset.
        /// </summary>
        internal AfamPropertyInstance(AfamPropertyInstance other, AfamPropertyInstanceList list, AfamAssay assay, AfamCase afamCase)
            // Copy property instance to new assay
        {
            _case = afamCase;
            _assay = assay;
            _list = list;
            if (other._property != null)
            {
                _property = (AfamProperty)assay.ReferencedProperties.Find(other._property.Name);
                if (_property == null)
                {
                    _property = other._property;
                }
            }
            _parameterValue = null;
            if (other._parameterValue != null)
            {
                _parameterValue = new AfamPropertyValue(other._parameterValue);
                _parameterValue.PropertyValueChanged += new PropertyValueChangedEventHandler(_parameterValue_PropertyValueChanged);
            }
            _methodName = other._methodName;
            SetDirty();
        }

        #region IAfamPropertyInstance Members

        /// <summary>
        /// Routes an input change to the list when there is one. With no list and no assay it marks
        /// the case dirty instead; with no list but an assay it does nothing.
        /// </summary>
        public void SetInputChanged()
        {
            if (_list == null)
            {
                if (_assay == null && _case != null)
                {
                    _case.SetDirty();
                    return;
                }
            }
            else
            {
                _list.SetInputChanged();
            }
        }

        /// <summary>
        /// Marks the nearest owner dirty in priority order: list, then assay, then case.
        /// Constructors call it last, so creating an instance dirties its owner.
        /// </summary>
        public void SetDirty()
        {
            if (_list == null)
            {
                if (_assay == null)
                {
                    if (_case != null)
                    {
                        _case.SetDirty();
                    }
                }
                else
                {
                    _assay.SetDirty();
                }
            }
            else
            {
                _list.SetDirty();
            }
        }

        /// <summary>
        /// Runs when a subscribed parameter value changes. Inputs are flagged first, then
        /// PropertyInstanceChanged listeners are notified with empty EventArgs.
        /// </summary>
        void _parameterValue_PropertyValueChanged(object sender, EventArgs e)
        {
            SetInputChanged();
            if (PropertyInstanceChanged != null)
            {
                PropertyInstanceChanged(this, new EventArgs());
            }
        }

        #endregion

        /// <summary>
        /// Copy constructor for a new list in the same case and assay. It carries over the
        /// parameter value, the property and the local-dimension setting, but not the method name
        /// or explicit unit values.
        /// </summary>
        public AfamPropertyInstance (AfamPropertyInstanceList list, AfamPropertyInstance other)
        {
            _case = other._case;
            _assay = other._assay;
            _list = list;
            if (other._parameterValue == null)
            {
                _parameterValue = null;
            }
            else
            {
                _parameterValue = new AfamPropertyValue(other._parameterValue);
            }
            _property = other._property;
            _useLocalDimension = other._useLocalDimension;
            // _localDimension is copied only when the flag is set; otherwise it stays null, which
            // is never read in that state.
            if (_useLocalDimension)
            {
                _localDimension = other._localDimension;
            }
            SetDirty();
        }

        #region IAfamPropertyInstance Members

        public IAfamProperty Property
        {
            // Returns the property being held in this property instance.
            get { return _property; }
            // Sets the property for this property instance.  Also initializes dependent values (such
            // as the parameter value, if this is a property that takes a parameter).
            set
            {
                // Null is rejected with NotSupportedException before any field is changed.
                if (value == null) throw new NotSupportedException("Property cannot be null");
                AfamProperty prop = value as AfamProperty;
                // Looks the name up in the assay's referenced list. When it is absent there and
                // both the value and the list exist, a duplicate is created in that list, as in
                // the constructor that takes a list and a property name.
                IAfamPropertyList propList = null;
                if (_assay != null)
                {
                    propList = _assay.ReferencedProperties;
                }
                _property = null;
                if (propList != null)
                {
                    _property = (AfamProperty)propList.Find(prop.Name);
                }
                if (_property == null)
                {
                    if (prop != null && propList != null)
                    {
                        _property = (AfamProperty)propList.CreateProperty(prop.Name);
                        _property.Duplicate(prop);
                    }
                    else
                    {
                        _property = prop;
                    }
                }
                // The old parameter value and method name are discarded and rebuilt from the
                // property, so any parameter the caller had set is lost when the property changes.
                _parameterValue = null;
                _methodName = null;
                if (_property != null)
                {
                    // For properties that have a special "parameter", create and initialize the appropriate PropertyValue object.
                    if (_property.ParameterType != AfamValueType.NO_VALUE_TYPE)
                    {
                        _parameterValue = new AfamPropertyValue(this, true, _case);
                        _parameterValue.PropertyValueChanged += new PropertyValueChangedEventHandler(_parameterValue_PropertyValueChanged);
                    }
                    if (_property.Method != null)
                    {
                        _methodName = _property.Method;
                    }
                }
                _property = (AfamProperty)value;
                SetInputChanged();
            }
        }

        public IAfamPropertyValue Parameter
        {
            get { return _parameterValue; }
        }

        public IAfamUnitDimension UnitDimension
        {
            get
            {
                // While the local flag is set, the local dimension wins even if it is null.
                // Otherwise the property's Units are returned, which requires a resolved property.
                if (_useLocalDimension) return _localDimension;
                return _property.Units;
            }
            set
            {
                // Any assignment, null included, switches to the local dimension until Restore
                // reads an empty dimension name.
                _useLocalDimension = true;
                _localDimension = value;
                SetDirty();
            }
        }

        public string UnitDimensionName
        {
            get
            {
                if (_useLocalDimension)
                {
                    // With the local flag set, _localDimension must be non-null here. That holds
                    // only if the last assignment or unit-table lookup produced a dimension.
                    return _localDimension.Name;
                }
                if (_property.Units == null) return null;
                return _property.Units.Name;
            }
            set
            {
                _useLocalDimension = true;
                // Looks the name up in the global unit table; the flag is set even if nothing is
                // found.
                _localDimension = AfamUnitTable.GetTable().FindDimension(value);
                SetDirty();
            }
        }

        public IAfamUnitValue UnitValue
        {
            get
            {
                // Fallback chain: the explicit unit, then the property's DefaultUnit, then the
                // case's current unit for the property's dimension name. The result is null when
                // the property has no Units or is unset.
                if (_unitValue != null)
                {
                    return _unitValue;
                }
                if (_property != null)
                {
                    if (_property.DefaultUnit != null)
                    {
                        return _property.DefaultUnit;
                    }
                    if (_property.Units != null)
                    {
                        return _case.CurrentUnits.GetUnitValueForDimension(_property.UnitDimensionName);
                    }
                }
                return null;
            }
            set
            {
                _unitValue = value;
                SetDirty();
            }
        }

        public IAfamUnitValue ParameterUnitValue
        {
            get
            {
                // Same fallback chain as UnitValue, but applied to the property named by
                // ParameterName. That property is looked up in the global table, not in the
                // assay's list.
                if (_parameterUnitValue != null)
                {
                    return _parameterUnitValue;
                }
                if (_property != null)
                {
                    if (!String.IsNullOrEmpty(_property.ParameterName))
                    {
                        IAfamProperty parameterProperty = AfamPropertyList.GetTable().Find(_property.ParameterName);
                        if (parameterProperty != null)
                        {
                            if (parameterProperty.DefaultUnit != null)
                            {
                                return parameterProperty.DefaultUnit;
                            }
                            if (parameterProperty.Units != null)
                            {
                                return _case.CurrentUnits.GetUnitValueForDimension(parameterProperty.UnitDimensionName);
                            }
                        }
                    }
                }
                return null;
            }
            set
            {
                _parameterUnitValue = value;
                SetDirty();
            }
        }
        public string Method
        {
            get { return _methodName; }
            set
            {
                // A real change counts as an input change and raises PropertyInstanceChanged.
                // Setting null or the current name does nothing, so this setter cannot clear the
                // method.
                if (value != null && value.CompareTo(_methodName) != 0)
                {
                    _methodName = value;
                    SetInputChanged();
                    if (PropertyInstanceChanged != null)
                    {
                        PropertyInstanceChanged(this, new EventArgs());
                    }
                }
            }
        }

        public string Description
        {
            get
            {
                // Builds the name, then the unit in parentheses, then the parameter. For example,
                // a property Visc with explicit unit cSt and a DOUBLE parameter of 40, with
                // ParameterUnits and no explicit parameter unit, gives "Visc (cSt) @ 40 C" when
                // the case's current parameter unit is named C.
                string theDescription = _property.Name;
                IAfamUnitValue currentUnit = null;
                if (_unitValue != null)
                {
                    currentUnit = _unitValue;
                }
                else if (_property.Units != null)
                {
                    // Without an explicit unit, a unit is shown only when the property has Units:
                    // its DefaultUnit, else the case's current unit for that dimension. An empty
                    // unit name adds nothing.
                    currentUnit = _property.DefaultUnit;
                    if (currentUnit == null)
                    {
                        currentUnit = _case.CurrentUnits.GetUnitValueForDimension(_property.UnitDimensionName);
                    }
                }
                if(currentUnit != null && currentUnit.Name != "")
                {
                    theDescription += " (" + currentUnit.Name + ")";
                }
                if (_parameterValue != null)
                {
                    switch (_parameterValue.VType)
                    {
                        case AfamValueType.DOUBLE:
                            if(_property.ParameterUnits != null)
                            {
                                // With no explicit parameter unit, the value is shown in the
                                // case's current units for the parameter dimension. With one, the
                                // value is read in default units and labelled with the explicit
                                // unit's name.
                                if (_parameterUnitValue == null)
                                {
                                    theDescription += " @ " + parameterValueAsString(_parameterValue.ValueInCurrentUnits);
                                    theDescription += " " + _case.CurrentUnits.GetUnitValueForDimension(_property.ParameterUnitDimensionName).Name;
                                }
                                else
                                {
                                    theDescription += " @ " + parameterValueAsString(_parameterValue.ValueInDefaultUnits);
                                    theDescription += " " + _parameterUnitValue.Name;
                                }
                            }
                            else
                            {
                                // Without parameter units, the SI value is appended with default
                                // double formatting, not parameterValueAsString.
                                theDescription += " @ " + _parameterValue.ValueSI;
                            }
                            break;
                        case AfamValueType.STRING:
                            theDescription += " (" + _parameterValue.StringValue + ")";
                            break;
                        // Integer parameters get "@" with no following space; other value types
                        // append nothing.
                        case AfamValueType.INTEGER:
                            theDescription += " @" + _parameterValue.IntegerValue;
                            break;
                    }
                }
                return theDescription;
            }
        }

        /// <summary>
        /// Returns a new value bound to this instance and its case, built with false as the second
        /// argument where parameter values use true. It is neither stored nor subscribed here.
        /// </summary>
        public IAfamPropertyValue CreatePropertyValue()
        {
            return new AfamPropertyValue(this, false, _case);
        }
        #endregion

        /// <summary>
        /// Returns whichever rendering is shorter, the default one or the two-decimal one,
        /// preferring two decimals on a tie. For example, 40 gives "40" rather than "40.00", and
        /// 1.23456 gives "1.23". Both use the current culture.
        /// </summary>
        private string parameterValueAsString(double value)
        {
            string longString = value.ToString();
            string shortString = value.ToString("F2");
            if (longString.Length < shortString.Length)
            {
                return longString;
            }
            return shortString;
        }

        /// <summary>
        /// Writes in order: the version int, the property name, and the local dimension name or an
        /// empty string. Then come a presence flag plus nested Save for the parameter value, the
        /// same for the parameter unit value, the method name or an empty string, and a flag plus
        /// nested Save for the explicit unit value. Restore must read in exactly this order, dver
        /// is only passed on to the nested saves, and _property must be set.
        /// </summary>
        public void Save(System.IO.Stream saveStream, double dver = -1)
        {
            BinaryWriter writer = new BinaryWriter(saveStream);
            writer.Write(_internalVersion);
            writer.Write(_property.Name);
            if (_useLocalDimension)
            {
                writer.Write (_localDimension.Name);
            }
            else
            {
                writer.Write("");
            }
            // Flushed before nested objects write to the same stream, so this writer's bytes land
            // ahead of theirs.
            writer.Flush();
            // Call save on parameter value
            if (_parameterValue == null)
            {
                writer.Write(false);
            }
            else
            {
                writer.Write(true);
                writer.Flush();
                _parameterValue.Save(saveStream, dver);
            }
            // Call Save on the Parameter unit value
            if (_parameterUnitValue == null)
            {
                writer.Write(false);
            }
            else
            {
                writer.Write(true);
                writer.Flush();
                _parameterUnitValue.Save(saveStream, dver);
            }
            // Call Save on the method name
            if (_methodName == null)
            {
                writer.Write("");
            }
            else
            {
                writer.Write(_methodName);
            }
            // Call Save on the unit value
            if (_unitValue == null)
            {
                writer.Write(false);
            }
            else
            {
                writer.Write(true);
                writer.Flush();
                _unitValue.Save(saveStream, dver);
            }
        }

        /// <summary>
        /// Reads the layout Save writes, using the stored version to skip fields that older streams
        /// lack. Below version 1 there is an extra string and an unflagged parameter value; version
        /// 1 adds a parameter flag, 2 the parameter unit value, 3 the method name, and 4 the
        /// explicit unit value. _case must be set, since its CaseProps are always consulted.
        /// </summary>
        public void Restore(System.IO.Stream saveStream)
        {
            BinaryReader reader = new BinaryReader(saveStream);
            int Ver = reader.ReadInt32();
            string propertyName = reader.ReadString();
            // Call FixupName on the property name to clean up any legacy characters
            propertyName = AfamProperty.FixupName(propertyName);

            // read in UCID - not used
            if (Ver < 1)
            {
                // Reading this string keeps the stream aligned for the dimension name that
                // follows.
                reader.ReadString();
            }

            string localDimension = reader.ReadString();
            IAfamPropertyList propList = null;
            if (_assay != null)
            {
                propList = _assay.ReferencedProperties;
            }
            if (propList != null)
            {
                _property = (AfamProperty)propList.Find(propertyName);
            }
            // A match in the case's own property list replaces any match from the assay list.
            if (_case.CaseProps.Find(propertyName) != null)
            {
                _property = (AfamProperty)_case.CaseProps.Find(propertyName);
            }
            if (_property == null)
            {
                IAfamProperty tableProp = AfamPropertyList.GetTable().Find(propertyName);
                // A table hit is copied into the assay's list, with description, output format and
                // units set explicitly after Duplicate. Otherwise, including a table hit when
                // there is no assay list, a new user-defined formula property is created with the
                // defaults below.
                if (tableProp != null && propList != null)
                {
                    _property = (AfamProperty)propList.CreateProperty(propertyName);
                    _property.Duplicate((AfamProperty)tableProp);
                    _property.Description = tableProp.Description;
                    _property.OutputFormat = tableProp.OutputFormat;
                    _property.Units = tableProp.Units;
                }
                else
                {
                    _property = AfamPropertyList.GetTable().CreateFormulaProperty(propertyName,
                        "User Defined", 
                        "1*CurveFitData", "1*CurveFitData",
                        new List<string>(), _case) as AfamProperty;

                    _property.UpperLimit = 9999;
                    _property.LowerLimit = -9999;
                    _property.UnitDimensionName = "Unitless";
                    _property.PIMSTag = "XXX";
                    _property.RangeType = AfamPropertyRange.NO_RANGE;
                    // A printf-style format: width 6, two decimals.
                    _property.OutputFormat = "%6.2f";
                    // Each blending method is added only if it is missing, so no duplicate is
                    // added before MassBlend becomes the active one.
                    if (!_property.BlendingMethods.Contains("MassBlend"))
                    {
                        _property.AddBlendingMethod("MassBlend");
                    }
                    if (!_property.BlendingMethods.Contains("VolumeBlend"))
                    {
                        _property.AddBlendingMethod("VolumeBlend");
                    }
                    _property.BlendingMethod = "MassBlend";
                    _property.GroupName = "User Defined";
                }
            }
            _parameterValue = null;
            // Rebuilt from the resolved property's ParameterType before reading, so the stored
            // parameter data has a target.
            if (_property != null && _property.ParameterType != AfamValueType.NO_VALUE_TYPE)
            {
                _parameterValue = new AfamPropertyValue(this, true, _case);
            }
            if (localDimension.Length > 0)
            {
                _useLocalDimension = true;
                _localDimension = AfamUnitTable.GetTable().FindDimension(localDimension);
            }
            else
            {
                _useLocalDimension = false;
                _localDimension = null;
            }
            if (Ver < 1)
            {
                // When the stream holds a parameter value but the resolved property takes none,
                // the bytes go into a throwaway value so the stream stays aligned for the fields
                // after it.
                if (_parameterValue == null)
                {
                    AfamPropertyValue tempValue = new AfamPropertyValue();
                    tempValue.Restore(saveStream);
                }
                else
                {
                    _parameterValue.Restore(saveStream);
                }
            }
            else
            {
                if (reader.ReadBoolean())
                {
                    if (_parameterValue == null)
                    {
                        AfamPropertyValue tempValue = new AfamPropertyValue();
                        tempValue.Restore(saveStream);
                    }
                    else
                    {
                        _parameterValue.Restore(saveStream);
                    }
               }
            }
            // Subscribed only after restoring, so changes made while reading are not forwarded to
            // SetInputChanged or PropertyInstanceChanged.
            if (_parameterValue != null)
            {
                _parameterValue.PropertyValueChanged += new PropertyValueChangedEventHandler(_parameterValue_PropertyValueChanged);
            }
            // The flag is present only in version 2 and later streams; the && short-circuits so
            // older streams are not read past their end.
            if (Ver > 1 && reader.ReadBoolean())
            {
                // The new unit value is built against the property's parameter unit dimension.
                _parameterUnitValue = new AfamUnitValue(null, (AfamUnitDimension) _property.ParameterUnits);
                ((IAfamObject)_parameterUnitValue).Restore(saveStream);
            }
            if (Ver > 2)
            {
                string methodName = reader.ReadString();
                // An empty stored name means no method, matching Save writing an empty string for
                // null.
                if (methodName.Length > 0)
                {
                    _methodName = methodName;
                }
                else
                {
                    _methodName = null;
                }
            }
            if (Ver > 3)
            {
                if (reader.ReadBoolean())
                {
                    // UnitDimension is used here, so the local dimension restored above must
                    // already be in place; without it, the property's Units are used.
                    _unitValue = new AfamUnitValue(null, (AfamUnitDimension) UnitDimension);
                    ((IAfamObject)_unitValue).Restore(saveStream);
                }
                else
                {
                    _unitValue = null;
                }
            }
            else
            {
                // Streams before version 4 carry no explicit unit, so UnitValue reverts to its
                // fallback chain.
                _unitValue = null;
            }
        }

        #region IComparable<IAfamPropertyInstance> Members

        /// <summary>
        /// A null argument makes this instance sort after it, returning 1. A PropertySorter on the
        /// case decides alone; otherwise the keys are compared in order: property name, unit name,
        /// parameter presence (none first), parameter value, and method name (null first). For
        /// example, with the same property and unit, the instance without a parameter returns -1.
        /// </summary>
        public int CompareTo(IAfamPropertyInstance other)
        {
            if (other == null) return 1;
            if (_case.PropertySorter != null)
            {
                return _case.PropertySorter.CompareInstance(this, other);
            }

            // Both instances need a resolved property. Unit names come from the UnitValue getters,
            // so default units count, not only explicit ones, and a missing unit compares as an
            // empty string.
            int result = Property.Name.CompareTo(other.Property.Name);
            if (result != 0) return result;
            string unitValueName = string.Empty;
            if (UnitValue != null) unitValueName = UnitValue.Name;
            string otherUnitValueName = string.Empty;
            if (other.UnitValue != null) otherUnitValueName = other.UnitValue.Name;
            result = unitValueName.CompareTo(otherUnitValueName);
            if (result != 0) return result;
            IAfamPropertyValue parameter = this.Parameter;
            IAfamPropertyValue otherParameter = other.Parameter;
            if (parameter == null && otherParameter == null)
            {
                if (Method == null && other.Method == null) return 0;
                if (Method == null) return -1;
                if (other.Method == null) return 1;
                return Method.CompareTo(other.Method);
            }
            if (parameter == null) return -1;
            if (otherParameter == null) return 1;
            // Compares this instance's parameter value against the other's Parameter; method names
            // then break ties, just as in the parameterless case.
            result = _parameterValue.CompareTo(otherParameter);
            if (result != 0) return result;
            string methodName = this.Method;
            string otherMethodName = other.Method;
            if (methodName == null && otherMethodName == null) return 0;
            if (methodName == null) return -1;
            if (otherMethodName == null) return 1;
            return methodName.CompareTo(otherMethodName);
        }
        #endregion

        #region IEquatable<AfamPropertyInstance> Members

        /// <summary>
        /// Equality is CompareTo returning 0, so it follows the case's sorter when there is one.
        /// Null is never equal, because CompareTo returns 1 for it.
        /// </summary>
        public bool Equals(AfamPropertyInstance other)
        {
            return (CompareTo(other) == 0);
        }

        #endregion
    }
}
