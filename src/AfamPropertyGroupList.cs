/*
 * Holds property groups keyed by name, all built over one shared property list, and supports
 * creation, lookup, and removal by name or by object.
 */
using System.Collections.Generic;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    internal class AfamPropertyGroupList : IAfamPropertyGroupList
    {
        protected IAfamPropertyList _list;
        /// <summary>
        /// Names are unique keys, and a null name throws from the dictionary.
        /// </summary>
        protected Dictionary<string, AfamPropertyGroup> _groups = new Dictionary<string, AfamPropertyGroup>();

        public AfamPropertyGroupList(IAfamPropertyList list)
        {
            _list = list;
        }

        public IEnumerable<IAfamPropertyGroup> Groups
        {
            get
            {
                foreach (AfamPropertyGroup group in _groups.Values)
                    yield return group;
            }
        }

        public bool RemoveGroup(IAfamPropertyGroup group)
        {
            // Removes the first entry that holds this exact object. Returning right after the
            // removal avoids continuing to enumerate a dictionary that has changed.
            foreach (KeyValuePair<string, AfamPropertyGroup> item in _groups)
            {
                if (item.Value == group)
                {
                    _groups.Remove(item.Key);
                    return true;
                }
            }
            return false;
        }

        public bool RemoveGroup(string name)
        {
            return _groups.Remove(name);
        }

        public IAfamPropertyGroup CreateGroup(string name)
        {
            // A name already in use yields null instead of replacing the existing group.
            if (_groups.ContainsKey(name)) return null;
            AfamPropertyGroup group = new AfamPropertyGroup(name, _list);
            _groups.Add(name, group);
            return group;
        }

        public IAfamPropertyGroup Find(string name)
        {
            AfamPropertyGroup foundGroup = null;
            // Returns null for an unknown name.
            if(!_groups.TryGetValue(name, out foundGroup))
                foundGroup = null;
            return foundGroup;
        }
    }
}
