/*
 * A property value kept in SI and typed by VType, read or set as a double, string, boolean or
 * integer, in SI, in current units or in given units; numbers are read through ValueSI and
 * component names through StringValue.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamPropertyValue : IAfamObject
    {
        bool SetValueSI(double valueSI, bool isTableChange = false);
        AfamValueType VType { get; set; }
        double ValueSI { get; set; }
        string ValueStringSI { get; set; }
        bool BooleanValue { get; set; }
        int IntegerValue { get; set; }
        AfamRelative Relationship { get; set; }
        double RelativeValueSI { get; set; }
        bool SetStringValue(string value, bool isTableChange);
        void SetValueInUnits(double value, IAfamUnitValue units);
        string StringValue { get; set; }
        double ValueInCurrentUnits { get; set; }
    }
}
