/*
 * Ties a property instance to lower and upper temperatures and a read-only WholeCrude flag; only
 * DescriptionItem is settable.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutProperty
    {
        AfamDescriptionItemType DescriptionItem { get; set; }
        IAfamPropertyValue LowerTemperature { get; }
        IAfamPropertyInstance Property { get; }
        IAfamPropertyValue UpperTemperature { get; }
        bool WholeCrude { get; }
    }
}
