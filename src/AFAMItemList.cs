/*
 * Keeps items in insertion order and skips any item whose CompareTo reports it equal to one
 * already held, so duplicates are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneLia.TorroRex.AfamData
{
    public class AFAMItemList<T> where T : IComparable<T>
    {        
        private List<T> _items = new List<T>();

        public IEnumerable<T> Items { get { return _items; } }

        public void Add(T t)
        {
            var exists = _items.Any(x => x.CompareTo(t) == 0);
            if (!exists)
                _items.Add(t);
        }
    }
}
