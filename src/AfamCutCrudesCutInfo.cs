/*
 * Holds one cut record with its code, description, temperature unit, old and new boiling-point
 * bounds, loss fractions and flags, plus links to child cuts and a parent cut, and writes it to or
 * reads it from a binary stream. Save and Restore pass to SaveWithOption and RestoreWithOption,
 * which write and read the fields in one fixed order that both sides must mirror exactly. Children
 * and the parent are written inline as nested records with the parent-child step switched off, so
 * nested records carry no further links. A version header written first lets RestoreWithOption
 * skip fields an older record lacks, and a target dver lets SaveWithOption produce those older
 * layouts.
 */
using BelneLia.TorroRex.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// This class defines a class used to save the PIMS Cut information for the cutting process
    /// </summary>
    /// <remarks>
    /// This class stores the information needed by ACA to indentify and process PIMS cuts. The description for each attribute 
    /// is in the interface. 
    /// </remarks>
    internal class AfamCutCrudesCutInfo : IAfamCutCrudesCutInfo
    {
        /// <summary>
        /// The default constructor gives every double field this value, so a restored record that
        /// lacks a later double field keeps it for that field.
        /// </summary>
        public const double FEMPTY = -32767; //0x8001
        /// <summary>
        /// Define an internal version number for Save and Restore applications. Every time a change is made that is incompatible
        /// with a prior Save file, this number should be updated so that the Restore method knows how to handle the data.
        /// </summary>
        private const int _internalVersion = 6;

        /// <summary>
        /// A new Guid is made for each instance and is never saved, restored or copied, so a copy
        /// or a restored object gets a uuid of its own.
        /// </summary>
        private System.Guid _ident = System.Guid.NewGuid();

        /// <summary>
        /// Strings start empty rather than null and the child list starts empty, so Save and code
        /// that enumerates ChildCuts work on a new object without further setup.
        /// </summary>
        public AfamCutCrudesCutInfo()
        {
            _pIMSCutCode = String.Empty;
            _pIMSCutDescription = String.Empty;
            _temperatureUnit = String.Empty;
            _oldIBP = AfamCutCrudesCutInfo.FEMPTY;
            _oldFBP = AfamCutCrudesCutInfo.FEMPTY;
            _newIBP = AfamCutCrudesCutInfo.FEMPTY;
            _newFBP = AfamCutCrudesCutInfo.FEMPTY;
            _childCuts = new List<IAfamCutCrudesCutInfo>();
            _parentCut = null;
            _isPureComponent = false;
            _isNonDistillationCut = true; //true for downstream cuts
            _isFromPIMS = true;
            _isLossStream = false;
            _lossFrac = FEMPTY;
            _oldlossFrac = FEMPTY;
            _isStarIFVT = false;
        }

        /// <summary>
        /// Deep copy: each child is copied recursively with the new object as its parent, while
        /// this copy's own parent is the parent argument, not other's parent, so with the default
        /// null a top-level copy has no parent. Each child must be an AfamCutCrudesCutInfo, because
        /// the as cast gives null for any other type and the recursive call then throws
        /// NullReferenceException.
        /// </summary>
        public AfamCutCrudesCutInfo(AfamCutCrudesCutInfo other, AfamCutCrudesCutInfo parent = null)
        {
            _pIMSCutCode = other._pIMSCutCode;
            _pIMSCutDescription = other._pIMSCutDescription;
            _temperatureUnit = other._temperatureUnit;
            _oldIBP = other._oldIBP;
            _oldFBP = other._oldFBP;
            _newIBP = other._newIBP;
            _newFBP = other._newFBP;
            _isPureComponent = other._isPureComponent;
            _isNonDistillationCut = other._isNonDistillationCut;
            _isFromPIMS = other._isFromPIMS;
            _isLossStream = other._isLossStream;
            _lossFrac = other._lossFrac;
            _oldlossFrac = other._oldlossFrac;
            _childCuts = new List<IAfamCutCrudesCutInfo>();
            // A null child list in the source gives an empty list here, not null.
            if (other._childCuts != null)
            {
                foreach (IAfamCutCrudesCutInfo child in other._childCuts)
                {
                    IAfamCutCrudesCutInfo newChild = new AfamCutCrudesCutInfo(child as AfamCutCrudesCutInfo, this);
                    _childCuts.Add(newChild);
                }
            }
            _parentCut = parent;
            _isStarIFVT = other._isStarIFVT;
        }

        /// <summary>
        /// Serialize the contents of this object to the specified stream
        /// </summary>
        /// <param name="saveStream">The stream for writing.</param>
        public void Save(Stream saveStream, double dver = -1.0)
        {
            // Writes the full record, including the child records and the parent record.
            SaveWithOption(saveStream, false, dver); 
        }

        /// <summary>
        /// Restore from the specified stream
        /// </summary>
        /// <param name="saveStream">The stream for reading.</param>
        public void Restore(Stream saveStream)
        {
            RestoreWithOption(saveStream, false);
        }

        //skip the parent child stuff when calling internal save and restore
        public void SaveWithOption(Stream saveStream, bool skipParentChild, double dver = -1.0)
        {
            // The writer is not disposed, because disposing it would close the stream; the stream
            // stays open for the nested records and for whatever the caller writes next.
            BinaryWriter binaryWriter = new BinaryWriter(saveStream);
            int headerVersion = _internalVersion;
            // The header is lowered to match the fields dver leaves off the end. For example, dver
            // 34.5 gives header 5, dver 20 passes both tests and gives 4, and the default -1 keeps
            // 6.
            if (dver >= 0 && dver < 35f)
                headerVersion = 5;
            if (dver >= 0 && dver < 34f)
                headerVersion = 4;
            binaryWriter.Write(headerVersion);
            // BinaryWriter.Write throws on a null string, so null and empty are both written as an
            // empty string and come back from Restore as empty.
            if (!String.IsNullOrEmpty(_pIMSCutCode))
            {
                binaryWriter.Write(_pIMSCutCode);
            }
            else
            {
                binaryWriter.Write("");
            }

            if (!String.IsNullOrEmpty(_pIMSCutDescription))
            {
                binaryWriter.Write(_pIMSCutDescription);
            }
            else
            {
                binaryWriter.Write("");
            }

            if (!String.IsNullOrEmpty(_temperatureUnit))
            {
                binaryWriter.Write(_temperatureUnit);
            }
            else
            {
                binaryWriter.Write("");
            }

            // Flushing here and below pushes pending writes to the stream before nested records
            // are written through their own writers on the same stream.
            binaryWriter.Flush();

            binaryWriter.Write(_oldIBP);
            binaryWriter.Write(_oldFBP);
            binaryWriter.Write(_newIBP);
            binaryWriter.Write(_newFBP);

            binaryWriter.Flush();

            // A true flag is followed by the child count and then each child's full record. Each
            // child is written with skipParentChild true, so its own child and parent flags are
            // false and nesting stops at one level. With skipParentChild true or a null list, only
            // a false flag is written.
            if (_childCuts != null && !skipParentChild)
            {
                binaryWriter.Write(true);
                binaryWriter.Write(_childCuts.Count());

                for (int i = 0; i < _childCuts.Count(); i++)
                {
                    ((AfamCutCrudesCutInfo)_childCuts[i]).SaveWithOption(saveStream, true, dver);
                }
            }
            else
            {
                binaryWriter.Write(false);
            }
            // The parent is written inline as a full copy, not as a reference, with its own links
            // switched off.
            if (_parentCut != null && !skipParentChild)
            {
                binaryWriter.Write(true);
                ((AfamCutCrudesCutInfo)_parentCut).SaveWithOption(saveStream, true, dver);
            }
            else
            {
                binaryWriter.Write(false);
            }
            
            binaryWriter.Flush();

            binaryWriter.Write(_isPureComponent);
            binaryWriter.Write(_isNonDistillationCut);
            binaryWriter.Write(_isFromPIMS);
            binaryWriter.Flush();

            binaryWriter.Write(_isLossStream);
            binaryWriter.Flush();

            binaryWriter.Write(_lossFrac);
            // Fields are left out when a target dver is below 34 or 35. This leaves those fields
            // out of the bytes, and the version header written above is lowered to match.
            if (dver >= 34f || dver < 0)
            {
                binaryWriter.Write(_isStarIFVT);
            }
            if (dver >= 35f || dver < 0)
            {
                binaryWriter.Write(_oldlossFrac);
            }
        }

        //skip the parent child stuff when calling internal save and restore
        public void RestoreWithOption(Stream saveStream, bool skipParentChild)
        {
            // The reader is not disposed, so the stream stays open for the nested records read by
            // recursive calls and for the caller.
            BinaryReader binaryReader = new BinaryReader(saveStream);

            //Read this class' internal file version number
            int fileVersion = binaryReader.ReadInt32();

            // Reads must follow SaveWithOption's write order exactly, because any mismatch shifts
            // every later field.
            _pIMSCutCode = binaryReader.ReadString();

            _pIMSCutDescription = binaryReader.ReadString();
            _temperatureUnit = binaryReader.ReadString();
            _oldIBP = binaryReader.ReadDouble();
            _oldFBP = binaryReader.ReadDouble();
            _newIBP = binaryReader.ReadDouble();
            _newFBP = binaryReader.ReadDouble();

            // The flag is always present, but the count and the child records follow only when it
            // was true. Each child is read with skipParentChild false, and its flags were written
            // false, so it ends with an empty child list and a null parent.
            bool hasChildCuts = binaryReader.ReadBoolean();

            if (hasChildCuts && !skipParentChild)
            {
                int numOfChildren = binaryReader.ReadInt32();
                for (int i = 0; i < numOfChildren; i++)
                {
                    IAfamCutCrudesCutInfo childCut = new AfamCutCrudesCutInfo();
                    ((AfamCutCrudesCutInfo)childCut).RestoreWithOption(saveStream, false);
                    _childCuts.Add(childCut);
                }
            }
            else
            {
                _childCuts = new List<IAfamCutCrudesCutInfo>();
            }

            bool hasParentCut = binaryReader.ReadBoolean();
            if (hasParentCut && !skipParentChild)
            {
                // The parent becomes a separate new object, rebuilt from its inline copy.
                _parentCut = new AfamCutCrudesCutInfo();
                ((AfamCutCrudesCutInfo)_parentCut).RestoreWithOption(saveStream, false);
            }
            else
            {
                _parentCut = null;
            }

            _isPureComponent = binaryReader.ReadBoolean();
            _isNonDistillationCut = binaryReader.ReadBoolean();
            // Each later field is read only when the header says the record has it, and absent
            // fields keep their current values. Example: header 4 reads up to _lossFrac, so on a
            // new object _isStarIFVT stays false and _oldlossFrac stays FEMPTY.
            if (fileVersion > 1)
                _isFromPIMS = binaryReader.ReadBoolean();
            if (fileVersion > 2)
                _isLossStream = binaryReader.ReadBoolean();
            if (fileVersion > 3)
                _lossFrac = binaryReader.ReadDouble();
            if (fileVersion > 4)
                _isStarIFVT = binaryReader.ReadBoolean();
            if (fileVersion > 5)
                _oldlossFrac = binaryReader.ReadDouble();

        }

        public System.Guid uuid
        {
            get { return _ident; }
        }

        protected string _pIMSCutCode;
        protected string _pIMSCutDescription;
        protected string _temperatureUnit;
        protected double _oldIBP;
        protected double _oldFBP;
        protected double _newIBP;
        protected double _newFBP;
        /// <summary>
        /// SaveWithOption casts each element to AfamCutCrudesCutInfo, so any other implementation
        /// of the interface placed here makes it throw InvalidCastException.
        /// </summary>
        protected List<IAfamCutCrudesCutInfo> _childCuts;
        /// <summary>
        /// SaveWithOption also casts the parent to AfamCutCrudesCutInfo before writing it.
        /// </summary>
        protected IAfamCutCrudesCutInfo _parentCut;
        protected bool _isPureComponent;
        protected bool _isNonDistillationCut;
        protected bool _isFromPIMS;
        protected bool _isLossStream;
        protected double _lossFrac;
        protected double _oldlossFrac;
        protected bool _isStarIFVT;

        public string PIMSCutCode
        {
            get { return _pIMSCutCode; }
            set { _pIMSCutCode = value; }
        }
        public string PIMSCutDescription
        {
            get { return _pIMSCutDescription; }
            set { _pIMSCutDescription = value; }
        }
        public string TemperatureUnit
        {
            get { return _temperatureUnit; }
            set { _temperatureUnit = value; }
        }
        public double OldIBP
        {
            get { return _oldIBP; }
            set { _oldIBP = value; }
        }
        public double OldFBP
        {
            get { return _oldFBP; }
            set { _oldFBP = value; }
        }
        public double NewIBP
        {
            get { return _newIBP; }
            set { _newIBP = value; }
        }
        public double NewFBP
        {
            get { return _newFBP; }
            set { _newFBP = value; }
        }
        /// <summary>
        /// The setter stores the caller's list itself, not a copy. A null list is allowed, and
        /// SaveWithOption then writes a false flag for it.
        /// </summary>
        public List<IAfamCutCrudesCutInfo> ChildCuts
        {
            get { return _childCuts; }
            set { _childCuts = value; }
        }
        public IAfamCutCrudesCutInfo ParentCut
        {
            get { return _parentCut; }
            set { _parentCut = value; }
        }
        public bool IsPureComponent
        {
            get { return _isPureComponent; }
            set { _isPureComponent = value; }
        }
        public bool IsNonDistillationCut
        {
            get { return _isNonDistillationCut; }
            set { _isNonDistillationCut = value; }
        }
        public bool IsFromPIMS
        {
            get { return _isFromPIMS; }
            set { _isFromPIMS = value; }
        }
        public bool IsLossStream
        {
            get { return _isLossStream; }
            set { _isLossStream = value; }
        }
        public double LossFraction
        {
            get { return _lossFrac; }
            set { _lossFrac = value; }
        }
        public double OldLossFraction
        {
            get { return _oldlossFrac; }
            set { _oldlossFrac = value; }
        }
        public bool IsStarIFVT
        {
            get { return _isStarIFVT; }
            set { _isStarIFVT = value; }
        }
    }
}
