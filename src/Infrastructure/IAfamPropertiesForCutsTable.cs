/*
 * A grid of property values addressed by cut and property instance, either as objects or as
 * integer positions. It offers per-cut and per-property enumeration, creation at a position,
 * Reset, and a merge that overwrites from another table.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamPropertiesForCutsTable
    {
        /// <summary>
        /// Takes cutIndex first and propertyIndex second, the same order as the integer indexer.
        /// </summary>
        IAfamPropertyValue CreateAt(int cutIndex, int propertyIndex);
        IAfamCutSet Cuts { get; }
        void MergeAndOverwrite(IAfamPropertiesForCutsTable other);
        IAfamPropertyInstanceList Properties { get; }
        void Reset();
        IEnumerable<KeyValuePair<IAfamPropertyInstance, IAfamPropertyValue>> ValuesForCut(IAfamCutDescription cut);
        IEnumerable<KeyValuePair<IAfamCutDescription, IAfamPropertyValue>> ValuesForProperty(IAfamPropertyInstance property);
        IAfamPropertyValue this[IAfamCutDescription cut, IAfamPropertyInstance property] { get; set; }
        IAfamPropertyValue this[int cutIndex, int propertyIndex] { get; set; }
    }
}
