/*
 * Holds setup for one crude: its code and name, a list of assay names, a table flag, integer
 * action, status and source values, a selected branch library name, a list of branch library names
 * and a list of source ints, and writes it to or reads it from a binary stream. The copy
 * constructor copies the lists element by element, and Save writes each list as a count followed
 * by its items. Restore reads in the same order and uses the version header to skip the branch
 * library and source fields that older records lack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// This class defines a class used to save the SetUpINfo for the cutting process
    /// </summary>
    /// <remarks>
    /// This class stores the information needed by ACA to customize how the incoming crude is cut up ready to 
    /// be processed by the PIMS ACA system
    /// </remarks>
    internal class AfamCutCrudesSetUp : IAfamCutCrudesSetUp
    {
        public const double FEMPTY = -32767; //0x8001
        /// <summary>
        /// Define an internal version number for Save and Restore applications. Every time a change is made that is incompatible
        /// with a prior Save file, this number should be updated so that the Restore method knows how to handle the data.
        /// </summary>
        private const int _internalVersion = 3;

        /// <summary>
        /// A new Guid is made for each instance and is not saved or copied, so a restored or copied
        /// object gets its own uuid.
        /// </summary>
        private System.Guid _ident = System.Guid.NewGuid();

        /// <summary>
        /// The integers start at -1, the strings start empty and the lists start empty rather than
        /// null.
        /// </summary>
        public AfamCutCrudesSetUp()
        {
            _pIMSCrudeCode = String.Empty;
            _assayName = new List<string>();
            _isUsedInPIMSTable = true;
            _action = -1;
            _assayStatus = -1;
            _source = -1;
            _pIMSCrudeName = String.Empty;
            _branchLibNames = new List<string>();
            _selectedBranchLibName = String.Empty;
            _sources = new List<int>();
        }

        /// <summary>
        /// Each list is copied into a new list, so changing one object's lists does not change the
        /// other's. A null list in the source becomes an empty list here.
        /// </summary>
        public AfamCutCrudesSetUp(AfamCutCrudesSetUp other)
        {
            _pIMSCrudeCode = other._pIMSCrudeCode;
            _assayName = new List<string>();
            if (other._assayName != null)
            {
                foreach (var asayname in other._assayName)
                    _assayName.Add(asayname);
            }
            _isUsedInPIMSTable = other._isUsedInPIMSTable;
            _action = other._action;
            _assayStatus = other._assayStatus;
            _source = other._source;
            _pIMSCrudeName = other._pIMSCrudeName;
            _selectedBranchLibName = other._selectedBranchLibName;
            _branchLibNames = new List<string>();
            if (other._branchLibNames != null)
            {
                foreach (var item in other._branchLibNames)
                    _branchLibNames.Add(item);
            }
            _sources = new List<int>();
            if (other._sources != null)
            {
                foreach (var item in other._sources)
                    _sources.Add(item);
            }
        }

        /// <summary>
        /// Serialize the contents of this object to the specified stream
        /// </summary>
        /// <param name="saveStream">The stream for writing.</param>
        public void Save(Stream saveStream, double dver = -1.0)
        {
            // dver is not used here: the header is always 3 and every field is written, so every
            // record carries the branch library and source fields.
            BinaryWriter binaryWriter = new BinaryWriter(saveStream);
            binaryWriter.Write(_internalVersion);
            if (!String.IsNullOrEmpty(_pIMSCrudeCode))
            {
                binaryWriter.Write(_pIMSCrudeCode);
            }
            else
            {
                binaryWriter.Write("");
            }


            // A null list is written as count 0 and comes back as an empty list. Items are written
            // as they are, and BinaryWriter.Write throws on a null string, so the list must not
            // hold null.
            if (_assayName != null)
            {
                binaryWriter.Write(_assayName.Count());

                for (int i = 0; i < _assayName.Count(); i++)
                {
                    binaryWriter.Write(_assayName[i]);
                }
            }
            else
            {
                binaryWriter.Write(0);
            }
            binaryWriter.Flush();

            binaryWriter.Write(_isUsedInPIMSTable);
            // The action, status and source ints follow the table flag in this order, and Restore
            // reads them back in the same order.
            binaryWriter.Write(_action);
            binaryWriter.Write(_assayStatus);
            binaryWriter.Write(_source);

            if (!String.IsNullOrEmpty(_pIMSCrudeName))
            {
                binaryWriter.Write(_pIMSCrudeName);
            }
            else
            {
                binaryWriter.Write("");
            }

            binaryWriter.Flush();

            // Null or empty is written as an empty string, because BinaryWriter.Write throws on
            // null.
            if (!String.IsNullOrEmpty(_selectedBranchLibName))
            {
                binaryWriter.Write(_selectedBranchLibName);
            }
            else
            {
                binaryWriter.Write("");
            }

            binaryWriter.Flush();

            // Written as a count followed by each name. The same rule about null elements applies
            // as for the assay names.
            if (_branchLibNames == null)
            {
                binaryWriter.Write(0);
            }
            else
            {
                binaryWriter.Write(_branchLibNames.Count);
                foreach (var item in _branchLibNames)
                    binaryWriter.Write(item);
            }
            binaryWriter.Flush();

            // Written as a count followed by each int. Restore reads this list only from header 3.
            if (_sources == null)
            {
                binaryWriter.Write(0);
            }
            else
            {
                binaryWriter.Write(_sources.Count);
                foreach (var item in _sources)
                    binaryWriter.Write(item);
            }
            binaryWriter.Flush();
        }

        /// <summary>
        /// Restore from the specified stream
        /// </summary>
        /// <param name="saveStream">The stream for reading.</param>
        public void Restore(Stream saveStream)
        {
            // The reader is not disposed, so the caller can keep reading from the stream after
            // this record.
            BinaryReader binaryReader = new BinaryReader(saveStream);

            //Read this class' internal file version number
            int fileVersion = binaryReader.ReadInt32();

            _pIMSCrudeCode = binaryReader.ReadString();
            // A count of 0 or less reads no names and leaves an empty list, so a null list saved
            // as 0 comes back empty, not null.
            int assayCount = binaryReader.ReadInt32();
            if (assayCount > 0)
            {
                _assayName = new List<string>();

                for (int i = 0; i < assayCount; i++)
                {
                    string tempAssayname = binaryReader.ReadString();
                    _assayName.Add(tempAssayname);
                }
            }
            else
                _assayName = new List<string>();
            _isUsedInPIMSTable = binaryReader.ReadBoolean();
            _action = binaryReader.ReadInt32();
            _assayStatus = binaryReader.ReadInt32();
            _source = binaryReader.ReadInt32();
            _pIMSCrudeName = binaryReader.ReadString();
            // Header 2 added the selected branch library name and the branch library list. For
            // older records these keep their current values, which are empty on a new object.
            if (fileVersion > 1)
            {
                _selectedBranchLibName = binaryReader.ReadString();
                int count = binaryReader.ReadInt32();
                _branchLibNames = new List<string>();
                for (int i = 0; i < count; i++)
                    _branchLibNames.Add(binaryReader.ReadString());
            }
            // Header 3 added the source list. An older record leaves _sources as it was, which is
            // an empty list on a new object.
            if (fileVersion > 2)
            {
                int count = binaryReader.ReadInt32();
                _sources = new List<int>();
                for (int i = 0; i < count; i++)
                    _sources.Add(binaryReader.ReadInt32());
            }
        }

        public System.Guid uuid
        {
            get { return _ident; }
        }
        
        protected string _pIMSCrudeCode;
        protected List<string> _assayName;
        protected bool _isUsedInPIMSTable;
        protected int _action;
        protected int _assayStatus;
        protected int _source;
        protected string _pIMSCrudeName;
        protected string _selectedBranchLibName;
        protected List<string> _branchLibNames;
        protected List<int> _sources;

        public string PIMSCrudeCode
        {
            get { return _pIMSCrudeCode; }
            set { _pIMSCrudeCode = value; }
        }
        /// <summary>
        /// The setter stores the caller's list itself, not a copy.
        /// </summary>
        public List<string> AssayName
        {
            get
            {
                return _assayName;
            }
            set
            {
                _assayName = value;
            }
        }
        public bool IsUsedInPIMSTable
        {
            get
            {
                return _isUsedInPIMSTable;
            }
            set
            {
                _isUsedInPIMSTable = value;
            }
        }
        public int Action
        {
            get { return _action; }
            set { _action = value; }
        }
        public int AssayStatus
        {
            get { return _assayStatus; }
            set { _assayStatus = value; }
        }
        public int Source
        {
            get { return _source; }
            set { _source = value; }
        }
        public string PIMSCrudeName
        {
            get { return _pIMSCrudeName; }
            set { _pIMSCrudeName = value; }
        }
        public string SelectedBranchLibName
        {
            get { return _selectedBranchLibName; }
            set { _selectedBranchLibName = value; }
        }
        /// <summary>
        /// The setter stores the caller's list itself, not a copy. A null list is saved as count 0.
        /// </summary>
        public List<string> BranchLibNames
        {
            get { return _branchLibNames; }
            set { _branchLibNames = value; }
        }
        public List<int> Sources
        {
            get { return _sources; }
            set { _sources = value; }
        }
    }
}
