/*
 * Describes one cut in a tree of cuts: codes and text, three numeric values, child cuts, an
 * optional parent, a map from names to lists of names, and a source flag. SaveWithOption writes a
 * record and, unless told to skip, embeds each child and the parent as nested records. Those
 * nested records are written with skipping on, so they carry no children or parent of their own.
 * This keeps the parent/child cycle from recursing without end. RestoreWithOption mirrors the
 * layout and must be called with the same skip value that was used to write the record.
 */
#region Using directives

using System.IO;
using BelneLia.TorroRex.Infrastructure;
using System.Collections.Generic;
using System.Linq;
using System;

#endregion

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    ///  AfamCutCrudesFracModelInfo class
    /// </summary>
    internal class AfamCutCrudesFracModelInfo : IAfamCutCrudesFracModelInfo
    {
        #region Private Members
        /// <summary>
        /// Not serialized or copied, so each restored or copied cut has a new identifier.
        /// </summary>
        private System.Guid _ident = System.Guid.NewGuid();
        #endregion

        #region Constants
        public const double FEMPTY = -32767.0;
        /// <summary>
        /// Written at the head of every record, nested ones included; only values above 1 make
        /// Restore read the final flag.
        /// </summary>
        private const int _internalVersion = 2;
        #endregion

        #region Internal members
        protected string _pIMSCutCode = null;
        protected string _pIMSCutDescription = null;
        /// <summary>
        /// These three values start at FEMPTY, and Save and Restore carry them through unchanged as
        /// raw doubles.
        /// </summary>
        protected double _effectiveCutPoint = FEMPTY;
        protected double _sITop = FEMPTY;
        protected double _sIBottom = FEMPTY;
        /// <summary>
        /// Children of a full record; when restored they are separate objects whose ParentCut is
        /// null, since they are read with skipping on.
        /// </summary>
        protected List<IAfamCutCrudesFracModelInfo> _childCuts = null;
        /// <summary>
        /// After Restore this is a fresh standalone object with no children, not the instance that
        /// lists this cut among its children.
        /// </summary>
        protected IAfamCutCrudesFracModelInfo _parentCut = null;
        /// <summary>
        /// Unlike the child and parent sections, this map is written even in nested records.
        /// </summary>
        protected Dictionary<string, List<string>> _parentChildCuts = null;
        protected bool _isFromPIMS = true;
        #endregion

        #region Internal Constructor  
        /// <summary>
        /// Initializes a new instance of the AfamCutCrudesFracModelInfo class.
        /// </summary>
        public AfamCutCrudesFracModelInfo()
        {
            _pIMSCutCode = string.Empty;
            _pIMSCutDescription = string.Empty;
            _effectiveCutPoint = FEMPTY;
            _sITop = FEMPTY;
            _sIBottom = FEMPTY;
            _childCuts = new List<IAfamCutCrudesFracModelInfo>();
            _parentCut = null;
            _parentChildCuts = new Dictionary<string, List<string>>();
            _isFromPIMS = true;
        }
        /// <summary>
        /// A deep copy: children are rebuilt recursively, and each rebuilt child gets this copy as
        /// its parent. The parent comes only from the argument, so a top-level copy has a null
        /// parent even if the source has one.
        /// </summary>
        public AfamCutCrudesFracModelInfo(AfamCutCrudesFracModelInfo other, AfamCutCrudesFracModelInfo parent = null)
        {
            _pIMSCutCode = other._pIMSCutCode;
            _pIMSCutDescription = other._pIMSCutDescription;
            _effectiveCutPoint = other._effectiveCutPoint;
            _sITop = other._sITop;
            _sIBottom = other._sIBottom;
            _isFromPIMS = other._isFromPIMS;
            _childCuts = new List<IAfamCutCrudesFracModelInfo>();
            if (other._childCuts != null)
            {
                foreach (IAfamCutCrudesFracModelInfo cutCrude in other._childCuts)
                {
                    // Each child must be of this concrete class, since the cast yields null for
                    // any other type and the recursive constructor reads that argument's fields.
                    IAfamCutCrudesFracModelInfo child = new AfamCutCrudesFracModelInfo(cutCrude as AfamCutCrudesFracModelInfo, this);
                    _childCuts.Add(child);
                }
            }
            _parentCut = parent;
            // Each list is duplicated, so the copy and the source never share a list.
            _parentChildCuts = new Dictionary<string, List<string>>();
            if (other._parentChildCuts != null)
            {
                foreach (KeyValuePair<string, List<string>> kvp in other._parentChildCuts)
                {
                    List<string> tmp = new List<string>();
                    foreach (string ss in kvp.Value)
                    {
                        tmp.Add(ss);
                    }
                    _parentChildCuts.Add(kvp.Key, tmp);
                }
            }
        }
        #endregion

        #region IAfamObject members
        /// <summary>
        /// A plain Save always writes the full form, with the children and the parent nested one
        /// level deep.
        /// </summary>
        public void Save(Stream saveStream, double dver = -1)
        {
            this.SaveWithOption(saveStream, false, dver);
        }
        public void Restore(Stream saveStream)
        {
            this.RestoreWithOption(saveStream, false);
        }
        /// <summary>
        /// With skipParentChild true, the child and parent sections shrink to a single false each.
        /// For example, a root with two children and no parent writes its fields, true, 2, two
        /// nested records each holding false, false, then false for the parent. The map and flag
        /// come next.
        /// </summary>
        public void SaveWithOption(Stream saveStream, bool skipParentChild, double dver = -1)
        {
            BinaryWriter writer =
            new BinaryWriter(saveStream);
            writer.Write(_internalVersion);
            if (!string.IsNullOrEmpty(_pIMSCutCode))
            {
                writer.Write(_pIMSCutCode);
            }
            else
            {
                writer.Write(string.Empty);
            }
            if (!string.IsNullOrEmpty(_pIMSCutDescription))
            {
                writer.Write(_pIMSCutDescription);
            }
            else
            {
                writer.Write(string.Empty);
            }
            writer.Flush();
            writer.Write(_effectiveCutPoint);
            writer.Write(_sITop);
            writer.Write(_sIBottom);
            writer.Flush();
            // The true marker tells Restore that a count and that many nested records follow.
            if (_childCuts != null && skipParentChild == false)
            {
                writer.Write(true);
                int count = _childCuts.Count();
                writer.Write(count);
                for (int i = 0; i < count; i++)
                {
                    (_childCuts[i] as AfamCutCrudesFracModelInfo).SaveWithOption(saveStream, true, dver);
                }
            }
            else
            {
                writer.Write(false);
            }
            writer.Flush();
            // The parent is nested with skipping on, so its own children, this cut included, are
            // not written again.
            if (_parentCut != null && skipParentChild == false)
            {
                writer.Write(true);
                (_parentCut as AfamCutCrudesFracModelInfo).SaveWithOption(saveStream, true, dver);
            }
            else
            {
                writer.Write(false);
            }
            // Writes the count of keys, then for each key its name, the length of its list and the
            // strings in list order.
            if (_parentChildCuts != null)
            {
                int pcTot = _parentChildCuts.Count();
                writer.Write(pcTot);
                for (int i = 0; i < pcTot; i++)
                {
                    string keyName = _parentChildCuts.ElementAt(i).Key;
                    List<string> valSS = _parentChildCuts.ElementAt(i).Value;
                    int ssTot = valSS.Count();
                    writer.Write(keyName);
                    writer.Write(ssTot);
                    for (int k = 0; k < ssTot; k++)
                    {
                        writer.Write(valSS[k]);
                    }
                }
            }
            else
            {
                writer.Write(0);
            }
            writer.Write(_isFromPIMS);
            writer.Flush();
        }
        /// <summary>
        /// Reads fields in the order SaveWithOption wrote them; a skip value that differs from the
        /// one used when saving would misalign every later read.
        /// </summary>
        public void RestoreWithOption(Stream saveStream, bool skipParentChild)
        {
            BinaryReader reader =
            new BinaryReader(saveStream);
            int ver = reader.ReadInt32();
            _pIMSCutCode = reader.ReadString();
            _pIMSCutDescription = reader.ReadString();
            _effectiveCutPoint = reader.ReadDouble();
            _sITop = reader.ReadDouble();
            _sIBottom = reader.ReadDouble();
            bool hasChildCuts = reader.ReadBoolean();
            // A false marker, or skipping, leaves an empty child list, never null.
            if (hasChildCuts == true && skipParentChild == false)
            {
                int count = reader.ReadInt32();
                _childCuts = new List<IAfamCutCrudesFracModelInfo>();
                for (int i = 0; i < count; i++)
                {
                    IAfamCutCrudesFracModelInfo cutCrude = new AfamCutCrudesFracModelInfo();
                    (cutCrude as AfamCutCrudesFracModelInfo).RestoreWithOption(saveStream, true);
                    _childCuts.Add(cutCrude);
                }
            }
            else
            {
                _childCuts = new List<IAfamCutCrudesFracModelInfo>();
            }
            bool hasParentCut = reader.ReadBoolean();
            // When the marker is false or skipping is on, the parent is cleared to null.
            if (hasParentCut == true && skipParentChild == false)
            {
                _parentCut = new AfamCutCrudesFracModelInfo();
                (_parentCut as AfamCutCrudesFracModelInfo).RestoreWithOption(saveStream, true);
            }
            else
            {
                _parentCut = null;
            }
            int pcTot = reader.ReadInt32();
            // A zero count leaves the existing map as it is rather than replacing it; a fresh
            // instance already holds an empty one.
            if (pcTot > 0)
            { 
                _parentChildCuts = new Dictionary<string, List<string>>();
                for (int i = 0; i < pcTot; i++)
                {
                    string keyName = reader.ReadString();
                    int ssTot = reader.ReadInt32();
                    List<string> valSS = new List<string>();
                    for (int k = 0; k < ssTot; k++)
                    {
                        string ss = reader.ReadString();
                        valSS.Add(ss);
                    }
                    _parentChildCuts.Add(keyName, valSS);
                }
            }
            // Version-1 records have no trailing flag, so the current value stays.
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
        public string PIMSCutCode
        {
            get
            {
                return _pIMSCutCode;
            }
            set
            {
                _pIMSCutCode = value;
            }
        }
        public string PIMSCutDescription
        {
            get
            {
                return _pIMSCutDescription;
            }
            set
            {
                _pIMSCutDescription = value;
            }
        }
        public double EffectiveCutPoint
        {
            get
            {
                return _effectiveCutPoint;
            }
            set
            {
                _effectiveCutPoint = value;
            }
        }
        public double SITop
        {
            get
            {
                return _sITop;
            }
            set
            {
                _sITop = value;
            }
        }
        public double SIBottom
        {
            get
            {
                return _sIBottom;
            }
            set
            {
                _sIBottom = value;
            }
        }
        public List<IAfamCutCrudesFracModelInfo> ChildCuts
        {
            get
            {
                return _childCuts;
            }
            set
            {
                _childCuts = value;
            }
        }
        public IAfamCutCrudesFracModelInfo ParentCut
        {
            get
            {
                return _parentCut;
            }
            set
            {
                _parentCut = value;
            }
        }
        public Dictionary<string, List<string>> ParentChildCuts
        {
            get
            {
                return _parentChildCuts;
            }
            set
            {
                _parentChildCuts = value;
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
