/*
 * Extends IAfamObject and adds one settable code string.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutCrudesPureComp : IAfamObject
    {
        string PIMSGCCode { get; set; }
    }
}
