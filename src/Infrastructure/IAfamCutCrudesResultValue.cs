/*
 * Holds a crude code with old, new and difference values, each a nullable double that may stay
 * null.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutCrudesResultValue
    {
        string CrudeCode { get; set; }
        double? Diff { get; set; }
        double? NewValue { get; set; }
        double? OldValue { get; set; }
    }
}
