using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IRefsysComponent
    {
        string AfamName { get; set; }
        /// <summary>
        /// Hypos match on both boiling points, pures on the refsys name.
        /// </summary>
        bool Equals(IRefsysComponent other);
        double FBP { get; set; }
        double IBP { get; set; }
        bool IsHypo { get; set; }
        string RefsysName { get; set; }
        void Restore(System.IO.Stream saveStream);
        void Save(System.IO.Stream saveStream, double dver = -1.0);
    }
}
