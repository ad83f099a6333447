/*
 * Pairs a cut code and a property code with a read-only list of values, each keyed by crude code.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutCrudesResult
    {
        string CutCode { get; set; }
        string PropertyCode { get; set; }
        IAfamCutCrudesResultValueList ValueList { get; }
    }
}
