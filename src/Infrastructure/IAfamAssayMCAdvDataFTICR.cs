/*
 * Exposes one settable map from a string key to a two-dimensional array of doubles.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamAssayMCAdvDataFTICR
    {
        Dictionary<string, double[,]> MassClassDictionary { get; set; }
    }
}
