/*
 * Static helpers convert a double between SI and another unit, where that unit comes from a case's
 * current unit set, from an explicit unit set, or from a single unit value. The set-based paths
 * look up the unit by the property's UnitDimensionName and pass the arithmetic to
 * IAfamUnitValue.ConvertToSI or ConvertSIToThis. Whenever no unit can be found, the value comes
 * back unchanged. The string variants only wrap these calls with double.Parse and ToString, which
 * both use the current culture.
 */
using System;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    class AfamConverter
    {
        public static double FromSIToCurrent(double siValue, IAfamProperty property, AfamCase afamCase)
        {
            // A property with no Units counts as dimensionless and is passed through before the
            // case's unit set is looked at.
            if (property.Units == null)
            {
                return siValue;
            }

            IAfamUnitValue currentUnit = null;
            // CurrentUnits may be null; then currentUnit stays null and the value falls through
            // unconverted.
            if (afamCase.CurrentUnits != null)
            {
                currentUnit = afamCase.CurrentUnits.GetUnitValueForDimension(property.UnitDimensionName);
            }
             
            if (currentUnit != null)
            {
                return currentUnit.ConvertSIToThis(siValue);
            }

            //  if we didn't find the dimension as a unit, there's no conversion we can do,
            //  just fall through and pass back the unconverted value
            return siValue;
        }
		
		/// <summary>
		/// Like FromSIToCurrent, a dimension missing from the current set leaves the value
		/// unconverted.
		/// </summary>
		public static double FromCurrentToSI(double currentValue, IAfamProperty property, AfamCase afamCase)
        {
            // Unlike FromUnitSetToSI, this path also requires the property to have Units, so a
            // unitless property is never converted even if its dimension name exists in the set.
            if (property.Units != null && afamCase.CurrentUnits != null) 
            {
                IAfamUnitValue unitval = afamCase.CurrentUnits.GetUnitValueForDimension(property.UnitDimensionName);
                if (unitval != null)
                    return unitval.ConvertToSI(currentValue);
            }
            return currentValue;
        }

        public static double FromCurrentStringToSI(string svalue, IAfamProperty property, AfamCase afamCase)
        {
            // double.Parse throws on null or on text that the current culture can't parse, so bad
            // input raises an exception instead of passing through.
            return AfamConverter.FromCurrentToSI(double.Parse(svalue), property, afamCase);
        }

        public static string FromSIToCurrentString(double siValue, IAfamProperty property, AfamCase afamCase)
        {
            return AfamConverter.FromSIToCurrent(siValue, property, afamCase).ToString();
        }
		
		/// <summary>
		/// Example: a norm_conv unit with ToSIA 1000 turns 2500 into 2500 / 1000 = 2.5, while a
		/// null unit returns 2500 as is.
		/// </summary>
		public static double FromUnitsToSI(double uValue, IAfamUnitValue units)
		{
			if (units != null)
				return units.ConvertToSI(uValue);
			
			return uValue;
		}
		
		
		public static double FromUnitsStringToSI(String suValue, IAfamUnitValue units)
		{
			return FromUnitsToSI(double.Parse(suValue), units);
		}
		
		
		public static double FromSIToUnits(double value, IAfamUnitValue units)
		{
			if (units != null)
				return units.ConvertSIToThis(value);
			
			return value;
		}
		
		public static string FromSIToUnitsString(double value, IAfamUnitValue units)
		{
			return FromSIToUnits(value, units).ToString();
		}
		
		/// <summary>
		/// The set resolves the dimension itself, including any base-set fallback, so a dimension
		/// missing from the whole chain leaves uValue unchanged. property must be non-null whenever
		/// unitSet is, because its UnitDimensionName is read.
		/// </summary>
		public static double FromUnitSetToSI(double uValue, IAfamUnitSet unitSet, IAfamProperty property)
		{
			double result = uValue;
			if (unitSet != null) 
			{
				IAfamUnitValue unitVal = unitSet.GetUnitValueForDimension(property.UnitDimensionName);
				if (unitVal != null)
				{
					result = unitVal.ConvertToSI(uValue);
				}
			}
			return result;
		}
		
		public static double FromUnitSetStringToSI(String suValue, IAfamUnitSet unitSet, IAfamProperty property)
		{
			return FromUnitSetToSI(double.Parse(suValue), unitSet, property);
		}
		
		public static double FromSIToUnitSet(double value, IAfamUnitSet unitSet, IAfamProperty property)
		{
			double result = value;
			if ( unitSet != null )
			{
				IAfamUnitValue unitVal = unitSet.GetUnitValueForDimension(property.UnitDimensionName);
				if (unitVal != null)
				{
					result = unitVal.ConvertSIToThis(value);
				}
			}
			return result;
		}
		
		public static String FromSIToUnitSetString(double value, IAfamUnitSet unitSet, IAfamProperty property)
		{
			return FromSIToUnitSet(value, unitSet, property).ToString();
		}
		
		
		public static String FromSIToSIString(double value)
		{
			return value.ToString();
		}
		
		public static double FromSIStringToSI(String value)
		{
			return double.Parse(value);
		}
	

    }
}
