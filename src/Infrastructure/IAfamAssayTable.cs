/*
 * Creates named properties-for-cuts tables and exposes the raw-data tables keyed by string name.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamAssayTable
    {
        IAfamPropertiesForCutsTable CreatePropertiesForCutsTable(string name);
        IDictionary<String, IAfamPropertiesForCutsTable> namedRawDataCuts { get; }
    }
}
