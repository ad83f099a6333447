/*
 * Holds one typed value for a property and a case. A single tag word records which of six kinds
 * (real, relative, string, integer, boolean or date-time) is live, plus a relation for relative
 * values and a min/max/invalid state, while each kind keeps its own backing field. Real and
 * relative numbers are stored in SI and converted on each read or write through AfamConverter,
 * using the converter property, the case and any instance units. Typed getters throw
 * AfamValueTypeException unless the tag matches, and setters retag before storing, so writing any
 * kind switches the value to that kind. CompareTo orders values within and across kinds, and
 * Save/Restore write and read a binary record headed by the tag word, and also read two older
 * layouts.
 */
using System;
using System.IO;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
  internal class AfamPropertyValue : IAfamPropertyValue
  {
    // internal version number of this class
    private const int _internalVersion = 4;

    /// <summary>
    /// Packed tag word: the low nibble is the kind (1 to 6, or 0 for none), bits 0x0F0 hold the
    /// relation and bits 0xF00 the state. Only the low 12 bits are ever set, so InternalSave can
    /// add its flags above them without overlap. Example: a relative value with LessThan and
    /// Maximum state is 0x100 + 0x30 + 2 = 0x132.
    /// </summary>
    private int _enumCodes;
    private IAfamProperty _property;
    /// <summary>
    /// Source of per-use units. It stays null unless the value is built from an instance, copied
    /// from one, or restored with the instance flag set.
    /// </summary>
    private IAfamPropertyInstance _instance;

    /// <summary>
    /// Case passed to every current-unit conversion and to instances created by InternalRestore and
    /// RestoreOld.
    /// </summary>
    private AfamCase _case;
    /// <summary>
    /// True only when the value is built from an instance with isParameter, or copied from such a
    /// value. It selects ParameterUnitValue over UnitValue in the default-unit paths.
    /// </summary>
    private bool _isParameterValue;

    /// <summary>
    /// Property whose unit information drives the current-unit and unit-set conversions. It is the
    /// property itself, or for a parameter value the table entry named by the property's
    /// ParameterName, and it is null after the default constructor.
    /// </summary>
    private IAfamProperty _converter;

    /// <summary>
    /// Shared by the Real and Relative kinds and always kept in SI; the tag decides which meaning
    /// it carries.
    /// </summary>
    private double _doubleValue;
    private string _stringValue;
    private int _integerValue;
    private bool _booleanValue;
    /// <summary>
    /// DateTime kept as its ToBinary encoding, which includes the Kind, so two values with the same
    /// ticks but a different Kind differ here.
    /// </summary>
    private Int64 _dateTimeBinary;

    /// <summary>
    /// Raised with empty EventArgs by the value setters, but not by VType, State, Relationship,
    /// InternalRestore or the non-table paths of SetValueSI and SetStringValue.
    /// </summary>
    public event PropertyValueChangedEventHandler PropertyValueChanged;

    /// <summary>
    /// Leaves the tag at 0, which means kind None, until a setter or Restore writes it. Conversions
    /// through _converter and _case then receive null for both.
    /// </summary>
    internal AfamPropertyValue()
    {
      _converter = null;
      _property = null;
      _case = null;
      _isParameterValue = false;
    }
    internal AfamPropertyValue(IAfamProperty property, AfamCase afamCase)
    {
      _property = property;
      _converter = property;
      _case = afamCase;
      _isParameterValue = false;
    }
    internal AfamPropertyValue(IAfamProperty property)
    {
      _property = property;
      _converter = property;
      _case = null;
      _isParameterValue = false;
    }
    /// <summary>
    /// For a parameter value, current-unit conversions run against the parameter's own property
    /// from the global table rather than against the instance's property.
    /// </summary>
    internal AfamPropertyValue(IAfamPropertyInstance propertyInstance, bool isParameter, AfamCase afamCase)
    {
      _instance = propertyInstance;
      _property = _instance.Property;
      if (isParameter)
        _converter = AfamPropertyList.GetTable().Find(_property.ParameterName);
      else
        _converter = _property;
      _case = afamCase;
      _isParameterValue = isParameter;
    }
    /// <summary>
    /// Copies every field except the event, so handlers attached to other are not carried over.
    /// Reference fields such as _instance and _property end up pointing at the same objects as
    /// other's, and the case is replaced by afamCase.
    /// </summary>
    internal AfamPropertyValue(AfamPropertyValue other, AfamCase afamCase)
    {
      _enumCodes = other._enumCodes;
      _case = afamCase;
      _instance = other._instance;
      _property = other._property;
      _converter = other._converter;
      _doubleValue = other._doubleValue;
      _stringValue = other._stringValue;
      _integerValue = other._integerValue;
      _booleanValue = other._booleanValue;
      _isParameterValue = other._isParameterValue;
      _dateTimeBinary = other._dateTimeBinary;
    }
    /// <summary>
    /// Same field copy, but it keeps other's case. Subscribers to PropertyValueChanged are again
    /// not copied.
    /// </summary>
    internal AfamPropertyValue(AfamPropertyValue other)
    {
      _enumCodes = other._enumCodes;
      _case = other._case;
      _instance = other._instance;
      _property = other._property;
      _converter = other._converter;
      _doubleValue = other._doubleValue;
      _stringValue = other._stringValue;
      _integerValue = other._integerValue;
      _booleanValue = other._booleanValue;
      _isParameterValue = other._isParameterValue;
      _dateTimeBinary = other._dateTimeBinary;
    }

    protected void OnChanged()
    { 
      if (PropertyValueChanged != null)
        PropertyValueChanged(this, new EventArgs());
    }

    /// <summary>
    /// Treats a and b as equal when their difference is within one billionth of |a|, so the
    /// tolerance scales with the first argument only. Example: a = 1000 and b = 1000.0000005 give n
    /// = -5e-7, which is below 1000 * 1e-9 = 1e-6, so the result is 0. With a = 0 the tolerance is
    /// zero, so RealCompare(0, 1e-20) returns -1.
    /// </summary>
    protected int RealCompare(double a, double b)
    {
      double n = a - b;
      if ( (n == 0) || (Math.Abs(n) < Math.Abs(a) * 1.0E-09))
        return 0;
      if ( n > 0 )
        return 1;
      return -1;
    }

    /// <summary>
    /// Orders first by the kind of this value, then by the kind of other. The cast requires other
    /// to be an AfamPropertyValue and throws InvalidCastException otherwise, while a null other
    /// returns 1. EqualOrBelow and EqualOrAbove relatives act as sentinels below and above every
    /// number.
    /// </summary>
    public int CompareTo(IAfamPropertyValue other)
    {
      AfamPropertyValue p = (AfamPropertyValue) other;
      if (p == null)  return 1;
      AfamRelative pRel;
      AfamValueType valueType = ValueTypeFromCode();
      switch (valueType)
      {
        // None equals only None and lies below every other kind.
        case AfamValueType.None:
          valueType = p.ValueTypeFromCode();
          if (valueType == AfamValueType.None)  return 0;
          return -1;

        case AfamValueType.Real:
          valueType = p.ValueTypeFromCode();
          switch (valueType)
          {
            case AfamValueType.None:
              return 1;

            case AfamValueType.Real:
              return RealCompare(_doubleValue, p._doubleValue);     // different from AfamRelative

            // A relative other with EqualOrBelow lies below any real and one with EqualOrAbove
            // lies above it. Any other relation compares on the stored SI numbers alone, ignoring
            // the relation.
            case AfamValueType.Relative:
              pRel = p.RelativeFromCode();
              if (pRel == AfamRelative.EqualOrBelow)    return 1;
              if (pRel == AfamRelative.EqualOrAbove)    return -1;
              return RealCompare(_doubleValue, p._doubleValue);

            case AfamValueType.String:
              return 1;

            // The integer is widened to double, so real 3.0 and integer 3 compare as equal.
            case AfamValueType.Integer:
              return RealCompare(_doubleValue, Convert.ToDouble(p._integerValue));

            case AfamValueType.Boolean:
              return 1;

            case AfamValueType.DateTime:
              return 1;
          }
          break;

        case AfamValueType.Relative:
          AfamRelative rel = RelativeFromCode();
          // An EqualOrBelow value is less than anything except another EqualOrBelow, and an
          // EqualOrAbove value is greater than anything except another EqualOrAbove, whatever kind
          // the other value has.
          if (rel == AfamRelative.EqualOrBelow || rel == AfamRelative.EqualOrAbove)
          {
            if (p.ValueTypeFromCode() == AfamValueType.Relative && p.RelativeFromCode() == rel)
              return 0;
            if (rel == AfamRelative.EqualOrBelow)
              return -1;
            return 1;
          }
          valueType = p.ValueTypeFromCode();
          switch (valueType)
          {
            case AfamValueType.None:
              return 1;

            case AfamValueType.Real:
              return RealCompare(_doubleValue, p._doubleValue);     // different from AfamRelative

            // Two ordinary relatives compare by number only, so LessThan 5 and GreaterThan 5
            // compare as 0.
            case AfamValueType.Relative:
              return RealCompare(_doubleValue, p._doubleValue);

            case AfamValueType.String:
              return 1;

            case AfamValueType.Integer:
              return RealCompare(_doubleValue, Convert.ToDouble(p._integerValue));

            case AfamValueType.Boolean:
              return 1;

            case AfamValueType.DateTime:
              return 1;
          }

          break;

        case AfamValueType.String:
          valueType = p.ValueTypeFromCode();
          switch (valueType)
          {
            case AfamValueType.None:
              return 1;

            case AfamValueType.Real:
              return -1;

            // A string lies above an EqualOrBelow relative and below every other relative,
            // including EqualOrAbove.
            case AfamValueType.Relative:
              pRel = p.RelativeFromCode();
              if (pRel == AfamRelative.EqualOrBelow)    return 1;
              return -1;

            case AfamValueType.String:
              // string.Compare is culture-sensitive, and a null string sorts before any non-null
              // one.
              return string.Compare(_stringValue, p._stringValue);

            case AfamValueType.Integer:
              return -1;

            case AfamValueType.Boolean:
              return -1;

            case AfamValueType.DateTime:
              return -1;
          }
          break;

        case AfamValueType.Integer:
          valueType = p.ValueTypeFromCode();
          switch (valueType)
          {
            case AfamValueType.None:
              return 1;

            case AfamValueType.Real:
              // Convert.ToInt32 rounds to nearest with halves going to even, so integer 4 compares
              // equal to real 3.6 and to real 4.5. A real outside the Int32 range throws
              // OverflowException.
              int v = Convert.ToInt32(p._doubleValue);
              if (_integerValue == v)   return 0;
              if (_integerValue > v)    return 1;
              return -1;

            case AfamValueType.Relative:
              pRel = p.RelativeFromCode();
              if (pRel == AfamRelative.EqualOrBelow)    return 1;
              if (pRel == AfamRelative.EqualOrAbove)    return -1;
              // Here the relative number is rounded to an integer and then compared with the
              // tolerance of RealCompare.
              return RealCompare(_integerValue, Convert.ToInt32(p._doubleValue));

            case AfamValueType.String:
              return 1;

            case AfamValueType.Integer:
              if (_integerValue == p._integerValue)    return 0;
              if (_integerValue > p._integerValue)      return 1;
              return -1;

            case AfamValueType.Boolean:
              return 1;

            case AfamValueType.DateTime:
              return 1;
          }
          break;

        case AfamValueType.Boolean:
          valueType = p.ValueTypeFromCode();
          switch (valueType)
          {
            case AfamValueType.None:
              return 1;

            case AfamValueType.Real:
              return -1;

            case AfamValueType.Relative:
              pRel = p.RelativeFromCode();
              if (pRel == AfamRelative.EqualOrBelow)    return 1;
              return -1;

            case AfamValueType.String:
              return 1;

            case AfamValueType.Integer:
              return 1;

            case AfamValueType.Boolean:
              // false sorts before true.
              if (_booleanValue == p._booleanValue) return 0;
              if (_booleanValue == false)           return -1;
              return 1;

            case AfamValueType.DateTime:
              return -1;
          }
          break;

        case AfamValueType.DateTime:
          valueType = p.ValueTypeFromCode();
          switch (valueType)
          {
            case AfamValueType.None:
              return 1;

            case AfamValueType.Real:
              return -1;

            case AfamValueType.Relative:
              pRel = p.RelativeFromCode();
              if (pRel == AfamRelative.EqualOrBelow)    return 1;
              return -1;

            case AfamValueType.String:
              return 1;

            case AfamValueType.Integer:
              return 1;

            case AfamValueType.Boolean:
              return 1;

            case AfamValueType.DateTime:
              // Equal dates return 0; otherwise the smaller stored value compares as less.
              if (_dateTimeBinary == p._dateTimeBinary)      return 0;
              if (_dateTimeBinary < p._dateTimeBinary)       return -1;
              return 1;
          }
          break;

      }
      return 0;
    }

    public IAfamProperty Property { get { return _property; } }

    /// <summary>
    /// Every my* getter performs this kind check. Reading a relative value through a Real accessor
    /// therefore throws, even though both kinds use _doubleValue.
    /// </summary>
    protected double myGetValueSI(double useValue, AfamValueType requestType)
    {
      if (ValueTypeFromCode() == requestType )
        return useValue;
      throw new AfamValueTypeException();
    }

    /// <summary>
    /// Retags first, then stores, and always raises PropertyValueChanged, even when the number is
    /// unchanged. Retagging keeps the relation and state bits.
    /// </summary>
    protected void mySetValueSI(double value, ref double useValue, AfamValueType requestType)
    {
      updateEnumCode(requestType);
      useValue = value;
      OnChanged();
    }

    /// <summary>
    /// Stores an SI real and retags as Real, but raises the event only when isTableChange is true.
    /// passed is always true.
    /// </summary>
    public bool SetValueSI(double valueSI, bool isTableChange = false)
    {
      bool passed = true;
      updateEnumCode(AfamValueType.Real);
      _doubleValue = valueSI;
      if (isTableChange) OnChanged();
      return passed;
    }
    
    /// <summary>
    /// With isTableChange the write goes through StringValue, which raises the event only on a real
    /// change. Otherwise it retags and stores without raising any event. Both paths return true.
    /// </summary>
    public bool SetStringValue(string value, bool isTableChange)
    {
      bool passed = true;
      if (isTableChange)
      {
        StringValue = value;
        return passed;
      }
      updateEnumCode(AfamValueType.String);
      _stringValue = value;
      return passed;
    }

    protected string myGetValueStringSI(double useValue, AfamValueType requestType)
    {
      if (requestType == ValueTypeFromCode() )
        return AfamConverter.FromSIToSIString(useValue);
      throw new AfamValueTypeException();
    }

    /// <summary>
    /// double.Parse uses the current culture and throws on text it cannot read. By then the tag has
    /// already switched to requestType, while _doubleValue keeps its old number.
    /// </summary>
    protected void mySetValueStringSI(string value, ref double useValue, AfamValueType requestType)
    {
      updateEnumCode(requestType);
      useValue = double.Parse(value);
      OnChanged();
    }

    /// <summary>
    /// Converts from SI through _converter and _case only; instance units play no part here.
    /// </summary>
    protected double myGetValueInCurrentUnits(double useValue, AfamValueType requestType)
    {
      if (requestType == ValueTypeFromCode())
        return AfamConverter.FromSIToCurrent(useValue, _converter, _case);
      throw new AfamValueTypeException();
    }

    /// <summary>
    /// The number is taken in the units current for _converter and _case and stored back in SI, and
    /// the event always fires.
    /// </summary>
    protected void mySetValueInCurrentUnits(double value, ref double useValue, AfamValueType requestType)
    {
      updateEnumCode(requestType);
      useValue = AfamConverter.FromCurrentToSI(value, _converter, _case);
      OnChanged();
    }

    protected string myGetValueInCurrentString(double useValue, AfamValueType requestType)
    {
      if (requestType == ValueTypeFromCode())
        return AfamConverter.FromSIToCurrentString(useValue, _converter, _case);
      throw new AfamValueTypeException();
    }
    protected void mySetValueInCurrentString(string value, ref double useValue, AfamValueType requestType)
    {
      updateEnumCode(requestType);
      useValue = AfamConverter.FromCurrentStringToSI(value, _converter, _case);
      OnChanged();
    }

    /// <summary>
    /// Picks the unit in a fixed order: the instance's UnitValue (or ParameterUnitValue for a
    /// parameter value), then the property's DefaultUnit, then the current units of _converter and
    /// _case. Example: a parameter value whose instance lacks a ParameterUnitValue but whose
    /// property has a DefaultUnit is read in that DefaultUnit, even if the instance has a
    /// UnitValue.
    /// </summary>
    protected double myGetValueInDefaultUnits(  double useValue, AfamValueType requestType)
    {
      if (requestType == ValueTypeFromCode())
      {
        if (_instance != null)
        {
          if (!_isParameterValue && _instance.UnitValue != null)
            return AfamConverter.FromSIToUnits(useValue, _instance.UnitValue);
          if (_isParameterValue && _instance.ParameterUnitValue != null)
            return AfamConverter.FromSIToUnits(useValue, _instance.ParameterUnitValue);
        }
        if ((_property != null) && (_property.DefaultUnit != null))
          return AfamConverter.FromSIToUnits(useValue, _property.DefaultUnit);
        return AfamConverter.FromSIToCurrent(useValue, _converter, _case);
      }
      throw new AfamValueTypeException();
    }

    /// <summary>
    /// Uses the same unit order as myGetValueInDefaultUnits, so a value written here reads back
    /// unchanged there. passed records whether an instance unit was used, and at most one of the
    /// two instance branches can apply because _isParameterValue selects one.
    /// </summary>
    protected void mySetValueInDefaultUnits(double value, ref double useValue, AfamValueType requestType)
    {
      updateEnumCode(requestType);
      bool passed = false;
      if (_instance != null)
      {
        if (!_isParameterValue && _instance.UnitValue != null)
        {
          useValue = AfamConverter.FromUnitsToSI(value, _instance.UnitValue);
          passed = true;
        }
        if (_isParameterValue && _instance.ParameterUnitValue != null)
        {
          useValue = AfamConverter.FromUnitsToSI(value, _instance.ParameterUnitValue);
          passed = true;
        }
      }
      if (!passed)
      {
        if ((_property != null) && (_property.DefaultUnit != null))
          useValue = AfamConverter.FromUnitsToSI(value, _property.DefaultUnit);
        else
          useValue = AfamConverter.FromCurrentToSI(value, _converter, _case);
      }
      OnChanged();
    }

    /// <summary>
    /// Same unit order as myGetValueInDefaultUnits, but returns formatted text instead of a number.
    /// </summary>
    protected string myGetValueInDefaultString( double useValue, AfamValueType requestType)
    {
      if (requestType == ValueTypeFromCode())
      {
        if (_instance != null)
        {
          if (!_isParameterValue && _instance.UnitValue != null)
            return AfamConverter.FromSIToUnitsString(useValue, _instance.UnitValue);
          if (_isParameterValue && _instance.ParameterUnitValue != null)
            return AfamConverter.FromSIToUnitsString(useValue, _instance.ParameterUnitValue);
        }
        if ((_property != null) && (_property.DefaultUnit != null))
          return AfamConverter.FromSIToUnitsString(useValue, _property.DefaultUnit);
        return AfamConverter.FromSIToCurrentString(useValue, _converter, _case);
      }
      throw new AfamValueTypeException();
    }
    /// <summary>
    /// Text form of mySetValueInDefaultUnits with the same fallback chain; AfamConverter parses the
    /// text in whichever unit is chosen.
    /// </summary>
    protected void mySetValueInDefaultString(string value, ref double useValue, AfamValueType requestType)
    {
      updateEnumCode(requestType);
      bool passed = false;
      if (_instance != null)
      {
        if (!_isParameterValue && (_instance.UnitValue != null))
        {
          useValue = AfamConverter.FromUnitsStringToSI(value, _instance.UnitValue);
          passed = true;
        }
        if (_isParameterValue && _instance.ParameterUnitValue != null)
        {
          useValue = AfamConverter.FromUnitsStringToSI(value, _instance.ParameterUnitValue);
          passed = true;
        }
      }
      if (!passed)
      {
        if ((_property != null) && (_property.DefaultUnit != null))
          useValue = AfamConverter.FromUnitsStringToSI(value, _property.DefaultUnit);
        else 
          useValue = AfamConverter.FromCurrentStringToSI(value, _converter, _case);
      }
      OnChanged();
    }

    /// <summary>
    /// Explicit units bypass the instance, the property and the case, so the stored SI number
    /// depends only on value and units.
    /// </summary>
    protected void mySetValueInUnits(double value, IAfamUnitValue units, ref double useValue, AfamValueType requestType)
    {
      updateEnumCode(requestType);
      useValue = AfamConverter.FromUnitsToSI(value, units);
      OnChanged();
    }

    protected void mySetValueStringInUnits(string value, IAfamUnitValue units, ref double useValue, AfamValueType requestType)
    {
      updateEnumCode(requestType);
      useValue = AfamConverter.FromUnitsStringToSI(value, units);
      OnChanged();
    }

    protected string myGetValueStringInUnits(IAfamUnitValue units, double useValue, AfamValueType requestType)
    {
      if (requestType == ValueTypeFromCode())
        return AfamConverter.FromSIToUnitsString(useValue, units);
      throw new AfamValueTypeException();
    }

    protected double myGetValueInUnits(IAfamUnitValue units, double useValue, AfamValueType requestType)
    {
      if (requestType == ValueTypeFromCode())
        return AfamConverter.FromSIToUnits(useValue, units);
      throw new AfamValueTypeException();
    }

    #region Real Value
    /// <summary>
    /// Unlike the explicit-unit setters, the unit-set forms also pass _converter, which is null on
    /// a value built with the default constructor.
    /// </summary>
    private void mySetValueInUnitSet(double value, IAfamUnitSet unitSet, ref double useValue, AfamValueType requestType)
    {
      updateEnumCode(requestType);
      useValue = AfamConverter.FromUnitSetToSI(value, unitSet, _converter);
      OnChanged();
    }
    private void mySetValueStringInUnitSet(string value, IAfamUnitSet unitSet, ref double useValue, AfamValueType requestType)
    {
      updateEnumCode(requestType);
      useValue = AfamConverter.FromUnitSetStringToSI(value, unitSet, _converter);
      OnChanged();
    }
    private string myGetValueStringInUnitSet(IAfamUnitSet unitSet, double useValue, AfamValueType requestType)
    {
      if (requestType == ValueTypeFromCode())
        return AfamConverter.FromSIToUnitSetString(useValue, unitSet, _converter);
      throw new AfamValueTypeException();
    }

    private double myGetValueInUnitSet(IAfamUnitSet unitSet, double useValue, AfamValueType requestType)
    {
      if (requestType == ValueTypeFromCode())
        return AfamConverter.FromSIToUnitSet(useValue, unitSet, _converter);
      throw new AfamValueTypeException();
    }
    #endregion
    #region IAfamPropertyValue Members

    /// <summary>
    /// Setting VType only retags. The backing field for the new kind keeps whatever it last held,
    /// and no event is raised. Setting None clears the kind bits to 0.
    /// </summary>
    public AfamValueType VType
    {
      get { return ValueTypeFromCode(); }
      set { updateEnumCode(value); }
    }

    /// <summary>
    /// The state lives in bits 0xF00 and survives any retagging; Normal clears those bits. Setting
    /// it raises no event.
    /// </summary>
    public AfamValueState State
    {
      get { return ValueStateFromCode(); }
      set { updateEnumCode(value); }
    }

    /// <summary>
    /// The Real accessors below differ from the Relative ones only in the kind they check and set;
    /// all of them share _doubleValue.
    /// </summary>
    public double ValueSI
    {
      get { return myGetValueSI(_doubleValue, AfamValueType.Real); }
      set { mySetValueSI(value, ref _doubleValue, AfamValueType.Real); }
    }

    public string ValueStringSI
    {
      get { return myGetValueStringSI(_doubleValue, AfamValueType.Real); }
      set { mySetValueStringSI(value, ref _doubleValue, AfamValueType.Real); }
    }
    public double ValueInCurrentUnits
    {
      get { return myGetValueInCurrentUnits(_doubleValue, AfamValueType.Real); }
      set { mySetValueInCurrentUnits(value, ref _doubleValue, AfamValueType.Real);  }
    }
    public string ValueInCurrentUnitsString
    {
      get { return myGetValueInCurrentString(_doubleValue, AfamValueType.Real); }
      set { mySetValueInCurrentString(value, ref _doubleValue, AfamValueType.Real); }
    }
    public double ValueInDefaultUnits
    {
      get { return myGetValueInDefaultUnits(_doubleValue, AfamValueType.Real); }
      set { mySetValueInDefaultUnits(value, ref _doubleValue, AfamValueType.Real); }
    }
    public string ValueInDefaultUnitsString
    {
      get { return myGetValueInDefaultString(_doubleValue, AfamValueType.Real); }
      set { mySetValueInDefaultString(value, ref _doubleValue, AfamValueType.Real); }
    }

    public void SetValueInUnits( double value, IAfamUnitValue units)
    {
      mySetValueInUnits(value, units, ref _doubleValue, AfamValueType.Real);
    }
    public void SetValueStringInUnits( string value, IAfamUnitValue units)
    {
      mySetValueStringInUnits(value, units, ref _doubleValue, AfamValueType.Real);
    }
    public string GetValueStringInUnits(IAfamUnitValue units)
    {
      return myGetValueStringInUnits(units, _doubleValue, AfamValueType.Real);
    }
    public double GetValueInUnits(IAfamUnitValue units)
    {
      return myGetValueInUnits(units, _doubleValue, AfamValueType.Real);
    }

    public void SetValueInUnitSet(double value, IAfamUnitSet unitSet)
    {
      mySetValueInUnitSet(value, unitSet, ref _doubleValue, AfamValueType.Real);
    }

    public void SetValueStringInUnitSet(string value, IAfamUnitSet unitSet)
    {
      mySetValueStringInUnitSet(value, unitSet, ref _doubleValue, AfamValueType.Real);
    }

    public string GetValueStringInUnitSet(IAfamUnitSet unitSet)
    {
      return myGetValueStringInUnitSet(unitSet, _doubleValue, AfamValueType.Real);
    }
    public double GetValueInUnitSet(IAfamUnitSet unitSet)
    {
      return myGetValueInUnitSet(unitSet, _doubleValue, AfamValueType.Real);
    }

    #region Relative Value
    /// <summary>
    /// The relation can be read or changed only while the kind is already Relative. It is not
    /// cleared when the kind changes, so a value later retagged as Relative gets its old relation
    /// back.
    /// </summary>
    public AfamRelative Relationship
    {
      get
      {
        if (ValueTypeFromCode() == AfamValueType.Relative)
          return RelativeFromCode();
        throw new AfamValueTypeException();
      }
      set
      {
        if (ValueTypeFromCode() == AfamValueType.Relative)
          updateEnumCode(value);
        else
          throw new AfamValueTypeException();
      }
    }

    /// <summary>
    /// Writing a relative number retags as Relative and keeps the relation bits. Set the number
    /// before Relationship, because Relationship throws while the kind is anything else.
    /// </summary>
    public double RelativeValueSI
    {
      get { return myGetValueSI(_doubleValue, AfamValueType.Relative); }
      set { mySetValueSI(value, ref _doubleValue, AfamValueType.Relative); }
    }

    public string RelativeValueStringSI
    {
      get { return myGetValueStringSI(_doubleValue, AfamValueType.Relative); }
      set { mySetValueStringSI(value, ref _doubleValue, AfamValueType.Relative); }
    }

    public double RelativeValueInCurrentUnits
    {
      get { return myGetValueInCurrentUnits(_doubleValue, AfamValueType.Relative); }
      set { mySetValueInCurrentUnits(value, ref _doubleValue, AfamValueType.Relative); }
    }
    public string RelativeValueInCurrentUnitsString
    {
      get { return myGetValueInCurrentString(_doubleValue, AfamValueType.Relative); }
      set { mySetValueInCurrentString(value, ref _doubleValue, AfamValueType.Relative); }
    }

    public void RelativeSetValueInUnits(double value, IAfamUnitValue units)
    {
      mySetValueInUnits(value, units, ref _doubleValue, AfamValueType.Relative);
    }

    public void RelativeSetValueStringInUnits(string value, IAfamUnitValue units)
    {
      mySetValueStringInUnits(value, units, ref _doubleValue, AfamValueType.Relative);
    }

    public string RelativeGetValueStringInUnits(IAfamUnitValue units)
    {
      return myGetValueStringInUnits(units, _doubleValue, AfamValueType.Relative);
    }

    public double RelativeGetValueInUnits(IAfamUnitValue units)
    {
      return myGetValueInUnits(units, _doubleValue, AfamValueType.Relative);
    }

    public void RelativeSetValueInUnitSet(double value, IAfamUnitSet unitSet)
    {
      mySetValueInUnitSet(value, unitSet, ref _doubleValue, AfamValueType.Relative);
    }

    public void RelativeSetValueStringInUnitSet(string value, IAfamUnitSet unitSet)
    {
      mySetValueStringInUnitSet(value, unitSet, ref _doubleValue, AfamValueType.Relative);
    }

    public string RelativeGetValueStringInUnitSet(IAfamUnitSet unitSet)
    {
      return myGetValueStringInUnitSet(unitSet, _doubleValue, AfamValueType.Relative);
    }
    public double RelativeGetValueInUnitSet(IAfamUnitSet unitSet)
    {
      return myGetValueInUnitSet(unitSet, _doubleValue, AfamValueType.Relative);
    }
    #endregion

    #region String Value
    public string StringValue
    {
      get
      {
        if (ValueTypeFromCode() == AfamValueType.String)
          return _stringValue;
        throw new AfamValueTypeException();
      }
      set
      {
        // Retags even when the text is unchanged. The event fires when exactly one of the old and
        // new values is null, or when both are non-null and the culture-sensitive CompareTo
        // reports a difference; two nulls do nothing.
        updateEnumCode(AfamValueType.String);
        if ((_stringValue != null) || (value != null))
        {
          if ((_stringValue != null) && (value != null))
          {
            if (_stringValue.CompareTo(value) != 0)
            {
              _stringValue = value;
              OnChanged();
            }
          }else
          {
            _stringValue = value;
            OnChanged();
          }
        }
      }
    }
    #endregion

    #region Integer Value
    public int IntegerValue
    {
      get
      {
        if (ValueTypeFromCode() == AfamValueType.Integer)
          return _integerValue;
        throw new AfamValueTypeException();
      }
      set
      {
        // Retags before comparing. On a fresh object, IntegerValue = 0 switches the kind to
        // Integer without raising the event, because _integerValue already holds 0. The same holds
        // for BooleanValue = false.
        updateEnumCode(AfamValueType.Integer);
        if (_integerValue != value)
        {
          _integerValue = value;
          OnChanged();
        }
      }
    }
    #endregion

    #region Boolean Value
    public bool BooleanValue
    {
      get
      {
        if (ValueTypeFromCode() == AfamValueType.Boolean)
          return _booleanValue;
        throw new AfamValueTypeException();
      }
      set
      {
        updateEnumCode(AfamValueType.Boolean);
        if (_booleanValue != value)
        {
          _booleanValue = value;
          OnChanged();
        }
      }
    }
    #endregion

    #region Date Time Value
    public DateTime DateTimeValue
    {
      get
      {
        if (ValueTypeFromCode() == AfamValueType.DateTime)
          return DateTime.FromBinary(_dateTimeBinary);
        throw new AfamValueTypeException();
      }
      set
      {
        updateEnumCode(AfamValueType.DateTime);
        // A change is judged on ToBinary, so the same ticks with a different Kind count as a
        // change.
        if (_dateTimeBinary != value.ToBinary())
        {
          _dateTimeBinary = value.ToBinary();
          OnChanged();
        }
      }
    }
    #endregion
    #endregion

    #region Save Restore
    /// <summary>
    /// Always includes the property name, which Restore expects to read back.
    /// </summary>
    public virtual void Save(Stream saveStream, double dver = -1)
    {
      InternalSave(saveStream, true, dver);
    }

    /// <summary>
    /// Record layout: an Int32 header, then the payload for the live kind (nothing for None), then,
    /// when saveProperty is set, the property name or an empty string. For an instance with a
    /// ParameterUnitValue and a non-null property, the unit's name follows. InternalRestore must be
    /// called with the same saveProperty, because the stream carries no marker for it.
    /// </summary>
    public void InternalSave(Stream saveStream, bool saveProperty, double dver = -1)
    {
      // The writer is not disposed, which leaves the caller's stream open.
      BinaryWriter w = new BinaryWriter(saveStream);

      // The header is the tag word, plus 0x1000 if there is an instance, plus 0x2000 if that
      // instance has a parameter unit, plus 0x40000. The tag never exceeds 0xFFF, so these
      // additions act as bit flags. Example: an integer value in Normal state with an instance and
      // a parameter unit gives 4 + 0x1000 + 0x2000 + 0x40000 = 0x43004.
      int code = _enumCodes;
      if (_instance != null)
      {
        code += 0x00001000;
        if (_instance.ParameterUnitValue != null)
          code += 0x00002000;
      }
      code += 0x00040000;      // new in v4:  reserve the right for expansion of state to pass min max when values are identical.

      w.Write(code);

      switch (ValueTypeFromCode())
      {
        case AfamValueType.Real:
          w.Write(_doubleValue);
          break;
        case AfamValueType.Relative:
          w.Write(_doubleValue);
          break;
        case AfamValueType.String:
          // A null string is written as empty, so it restores as "" rather than null.
          if (_stringValue == null)
            w.Write("");
          else
            w.Write(_stringValue);
          break;
        case AfamValueType.Integer:
          w.Write(_integerValue);
          break;
        case AfamValueType.Boolean:
          w.Write(_booleanValue);
          break;
        case AfamValueType.DateTime:
          w.Write(_dateTimeBinary);
          break;
      }
      w.Flush();
      if (saveProperty)
      {
        // An empty name marks the absence of a property; InternalRestore reads it back as null and
        // reads nothing after it.
        if (_property == null)
          w.Write("");
        else
        {
          w.Write(_property.Name);
          if (_instance != null && _instance.ParameterUnitValue != null)
            w.Write(_instance.ParameterUnitValue.Name);
        }
      }
    }

    /// <summary>
    /// Reads the record including its property data, matching Save.
    /// </summary>
    public virtual void Restore(Stream saveStream)
    {
      InternalRestore(saveStream, true);
    }

    /// <summary>
    /// Reads the Int32 header and chooses a layout. Headers 0 to 2 are the oldest, name-based
    /// records, and other headers below 40000 use the decimal-digit scheme of DecodeOld. Larger
    /// headers use the bit fields of Decode. Headers from InternalSave always carry 0x40000
    /// (262144), so they take the Decode path.
    /// </summary>
    public void InternalRestore(Stream saveStream, bool saveProperty)
    {
      BinaryReader r = new BinaryReader(saveStream);
      int ver = r.ReadInt32();

      if (ver > -1 && ver < 3)             // ver == 0, 1, or 2
      {
        RestoreOld(ver, r);
        return;
      }

      int[] codes;
      int instanceFlags = 0;
      if (ver < 40000)
        codes = DecodeOld(ver);
      else
        codes = Decode(ver);

      // codes[1] holds the instance flags: bit 1 means an instance was saved, and bit 2 means it
      // had a parameter unit.
      instanceFlags = codes[1];
      // The kind now in _enumCodes decides which single field follows; None reads nothing. No
      // event is raised, and _converter is left as it was.
      switch (ValueTypeFromCode())
      {
        case AfamValueType.Real:
          _doubleValue = r.ReadDouble();
          break;
        case AfamValueType.Relative:
          _doubleValue = r.ReadDouble();
          break;
        case AfamValueType.String:
          _stringValue = r.ReadString();
          break;
        case AfamValueType.Integer:
          _integerValue = r.ReadInt32();
          break;
        case AfamValueType.Boolean:
          _booleanValue = r.ReadBoolean();
          break;
        case AfamValueType.DateTime:
          _dateTimeBinary = r.ReadInt64();
          break;
      }
      if (saveProperty)
      {
        string name = r.ReadString();
        // An empty name means there is no property, so no instance data follows in the stream.
        if (string.IsNullOrEmpty(name))
          _property = null;
        else
        {
          _property = AfamPropertyList.GetTable().Find(name);
          if ( (instanceFlags & 0x01) == 0x001 )
          {
            // A new instance is built for the named property in this object's current case,
            // replacing any existing one. When the flag is clear, the existing _instance is kept.
            _instance = new AfamPropertyInstance(_case, null, null, _property.Name);
            if ( (instanceFlags & 0x002) == 0x002)
            {
              // The unit name is read even when the property has no parameter units, which keeps
              // the stream positioned after this record; the unit is then looked up by that name.
              name = r.ReadString();
              if (_instance.Property.ParameterUnits != null)
              {
                IAfamUnitValue units = _instance.Property.ParameterUnits.FindValue(name);
                _instance.ParameterUnitValue = units; 
              }
            }
          }
        }
      }
    }
    /// <summary>
    /// Oldest layout: the kind name, the relation name, the number, a discarded double and the
    /// string, then an Int32 from version 1 and property and instance data from version 2. Only
    /// five kind names are recognised. Any other text, including Boolean or DateTime, becomes None,
    /// and unknown relation text becomes Equal.
    /// </summary>
    private void RestoreOld(int ver, BinaryReader r)
    {
      string name = r.ReadString();
      AfamValueType x;
      switch (name)
      {
        case "None" :
          x = AfamValueType.None; break;
        case "Real":
          x = AfamValueType.Real; break;
        case "Relative":
          x = AfamValueType.Relative; break;
        case "String":
          x = AfamValueType.String; break;
        case "Integer":
          x = AfamValueType.Integer; break;
        default:
          x = AfamValueType.None; break;
      }
      updateEnumCode(x);
      name = r.ReadString();
      AfamRelative y;
      switch (name)
      {
        case "Equal":
          y = AfamRelative.Equal; break;
        case "GreaterThan":
          y = AfamRelative.GreaterThan; break;
        case "GreaterThanOrEqual":
          y = AfamRelative.GreaterThanOrEqual; break;
        case "LessThan":
          y = AfamRelative.LessThan; break;
        case "LessThanOrEqual":
          y = AfamRelative.LessThanOrEqual; break;
        default:
          y = AfamRelative.Equal; break;
      }
      updateEnumCode(y);

      _doubleValue = r.ReadDouble();
      r.ReadDouble();                   // minimum boundry used to be here take it out
      // The string is read whatever the kind, so _stringValue may hold text even when the kind is
      // numeric.
      _stringValue = r.ReadString();
      if (ver > 0)
        _integerValue = r.ReadInt32();

      if (ver > 1)
      {
        // v1.2 added new arguments
        string propertyName = r.ReadString();
        _property = AfamPropertyList.GetTable().Find(propertyName);
        // Two booleans mark an instance and then its parameter unit name, in place of the header
        // flags of the newer layouts.
        if (r.ReadBoolean())
        {
          _instance = new AfamPropertyInstance(_case, null, null, _property.Name);
          if (r.ReadBoolean())
          {
            propertyName = r.ReadString();
            IAfamUnitValue units = _instance.Property.ParameterUnits.FindValue(propertyName);
            _instance.ParameterUnitValue = units;
          }
        }
      }
    }

    /// <summary>
    /// Decimal-digit header: the units digit is the kind, and the tens digit is the relation, with
    /// times 16 giving its 0xN0 bits. A hundreds digit of exactly 1 flags an instance, and if it
    /// is, a thousands digit of exactly 1 adds the parameter-unit flag. No state is carried, and
    /// codes[0] takes whatever lies above the last four digits. Example: 1123 gives kind 3 and
    /// relation 2 * 16 = 0x20, so _enumCodes = 0x23, with instance flags 1 + 2 = 3.
    /// </summary>
    private int[] DecodeOld(int code)
    {
      int[] codes = new int[2];

      int newCode = code % 10000;
      codes[0] = (code - newCode) / 10000;

      int segCode = newCode % 10;
      _enumCodes = segCode;
      newCode -= segCode;
      segCode = (newCode % 100);
      newCode -= segCode;
      int checkCode = segCode / 10;
      _enumCodes += (checkCode * 16);
      segCode = (newCode % 1000);
      newCode -= segCode;
      checkCode = 0;
      if (segCode == 100)
      {
        checkCode = 1;
        if (newCode == 1000)
          checkCode += 2;
      }
      codes[1] = checkCode;

      return codes;
    }

    /// <summary>
    /// Bit-field header written by InternalSave: the low 12 bits restore the tag word including the
    /// state, bits 12 to 15 give the instance flags and bits 16 to 23 the layout marker. Example:
    /// 0x43004 gives tag 4 (Integer), flags 3 and marker 4.
    /// </summary>
    private int[] Decode(int code)
    {
      const int PARAM_MASK = 0x00FF0000;
      const int UNIT_MASK = 0x0000F000;
      int[] codes = new int[2];
      _enumCodes = code & 0x00000FFF;

      codes[0] = (code & PARAM_MASK) >> 0x010;
      codes[1] = (code & UNIT_MASK) >> 0x0C;
      return codes;
    }

    /// <summary>
    /// Kind codes 1 to 6 match the cases of updateEnumCode(AfamValueType); 0 and any code from 7 to
    /// 15 read as None.
    /// </summary>
    private AfamValueType ValueTypeFromCode()
    {
      const int VALUETYPE = 0x0F;
      switch ( _enumCodes & VALUETYPE )
      {
        case 1:           return AfamValueType.Real;
        case 2:              return AfamValueType.Relative;
        case 3:           return AfamValueType.String;
        case 4:          return AfamValueType.Integer;
        case 5:           return AfamValueType.Boolean;
        case 6:          return AfamValueType.DateTime;
      }
      return AfamValueType.None;
    }

    private void updateEnumCode(AfamValueType vtype)
    {
      const int VALUETYPE = 0x0F;
      // Subtracting the masked bits clears only the kind nibble, so the relation and state bits
      // survive. None adds nothing and leaves the nibble at 0. Example: 0x132 retagged as String
      // becomes 0x130 + 3 = 0x133.
      int newCode = _enumCodes - (_enumCodes & VALUETYPE);
      switch (vtype)
      {
        case AfamValueType.Real:
          newCode += 1;
          break;
        case AfamValueType.Relative:
          newCode += 2;
          break;
        case AfamValueType.String:
          newCode += 3;
          break;
        case AfamValueType.Integer:
          newCode += 4;
          break;
        case AfamValueType.Boolean:
          newCode += 5;
          break;
        case AfamValueType.DateTime:
          newCode += 6;
          break;
      }
      _enumCodes = newCode;
    }
    private AfamRelative RelativeFromCode()
    {
      // Relations occupy 0x10 to 0x60; 0 and any unlisted code read as Equal.
      switch ( _enumCodes & 0xF0 )
      {
        case 0x10:
          return AfamRelative.GreaterThan;
        case 0x20:
          return AfamRelative.GreaterThanOrEqual;
        case 0x30:
          return AfamRelative.LessThan;
        case 0x40:
          return AfamRelative.LessThanOrEqual;
        case 0x50:
          return AfamRelative.EqualOrAbove;
        case 0x60:
          return AfamRelative.EqualOrBelow;
        default:
          return AfamRelative.Equal;
        }
    }
    private void updateEnumCode(AfamRelative relationship)
    {
      const int VALUERELATION = 0xF0;
      // Clears only the relation bits. Equal adds nothing, so it is stored as 0.
      int newCode = _enumCodes - (_enumCodes & VALUERELATION);
      switch (relationship)
      {
        case AfamRelative.GreaterThan:
          newCode += 0x10;
          break;
        case AfamRelative.GreaterThanOrEqual:
          newCode += 0x20;
          break;
        case AfamRelative.LessThan:
          newCode += 0x30;
          break;
        case AfamRelative.LessThanOrEqual:
          newCode += 0x40;
          break;
        case AfamRelative.EqualOrAbove:
          newCode += 0x50;
          break;
        case AfamRelative.EqualOrBelow:
          newCode += 0x60;
          break;
      }
      _enumCodes = newCode;
    }
    private AfamValueState ValueStateFromCode()
    {
      // 0x100, 0x200 and 0x300 give Maximum, Minimum and Invalid; anything else, including 0,
      // reads as Normal.
      switch ( _enumCodes & 0xF00 )
      {
        case 0x100:
          return AfamValueState.Maximum;
        case 0x200:
          return AfamValueState.Minimum;
        case 0x300:
          return AfamValueState.Invalid;
        default:
          return AfamValueState.Normal;
      }
    }
    private void updateEnumCode(AfamValueState state)
    {
      const int VALUESTATE = 0xF00;
      // Clears only the state bits. Normal adds nothing, so it is stored as 0.
      int newCode = _enumCodes - (_enumCodes & VALUESTATE);
      switch (state)
      {
        case AfamValueState.Maximum:
          newCode += 0x100;
          break;
        case AfamValueState.Minimum:
          newCode += 0x200;
          break;
        case AfamValueState.Invalid:
          newCode += 0x300;
          break;
      }
      _enumCodes = newCode;
    }

    #endregion
  }
}
