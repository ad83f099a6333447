/*
 * Exposes only the calculation engine, as a settable and readable IAfamCalculateAssay.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCaseManager
    {
        IAfamCalculateAssay Calculator { set; get; }
    }
}
