/*
 * A named mapping from dimension names to chosen unit values, with an optional base set that is
 * consulted for any dimension this set does not map itself. Entries are assigned by name through
 * the shared unit table, so the dimensions and their values must already exist in the table.
 * Saving stores only names, and restoring resolves them again against the table.
 */
using System;
using System.IO;
using System.Windows;
using System.Collections.Generic;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    internal class AfamUnitSet : IAfamUnitSet
    {
		const int _internalVersion = 0;

        public Guid uuid
        {
            get { return _ident; }
        }

        private IAfamUnitTable _table;

        private IAfamUnitSet _baseSet;
        public IAfamUnitSet BaseSet { get { return _baseSet; } set { _baseSet = value; } }

        private string _name;

        private Dictionary<string, IAfamUnitValue> _units = new Dictionary<string, IAfamUnitValue>();

        private Guid _ident = Guid.NewGuid();

        public AfamUnitSet(string name, AfamUnitTable table, AfamUnitSet baseSet)
        {
            _table = table;
            _baseSet = baseSet;
            _name = name;
        }

		public string Name { get { return _name; } }
		

        /// <summary>
        /// Returns false and leaves the mapping untouched when either the dimension or the unit
        /// name is unknown. A later call for the same dimension replaces the earlier choice.
        /// </summary>
        public bool SetUnitValueForDimension(string name, string dimensionName)
        {
            bool result = false;
            IAfamUnitDimension dimension = _table.FindDimension(dimensionName);
            if (dimension != null)
            {
                IAfamUnitValue unit = dimension.FindValue(name.ToUpperInvariant());
                if (unit != null)
                {
                    _units[dimensionName.ToUpperInvariant()] = unit;
                    result = true;
                }
            }
            return result;
        }

        public IAfamUnitValue GetUnitValueForDimension(string dimensionName)
        {
            IAfamUnitValue result = null;
            // Local entries win, and only a missing key walks to the base set, which may fall back
            // further in turn. Example: a set that maps only PRESSURE, based on a set that maps
            // TEMPERATURE, answers for both, and its own PRESSURE takes precedence.
            if (!_units.TryGetValue(dimensionName.ToUpperInvariant(), out result))
            {
                if (_baseSet != null)
                {
                    result = _baseSet.GetUnitValueForDimension(dimensionName);
                }
            }
            return result;
        }

        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            throw new NotImplementedException();
        }

        public Guid ObjectType { get { throw new NotImplementedException(); } }

        public void Save(Stream saveStream, double dver = -1.0)
        {
            BinaryWriter bw = new BinaryWriter(saveStream);
            bw.Write(_internalVersion);
            bw.Write(_name);
            if (_baseSet != null)
            {
                bw.Write(_baseSet.Name);
            }
            else
            {
                // An empty name marks that there is no base set, and Restore reads it back as
                // null.
                bw.Write("");
            }
            bw.Write(_units.Count);
            foreach (KeyValuePair<string, IAfamUnitValue> kvp in _units)
            {
                IAfamUnitValue uv = kvp.Value;
                // The key is already upper-cased, and the unit is written by name only, without
                // its conversion data.
                bw.Write(kvp.Key);
                bw.Write(uv.Name);
            }
            bw.Flush();
        }

        public void Restore(Stream saveStream)
        {
            BinaryReader br = new BinaryReader(saveStream);
            br.ReadInt32();
            _name = br.ReadString();
            string baseSetName = br.ReadString();
            if (baseSetName.Length > 0)
            {
                // The base set is found by name among the sets already in the table, so it must
                // have been restored earlier in the stream or this yields null.
                _baseSet = _table.FindUnitSet(baseSetName);
            }
            else
            {
                _baseSet = null;
            }
            int numDim = br.ReadInt32();
            for (int i = 0; i < numDim; i++)
            {
                string dimName = br.ReadString();
                string valName = br.ReadString();
                // A pair whose dimension or value is not in the table is dropped without notice,
                // because the return value is ignored.
                SetUnitValueForDimension (valName, dimName);
            }
        }
    }
}
