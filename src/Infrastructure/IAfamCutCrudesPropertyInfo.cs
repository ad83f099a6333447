/*
 * A savable link between an IAfamPropertyInstance and a property code string, both settable.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutCrudesPropertyInfo : IAfamObject
    {
        IAfamPropertyInstance AssayManagerPropInstance { get; set; }
        string PIMSPropertyCode { get; set; }
    }
}
