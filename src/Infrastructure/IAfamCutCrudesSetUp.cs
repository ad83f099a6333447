/*
 * Extends IAfamObject and adds one settable crude code string.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutCrudesSetUp : IAfamObject
    {
        string PIMSCrudeCode { get; set; }
    }
}
