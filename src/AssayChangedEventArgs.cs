/*
 * Carries an assay's name and change kind as event data; the rename constructor also keeps the
 * previous name and always marks the change as Renaming.
 */
using System;
using BelneLia.TorroRex.Infrastructure;


namespace BelneLia.TorroRex.AfamData
{
    internal class AssayChangedEventArgs : EventArgs
    {
        public string _name;
        public string _oldName;
        public AssayChangeType _changeType;
        public AssayChangedEventArgs(string name, AssayChangeType changeType)
        {
            _name = name;
            _changeType = changeType;

            // Changes that are not renames get an empty old name, not null.
            _oldName = "";
        }
        public AssayChangedEventArgs(string oldName, string newName)
        {
            _name = newName;
            _oldName = oldName;
            _changeType = AssayChangeType.Renaming;
        }
    }
}
