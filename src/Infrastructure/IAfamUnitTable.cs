/*
 * Finds unit dimensions and unit sets by name, for example the Temperature dimension.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamUnitTable
    {
        IAfamUnitDimension FindDimension(string name);
        IAfamUnitSet FindUnitSet(string name);
    }
}
