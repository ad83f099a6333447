/*
 * A group of properties edited through add, modify and remove calls, each returning whether it
 * succeeded; Properties lists the current members.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamPropertyGroup
    {
        bool AddProperty(IAfamProperty property);
        bool ModifyProperty(IAfamProperty property);
        IList<IAfamProperty> Properties { get; }
        bool RemoveProperty(IAfamProperty property);
    }
}
