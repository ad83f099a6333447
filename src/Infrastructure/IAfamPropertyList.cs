/*
 * Named registry of property definitions: create, find, add a reference under another name, or
 * enumerate all.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamPropertyList
    {
        bool AddPropertyRef(string name, IAfamProperty prop);
        IAfamProperty CreateProperty(string name);
        IAfamProperty Find(string name);
        IEnumerable<IAfamProperty> Properties { get; }
    }
}
