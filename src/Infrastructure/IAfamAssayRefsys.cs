/*
 * Describes a fluid package with a settable name and component list, a read-only Guid and Save.
 * Its two AddComponentAt overloads take either raw fields or an IRefsysComponent, with the index
 * placed first in one and last in the other.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamAssayRefsys
    {
        void AddComponentAt(int index, string CompName, double IBP, double FBP, string RefName, bool IsHypo);
        void AddComponentAt(IRefsysComponent comp, int index);
        List<IRefsysComponent> Complist { get; set; }
        string FluidPackageName { get; set; }
        void Save(Stream saveStream, double dver = -1.0);
        Guid uuid { get; }
    }
}
