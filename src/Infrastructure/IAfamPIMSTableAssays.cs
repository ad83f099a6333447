/*
 * A savable table-assay entry with a settable name and a settable IAfamCutCrudes.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamPIMSTableAssays : IAfamObject
    {
        IAfamCutCrudes CutCrudes { get; set; }
        string PIMSTableAssayName { get; set; }
    }
}
