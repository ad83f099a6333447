/*
 * A named tower cut with an AFAMCutCrudesTowerCutType, in which ActivityModel reads back as
 * Product.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutCrudesTowerCut
    {
        string Name { get; set; }
        AFAMCutCrudesTowerCutType Type { get; set; }
    }
}
