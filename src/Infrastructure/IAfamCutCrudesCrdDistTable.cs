/*
 * Extends IAfamObject for Save and Restore and adds one settable name string.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutCrudesCrdDistTable : IAfamObject
    {
        string CrdDistName { get; set; }
    }
}
