using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamPIMSTableAssays
    {
        IAfamCutCrudes CutCrudes { get; set; }
        string PIMSTableAssayName { get; set; }
    }
}
