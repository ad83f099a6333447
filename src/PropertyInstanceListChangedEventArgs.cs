/*
 * Event data for a change to a property instance list: the change type plus an old and a new
 * index. All three are set once by the constructor and exposed read-only.
 */
using System;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    internal class PropertyInstanceListChangedEventArgs : EventArgs
    {
        private PropertyInstanceListChangeType _changeType;
        private int _oldIndex;
        private int _newIndex;

        public PropertyInstanceListChangedEventArgs(PropertyInstanceListChangeType changeType, int oldIndex, int newIndex)
        {
            _changeType = changeType;
            _oldIndex = oldIndex;
            _newIndex = newIndex;
        }

        public PropertyInstanceListChangeType ChangeType
        {
            get { return _changeType; }
        }

        public int OldIndex
        {
            get { return _oldIndex; }
        }

        public int NewIndex
        {
            get { return _newIndex; }
        }
    }
}
