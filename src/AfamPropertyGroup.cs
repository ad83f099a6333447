/*
 * Keeps a named set of properties and writes the group's name into each property's GroupName as it
 * joins, clearing it when it leaves. Additions by name look the property up in the shared property
 * list given at construction.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    internal class AfamPropertyGroup : IAfamPropertyGroup
    {
        protected string _name;
        protected IAfamPropertyList _list;
        /// <summary>
        /// Holds each property at most once, because both Add methods reject an entry that is
        /// already present.
        /// </summary>
        protected IList<IAfamProperty> _properties = new List<IAfamProperty>();

        public AfamPropertyGroup(string name, IAfamPropertyList list)
        {
            _name = name;
            _list = list;
        }

        public string Name
        {
            get { return _name; }
        }

        public IList<IAfamProperty> Properties
        {
            get { return _properties; }
        }

        /// <summary>
        /// Returns false and changes nothing for a duplicate. The cast assumes the concrete
        /// AfamProperty type, since GroupName is set through it.
        /// </summary>
        public bool AddProperty(IAfamProperty property)
        {
            if (_properties.Contains(property))
                return false;
            _properties.Add(property);
            (property as AfamProperty).GroupName = _name;
            return true;
        }

        public bool AddProperty(string name)
        {
            // The name must resolve in the shared list, because the property that is found is
            // added and then stamped with the group name.
            IAfamProperty property = _list.Find(name);
            if (_properties.Contains(property))
                return false;
            _properties.Add(property);
            (property as AfamProperty).GroupName = _name;
            return true;
        }

        public bool RemoveProperty(IAfamProperty property)
        {
            if (!_properties.Contains(property))
                return false;
            (property as AfamProperty).GroupName = null;
            return _properties.Remove(property);
        }

        /// <summary>
        /// Replaces the first entry whose name matches exactly (ordinal string.Equals) with the
        /// given object and returns true. A null or unnamed argument, or no match, returns false.
        /// The replacement's GroupName is not set here.
        /// </summary>
        public bool ModifyProperty(IAfamProperty property)
        {
            if (property == null || String.IsNullOrEmpty(property.Name)) return false;
            string theName = property.Name;
            if (_properties != null)
            {
                int propIndex = -1;
                for (int i = 0; i < _properties.Count(); i++)
                {
                    if (_properties.ElementAt(i) != null &&
                        !String.IsNullOrEmpty(_properties.ElementAt(i).Name) &&
                        _properties.ElementAt(i).Name.Equals(theName))
                    {
                        propIndex = i;
                        break;
                    }
                }
                if (propIndex >= 0)
                {
                    _properties[propIndex] = property;
                    return true;
                }

            }
            return false;
        }
    }
}
