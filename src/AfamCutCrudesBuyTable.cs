/*
 * Holds one buy-table record for a case: an assay code, free text, a string-to-double map and a
 * source flag. It serializes them to a binary stream and reads them back. Save writes the fields
 * in a fixed order headed by a format version, and Restore must read them in that same order. The
 * copy constructor duplicates the map but keeps the same owning case, and SetBuyTableDirty
 * forwards to that case.
 */
#region Using directives

using System.IO;
using System.Collections.Generic;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;

#endregion

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    ///  AfamCutCrudesBuyTable class
    /// </summary>
    internal class AfamCutCrudesBuyTable : IAfamCutCrudesBuyTable
    {
        #region Private Members
        /// <summary>
        /// Created anew for every instance, copies included, because the copy constructor, Save and
        /// Restore never touch it.
        /// </summary>
        private System.Guid _ident = System.Guid.NewGuid();
        #endregion

        #region Constants
        public const double FEMPTY = -32767.0;
        /// <summary>
        /// Written as the first Int32 of every record; Restore reads the trailing flag only when
        /// the stored value is above 1.
        /// </summary>
        private const int _internalVersion = 2;
        #endregion

        #region Internal members
        /// <summary>
        /// May be null; it is used only by SetBuyTableDirty, and the copy constructor shares it
        /// rather than duplicating it.
        /// </summary>
        private AfamCase _thecase = null;
        protected string _pIMSAssayCode = null;
        protected string _buyTableText = null;
        protected Dictionary<string, double> _buySpecify = null;
        protected bool _isFromPIMS = true;
        #endregion

        #region Internal Constructor  
        /// <summary>
        /// Initializes a new instance of the AfamCutCrudesBuyTable class.
        /// </summary>
        public AfamCutCrudesBuyTable(AfamCase thecase)
        {
            _pIMSAssayCode = string.Empty;
            _buyTableText = string.Empty;
            _buySpecify = new Dictionary<string, double>(); ;
            _isFromPIMS = true;
            _thecase = thecase;
        }
        /// <summary>
        /// Fills a new map with the same entries, so adding or removing keys on the copy leaves the
        /// source untouched, while both objects point at the same case.
        /// </summary>
        public AfamCutCrudesBuyTable(AfamCutCrudesBuyTable other)
        {
            _pIMSAssayCode = other._pIMSAssayCode;
            _buyTableText = other._buyTableText;
            _buySpecify = new Dictionary<string, double>();
            if (other._buySpecify != null)
            {
                foreach (KeyValuePair<string, double> kvp in other._buySpecify)
                {
                    _buySpecify.Add(kvp.Key, kvp.Value);
                }
            }
            _isFromPIMS = other._isFromPIMS;
            _thecase = other._thecase;
        }
        #endregion

        #region IAfamObject members
        public void Save(Stream saveStream, double dver = -1)
        {
            // The writer is never disposed, since disposing a BinaryWriter closes its stream,
            // which the caller may still need for later records.
            BinaryWriter writer =
            new BinaryWriter(saveStream);
            writer.Write(_internalVersion);
            // BinaryWriter.Write(string) throws on null, so null and empty are both stored as an
            // empty string and come back from Restore as empty, not null.
            if (!string.IsNullOrEmpty(_pIMSAssayCode))
            {
                writer.Write(_pIMSAssayCode);
            }
            else
            {
                writer.Write(string.Empty);
            }
            if (!string.IsNullOrEmpty(_buyTableText))
            {
                writer.Write(_buyTableText);
            }
            else
            {
                writer.Write(string.Empty);
            }
            writer.Flush();
            if (_buySpecify != null)
            {
                // Writes the count, then each pair in dictionary enumeration order. For example,
                // code "X", text null, map {"K": 2.0} and flag true write 2, "X", "", 1, "K", 2.0,
                // true.
                writer.Write(_buySpecify.Count());
                for (int i = 0; i < _buySpecify.Count(); i++)
                {
                    writer.Write(_buySpecify.ElementAt(i).Key);
                    writer.Write(_buySpecify.ElementAt(i).Value);
                }
            }
            else
            {
                // A null map is stored as a zero count, which Restore turns into an empty map.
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
            _pIMSAssayCode = reader.ReadString();
            _buyTableText = reader.ReadString();
            int buySpecifyCount = reader.ReadInt32();
            // Keys written by Save are unique, so Add cannot meet a duplicate when reading a
            // stream that Save produced.
            if (buySpecifyCount > 0)
            {
                _buySpecify = new Dictionary<string, double>();
                for (int i = 0; i < buySpecifyCount; i++)
                {
                    string key = reader.ReadString();
                    double val = reader.ReadDouble();
                    _buySpecify.Add(key, val);
                }
            }
            else
            {
                _buySpecify = new Dictionary<string, double>();
            }
            // Version-1 streams end before the flag, so the flag keeps its current value, which is
            // true on a freshly constructed instance.
            if (ver > 1)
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
        public string PIMSAssayCode
        {
            get
            {
                return _pIMSAssayCode;
            }
            set
            {
                _pIMSAssayCode = value;
            }
        }
        public string BuyTableText
        {
            get
            {
                return _buyTableText;
            }
            set
            {
                _buyTableText = value;
            }
        }
        /// <summary>
        /// Returns the live map, so a caller's edits change what Save writes later.
        /// </summary>
        public Dictionary<string, double> BuySpecify
        {
            get
            {
                return _buySpecify;
            }
            set
            {
                _buySpecify = value;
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
        /// <summary>
        /// Does nothing when there is no owning case, and returns true either way.
        /// </summary>
        public bool SetBuyTableDirty()
        {
            if (_thecase != null)
            {
                _thecase.SetDirty();
            }
            return true;
        }
    }
}
