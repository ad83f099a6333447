/*
 * Exposes one case: its assays, with find, copy, import and remove, and its case-wide components
 * and properties. It also gives distillation options, fluid packages with a default name, tables,
 * pure-component maps and the run mode read back as an int.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCase
    {
        IEnumerable<IAfamAssay> Assays { get; }
        IAfamComponentList CaseComps { get; }
        IAfamPropertyList CaseProps { get; }
        /// <summary>
        /// CopyAssay and CopyAssayParallel take the same parameters, each with assayIndex
        /// defaulting to -1.
        /// </summary>
        IAfamAssay CopyAssay(IAfamAssay source, string name, int assayIndex = -1);
        IAfamAssay CopyAssayParallel(IAfamAssay source, string name, int assayIndex = -1);
        string DefaultRefsysFP { get; set; }
        IAfamDistOptions DistOptions { get; }
        IAfamAssay FindAssay(string name);
        List<IAfamAssayRefsys> FluidPackages { get; }
        int GetAFAMRunMode();
        IAfamAssay ImportValues(IAfamAssay other);
        IAfamPIMSTables PIMSTables { get; }
        Dictionary<string, Dictionary<string, double>> PureCaseProps { get; }
        Dictionary<string, List<double>> RefCompMap { get; }
        bool RemoveAssay(string name);
    }
}
