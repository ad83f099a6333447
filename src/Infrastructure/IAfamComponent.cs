/*
 * Describes a component: name, CAS number, second display name, boiling point, lookup of a
 * property by name, and a read-only source.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamComponent
    {
        IAfamPropertyValue BoilingPoint { get; }
        string CASNumber { get; set; }
        IAfamPropertyValue GetPropertyByName(String name);
        string HysysDisplayName { get; set; }
        string Name { get; set; }
        AfamComponentSource Source { get; }
    }
}
