/*
 * Owns the dimensions and unit sets used for unit conversion, both keyed by upper-cased name so
 * lookups ignore case, and tracks one process-wide instance returned by GetTable. BuildUnitTable
 * fills the table from an embedded resource by calling Restore. Restore reads all dimensions
 * before any unit set, so that sets can resolve their dimension and value names, and then picks
 * the set named SI as SISet. Dimensions and sets are created only through this class, so each
 * holds a reference back to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    internal class AfamUnitTable : IAfamUnitTable
    {
		/// <summary>
		/// Stays null until Restore runs, and only then holds whatever set is named SI, ignoring
		/// case.
		/// </summary>
		IAfamUnitSet _siSet;
		const int _internalVersion = 0;
		
        /// <summary>
        /// Only the first table constructed is stored here; later instances still work but GetTable
        /// never returns them.
        /// </summary>
        static AfamUnitTable theTable;
		
		Dictionary<string, AfamUnitDimension> _dimensions = new Dictionary<string, AfamUnitDimension>();

        Dictionary<string, AfamUnitSet> _unitSets = new Dictionary<string, AfamUnitSet>();

        Guid _ident = Guid.NewGuid();

        public AfamUnitTable()
        {
            if (theTable == null)
            {
                theTable = this;
            }
        }
		
		public static AfamUnitTable GetTable()
		{
			// The constructor registers the new instance, so the result of the new expression does
			// not need to be kept.
			if ( theTable == null)
				new AfamUnitTable();
			return theTable;
		}

        public IAfamUnitDimension FindDimension(string name)
        {
            AfamUnitDimension result = null;
            if (name == null)
                return result;
            if (!_dimensions.TryGetValue(name.ToUpperInvariant(), out result))
            {
                result = null;
            }
            return result;
        }

        public IEnumerable<IAfamUnitDimension> Dimensions
        {
            get
            {
                foreach (AfamUnitDimension d in _dimensions.Values)
                {
                    yield return d;
                }
            }
        }

        /// <summary>
        /// Removal by reference only drops the entry here, and unit sets that already map values of
        /// this dimension keep those references.
        /// </summary>
        public bool RemoveDimension(IAfamUnitDimension value)
        {
            foreach (KeyValuePair<string, AfamUnitDimension> kvp in _dimensions)
            {
                if (kvp.Value == value)
                {
                    _dimensions.Remove(kvp.Key.ToUpperInvariant());
                    return true;
                }
            }
            return false;
        }

        public bool RemoveDimension(string name)
        {
            return _dimensions.Remove(name.ToUpperInvariant());
        }

        /// <summary>
        /// Returns null for a name that is already present in any case, and the existing dimension
        /// stays intact.
        /// </summary>
        public IAfamUnitDimension CreateDimension(string name)
        {
            if (_dimensions.ContainsKey(name.ToUpperInvariant()))
                return null;
            AfamUnitDimension d = new AfamUnitDimension(name, this);
            _dimensions[name.ToUpperInvariant()] = d;
            return d;
        }

        public IAfamUnitSet FindUnitSet(string name)
        {
            AfamUnitSet result = null;
            if (!_unitSets.TryGetValue(name.ToUpperInvariant(), out result))
            {
                result = null;
            }
            return result;
        }

        public IEnumerable<IAfamUnitSet> UnitSets
        {
            get
            {
                foreach (AfamUnitSet us in _unitSets.Values)
                {
                    yield return us;
                }
            }
        }

        public bool RemoveUnitSet(IAfamUnitSet value)
        {
            foreach (KeyValuePair<string, AfamUnitSet> kvp in _unitSets)
            {
                if (kvp.Value == value)
                {
                    _unitSets.Remove(kvp.Key.ToUpperInvariant());
                    return true;
                }
            }
            return false;
        }

        public bool RemoveUnitSet(string name)
        {
            return _unitSets.Remove(name.ToUpperInvariant());
        }

        public IAfamUnitSet CreateUnitSet(string name, IAfamUnitSet baseSet)
        {
            if (_unitSets.ContainsKey(name.ToUpperInvariant()))
                return null;
            // The cast accepts null but requires any base set to be an AfamUnitSet, and throws
            // InvalidCastException otherwise.
            AfamUnitSet us = new AfamUnitSet(name, this, (AfamUnitSet)baseSet);
            _unitSets[name.ToUpperInvariant()] = us;
            return us;
        }

        public IAfamUnitSet SISet { get { return _siSet; } }

        #region IAfamVersionable Members

        public Guid uuid
        {
            get { return _ident; }
        }

        public DateTime CreationData
        {
            get { throw new NotImplementedException(); }
        }

        public string VersionIdentifier
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public bool IsLatest
        {
            get { throw new NotImplementedException(); }
        }

        public IAfamVersionable Previous
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public IAfamVersionable Next
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public IAfamVersionable[] AllVersions
        {
            get { throw new NotImplementedException(); }
        }

        #endregion

        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            throw new NotImplementedException();
        }

        public Guid ObjectType { get { throw new NotImplementedException(); } }

        /// <summary>
        /// The header is the version, the dimension count and the set count; all dimensions follow,
        /// then all sets, each in its own record layout. Restore depends on this order, because
        /// sets resolve names against dimensions that are already loaded.
        /// </summary>
        public void Save(Stream saveStream, double dver = -1.0)
        {
            BinaryWriter bw = new BinaryWriter(saveStream);
            bw.Write(_internalVersion);
            bw.Write(_dimensions.Count);
            bw.Write(_unitSets.Count);
            bw.Flush();
            foreach (KeyValuePair<string, AfamUnitDimension> kvp in _dimensions)
            {
                AfamUnitDimension ud = kvp.Value;
                ud.Save(saveStream, dver);
            }
            foreach (KeyValuePair<string, AfamUnitSet> kvp in _unitSets)
            {
                AfamUnitSet us = kvp.Value;
                us.Save(saveStream, dver);
            }
            bw.Flush();
        }

        public void Restore(Stream saveStream)
        {
            BinaryReader br = new BinaryReader(saveStream);
            // The stored version only advances the stream.
            br.ReadInt32();
            int numDims = br.ReadInt32();
            int numUnitSets = br.ReadInt32();
            for (int i = 0; i < numDims; i++)
            {
                // Each object is built without a name, restored, then keyed by its restored name.
                // Existing entries are not cleared, so objects with the same name are replaced.
                AfamUnitDimension uDim = new AfamUnitDimension("", this);
                uDim.Restore(saveStream);
                _dimensions[uDim.Name.ToUpperInvariant()] = uDim;
            }
            for (int i = 0; i < numUnitSets; i++)
            {
                AfamUnitSet uSet = new AfamUnitSet("", this, null);
                uSet.Restore(saveStream);
                // A set joins the table only after its own Restore, so base-set lookups see only
                // the sets read earlier in this loop.
                _unitSets[uSet.Name.ToUpperInvariant()] = uSet;
            }
            // Example: a stream holding a set saved as Si still yields SISet, because FindUnitSet
            // upper-cases the name. With no such set, SISet becomes null.
            _siSet = FindUnitSet("SI");
        }

        public void BuildUnitTable()
        {
            // A missing resource leaves the table as it was instead of throwing.
            Stream unitsStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BelneLia.TorroRex.AfamData.unitsTable.dat");
            if (unitsStream == null)
                return;
            Restore(unitsStream);
        }
    }
}
