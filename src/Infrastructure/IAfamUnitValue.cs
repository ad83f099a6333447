/*
 * One named unit that converts a value from SI into itself and from itself back to SI.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamUnitValue : IAfamObject
    {
        double ConvertSIToThis(double valueInSI);
        double ConvertToSI(double valueInThisUnit);
        string Name { get; set; }
    }
}
