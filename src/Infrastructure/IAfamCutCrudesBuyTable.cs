/*
 * Extends IAfamObject, so it saves and restores itself, and adds one settable assay code string.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutCrudesBuyTable : IAfamObject
    {
        string PIMSAssayCode { get; set; }
    }
}
