/*
 * Holds a named distribution entry with free text, a string-to-double configuration map and a
 * source flag, and stores it as one binary record. Save and Restore walk the same field order:
 * version, name, text, map count and pairs, then the flag. Restore reads the flag only for
 * versions above 1. The copy constructor gives the copy its own map, so later edits to one object
 * do not reach the other.
 */
#region Using directives

using System.IO;
using BelneLia.TorroRex.Infrastructure;
using System.Collections.Generic;
using System.Linq;

#endregion

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    ///  AfamCutCrudesCrdDistTable class
    /// </summary>
    internal class AfamCutCrudesCrdDistTable : IAfamCutCrudesCrdDistTable
    {
        #region Private Members
        /// <summary>
        /// Not saved or copied, so each instance gets a new identifier, including one produced by
        /// copying or restoring.
        /// </summary>
        private System.Guid _ident = System.Guid.NewGuid();
        #endregion

        #region Constants
        public const double FEMPTY = -32767.0;
        /// <summary>
        /// Stored first in each record; Restore checks whether it exceeds 1 before reading the
        /// final flag.
        /// </summary>
        private const int _internalVersion = 2;
        #endregion

        #region Internal members
        protected string _crdDistName = null;
        protected string _crdDistText = null;
        protected Dictionary<string, double> _crdDistConfig = null;
        protected bool _isFromPIMS = true;
        #endregion

        #region Internal Constructor  
        /// <summary>
        /// Initializes a new instance of the AfamCutCrudesCrdDistTable class.
        /// </summary>
        public AfamCutCrudesCrdDistTable()
        {
            _crdDistName = string.Empty;
            _crdDistText = string.Empty;
            _crdDistConfig = new Dictionary<string, double>();
            _isFromPIMS = true;
        }
        /// <summary>
        /// Strings are immutable and can be shared; only the map needs new storage, and a null
        /// source map still yields an empty one.
        /// </summary>
        public AfamCutCrudesCrdDistTable(AfamCutCrudesCrdDistTable other)
        {
            _crdDistName = other._crdDistName;
            _crdDistText = other._crdDistText;
            _crdDistConfig = new Dictionary<string, double>();
            if (other._crdDistConfig != null)
            {
                foreach (KeyValuePair<string, double> kvp in other._crdDistConfig)
                {
                    _crdDistConfig.Add(kvp.Key, kvp.Value);
                }
            }
            _isFromPIMS = other._isFromPIMS;
        }
        #endregion

        #region IAfamObject members
        /// <summary>
        /// The writer is left undisposed, since disposing it would close the caller's stream.
        /// </summary>
        public void Save(Stream saveStream, double dver = -1)
        {
            BinaryWriter writer =
            new BinaryWriter(saveStream);
            writer.Write(_internalVersion);
            // Null and empty names are both written as an empty string, because Write(string)
            // rejects null; after Restore the name is never null.
            if (!string.IsNullOrEmpty(_crdDistName))
            {
                writer.Write(_crdDistName);
            }
            else
            {
                writer.Write(string.Empty);
            }
            if (!string.IsNullOrEmpty(_crdDistText))
            {
                writer.Write(_crdDistText);
            }
            else
            {
                writer.Write(string.Empty);
            }
            writer.Flush();
            if (_crdDistConfig != null)
            {
                // A map {"a": 1.0, "b": 2.0} writes the count 2, then "a", 1.0, "b", 2.0, in
                // dictionary enumeration order.
                writer.Write(_crdDistConfig.Count());
                for (int i = 0; i < _crdDistConfig.Count(); i++)
                {
                    writer.Write(_crdDistConfig.ElementAt(i).Key);
                    writer.Write(_crdDistConfig.ElementAt(i).Value);
                }
            }
            else
            {
                // A missing map is recorded as zero entries, and reading that back produces an
                // empty map, not null.
                writer.Write(0);
            }
            writer.Write(_isFromPIMS);
            writer.Flush();
        }
        public void Restore(Stream saveStream)
        {
            BinaryReader reader =
            new BinaryReader(saveStream);
            int ver = reader.ReadInt32();
            _crdDistName = reader.ReadString();
            _crdDistText = reader.ReadString();
            int configCount = reader.ReadInt32();
            // Any count of zero or less gives an empty map; every positive count is read as that
            // many key/value pairs.
            if (configCount > 0)
            {
                _crdDistConfig = new Dictionary<string, double>();
                for (int i = 0; i < configCount; i++)
                {
                    string key = reader.ReadString();
                    double val = reader.ReadDouble();
                    _crdDistConfig.Add(key, val);
                }
            }
            else
            {
                _crdDistConfig = new Dictionary<string, double>();
            }
            // An older stream has no flag at the end, so the current value is kept.
            if (ver>1)
            {
                _isFromPIMS = reader.ReadBoolean();
            }
        }
        public System.Guid uuid
        {
            get
            {
                return _ident;
            }
        }
        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            throw new System.NotImplementedException();
        }
        public System.Guid ObjectType
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }
        #endregion

        #region Public properties
        public string CrdDistName
        {
            get
            {
                return _crdDistName;
            }
            set
            {
                _crdDistName = value;
            }
        }
        public string CrdDistText
        {
            get
            {
                return _crdDistText;
            }
            set
            {
                _crdDistText = value;
            }
        }
        /// <summary>
        /// The getter hands out the live map, and the setter accepts null, which Save writes as a
        /// zero count.
        /// </summary>
        public Dictionary<string, double> CrdDistConfig
        {
            get
            {
                return _crdDistConfig;
            }
            set
            {
                _crdDistConfig = value;
            }
        }
        public bool IsFromPIMS
        {
            get
            {
                return _isFromPIMS;
            }
            set
            {
                _isFromPIMS = value;
            }
        }
        #endregion
    }

}
