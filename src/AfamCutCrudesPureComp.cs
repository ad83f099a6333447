using System;
using System.IO;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// This class defines a class used to save the PureComp information for the cutting process
    /// </summary>
    /// <remarks>
    /// This class stores the information needed by ACA to indentify and process pure components
    /// </remarks>
    internal class AfamCutCrudesPureComp : IAfamCutCrudesPureComp
    {
        /// <summary>
        /// Declared but not read by any code in this class.
        /// </summary>
        public const double FEMPTY = -32767; //0x8001
        /// <summary>
        /// Define an internal version number for Save and Restore applications. Every time a change is made that is incompatible
        /// with a prior Save file, this number should be updated so that the Restore method knows how to handle the data.
        /// </summary>
        private const int _internalVersion = 2;

        private System.Guid _ident = System.Guid.NewGuid();

        public AfamCutCrudesPureComp()
        {
            _pIMSGCCode = String.Empty;
            _componentName = String.Empty;
            _pIMSDescription = String.Empty;
            _isFromPIMS = true;
        }

        /// <summary>
        /// Copies every field except uuid, which gets a fresh Guid. Strings are immutable, so
        /// sharing them with the source is harmless.
        /// </summary>
        public AfamCutCrudesPureComp(AfamCutCrudesPureComp other)
        {
            _pIMSGCCode = other._pIMSGCCode;
            _componentName = other._componentName;
            _pIMSDescription = other._pIMSDescription;
            _isFromPIMS = other._isFromPIMS;
        }

        /// <summary>
        /// Serialize the contents of this object to the specified stream
        /// </summary>
        /// <param name="saveStream">The stream for writing.</param>
        public void Save(Stream saveStream, double dver = -1.0)
        {
            BinaryWriter binaryWriter = new BinaryWriter(saveStream);
            // Version 2 added the trailing _isFromPIMS flag. Restore reads it only when the file
            // version is above 1.
            binaryWriter.Write(_internalVersion);
            // Null text is written as "", because BinaryWriter.Write(string) throws on null.
            if (!String.IsNullOrEmpty(_pIMSGCCode))
            {
                binaryWriter.Write(_pIMSGCCode);
            }
            else
            {
                binaryWriter.Write("");
            }

            if (!String.IsNullOrEmpty(_componentName))
            {
                binaryWriter.Write(_componentName);
            }
            else
            {
                binaryWriter.Write("");
            }

            if (!String.IsNullOrEmpty(_pIMSDescription))
            {
                binaryWriter.Write(_pIMSDescription);
            }
            else
            {
                binaryWriter.Write("");
            }
            binaryWriter.Write(_isFromPIMS);
            binaryWriter.Flush();
        }

        /// <summary>
        /// Restore from the specified stream
        /// </summary>
        /// <param name="saveStream">The stream for reading.</param>
        public void Restore(Stream saveStream)
        {
            BinaryReader binaryReader = new BinaryReader(saveStream);

            //Read this class' internal file version number
            int fileVersion = binaryReader.ReadInt32();

            _pIMSGCCode = binaryReader.ReadString();
            _componentName = binaryReader.ReadString();
            _pIMSDescription = binaryReader.ReadString();
            // Version 1 files have no flag, so _isFromPIMS keeps its current value, which is true
            // for a newly built instance.
            if(fileVersion >1)
                _isFromPIMS = binaryReader.ReadBoolean();
        }

        public System.Guid uuid
        {
            get { return _ident; }
        }

        protected string _pIMSGCCode;
        protected string _componentName;
        protected string _pIMSDescription;
        protected bool _isFromPIMS;

        public string PIMSGCCode
        {
            get
            {
                return _pIMSGCCode;
            }
            set
            {
                _pIMSGCCode = value;
            }
        }
        public string ComponentName
        {
            get
            {
                return _componentName;
            }
            set
            {
                _componentName = value;
            }
        }
        public string PIMSDescription
        {
            get
            {
                return _pIMSDescription;
            }
            set
            {
                _pIMSDescription = value;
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
    }
}
