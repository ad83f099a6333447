/*
 * Holds one physical dimension of the unit table and the named unit values that belong to it,
 * keyed by upper-cased name so that lookup, create and remove ignore case. Values are created
 * through this object so each one knows its owning dimension. The whole dimension serializes as a
 * header followed by each value's own record.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    class AfamUnitDimension : IAfamUnitDimension
    {
        internal string _name;
        internal AfamUnitTable _table { get; set; }
        const int _internalVersion = 0;

        public Guid uuid
        {
            get { return _ident; }
        }

        /// <summary>
        /// Keys are upper-cased names, while each value keeps its name as given at creation or
        /// restore.
        /// </summary>
        Dictionary<string, AfamUnitValue> _values = new Dictionary<string, AfamUnitValue>();

        Guid _ident = Guid.NewGuid();

        internal AfamUnitDimension(string name, AfamUnitTable table)
        {
            _table = table;
            _name = name;
        }

        public string Name { get { return _name; } }

        public IAfamUnitValue FindValue(string name)
        {
            AfamUnitValue result = null;
            if (!_values.TryGetValue(name.ToUpperInvariant(), out result))
            {
                result = null;
            }
            return result;
        }

        public IEnumerable<IAfamUnitValue> Values
        {
            get
            {
                foreach (AfamUnitValue v in _values.Values)
                {
                    yield return v;
                }
            }
        }

        public bool RemoveValue(IAfamUnitValue value)
        {
            bool result = false;
            // Matches by reference and stops at the first match, so the dictionary is not
            // enumerated any further after Remove.
            foreach (KeyValuePair<string, AfamUnitValue> kvp in _values)
            {
                if (kvp.Value == value)
                {
                    _values.Remove(kvp.Key.ToUpperInvariant());
                    result = true;
                    break;
                }
            }
            return result;
        }

        public bool RemoveValue(string name)
        {
            return _values.Remove(name.ToUpperInvariant());
        }

        public IAfamUnitValue CreateValue(string name)
        {
			// A duplicate name, even one differing only in case, is rejected with null and the
			// existing value stays in place.
			string key = name.ToUpperInvariant();
            if (_values.ContainsKey(key))
                return null;
            AfamUnitValue v = new AfamUnitValue(name, this);
            _values[key] = v;
            return v;
        }

        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            throw new NotImplementedException();
        }

        public Guid ObjectType { get { throw new NotImplementedException(); } }

        /// <summary>
        /// Layout is a version int, the name, the value count, then each value's record in
        /// dictionary order; Restore reads the same sequence. The header is flushed before each
        /// value writes to the same stream through its own writer.
        /// </summary>
        public void Save(Stream saveStream, double dver = -1.0)
        {
            BinaryWriter bw = new BinaryWriter(saveStream);
            bw.Write(_internalVersion);
            bw.Write(_name);
            bw.Write(_values.Count);
            bw.Flush();
            foreach (KeyValuePair<string, AfamUnitValue> kvp in _values)
            {
                kvp.Value.Save(saveStream, dver);
            }
            bw.Flush();
        }

        public void Restore(Stream saveStream)
        {
            BinaryReader br = new BinaryReader(saveStream);
            // The stored version is read only to advance the stream, and its value is ignored.
            br.ReadInt32();
            _name = br.ReadString();
            int numValues = br.ReadInt32();
            for (int i = 0; i < numValues; i++)
            {
                // Each value starts with an empty name that its Restore overwrites, and it is then
                // keyed by the restored name. Existing entries are not cleared, so a matching name
                // replaces the old value.
                AfamUnitValue uv = new AfamUnitValue("", this);
                uv.Restore(saveStream);
                _values[uv.Name.ToUpperInvariant()] = uv;
            }
        }
    }
}
