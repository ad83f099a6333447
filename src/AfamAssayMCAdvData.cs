/*
 * Holds the advanced Monte Carlo data of one assay: GC values by name, ToF and noise matrices by
 * name, and three FTICR peak sets for the APPI, ESI negative and ESI positive sources.
 * ClassesFound builds its class-name list from the first non-empty source in a fixed order, so the
 * FTICR sets take precedence over the ToF maps. Save and Restore persist only FileName, isUseData
 * and FilePath, each behind a boolean presence flag. The copy constructor shares every reference
 * with the source object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    public class AfamAssayMCAdvData : IAfamAssayMCAdvData
    {
        #region Constructors
        /// <summary>
        /// Starts every collection empty and all three FTICR sets non-null, so ClassesFound and the
        /// lazy getters meet no null on a new object; only CutInfo stays null, and isUseData starts
        /// true.
        /// </summary>
        public AfamAssayMCAdvData()
        {
            CutInfo = null;
            AdvGCData = new Dictionary<string, double>();
            AdvToFData = new Dictionary<string, double[,]>();
            _APPI = new AfamAssayMCAdvDataFTICR();
            _ESINeg = new AfamAssayMCAdvDataFTICR();
            _ESIPos = new AfamAssayMCAdvDataFTICR();
            FileName = string.Empty;
            FilePath = string.Empty;
            DataType = string.Empty;
            _ClassesFound = new List<string>();
            isUseData = true;
            NOISEToFVolData = new Dictionary<string, double[,]>();
        }
        /// <summary>
        /// Copies references, not contents: both objects then share the same dictionaries, FTICR
        /// sets and class list, so edits through one are seen by the other.
        /// </summary>
        public AfamAssayMCAdvData(AfamAssayMCAdvData other)
        {
            CutInfo = other.CutInfo;
            AdvGCData = other.AdvGCData;
            AdvToFData = other.AdvToFData;
            _APPI = other._APPI;
            _ESINeg = other._ESINeg;
            _ESIPos = other._ESIPos;
            FileName = other.FileName;
            FilePath = other.FilePath;
            DataType = other.DataType;
            _ClassesFound = other._ClassesFound;
            isUseData = other.isUseData;
            NOISEToFVolData = other.NOISEToFVolData;
        }
        #endregion Constructors

        #region Properties
        public IAfamCutDescription CutInfo { get; set; }
        public string FileName{ get; set; }
        public string FilePath { get; set; }
        public string DataType { get; set; }
        private List<string> _ClassesFound;
        public List<string> ClassesFound 
        {
            // Reads the backing fields, not the lazy properties, so this getter never creates an
            // FTICR set. Sources are tried as APPI, ESINeg, ESIPos, AdvToFData, NOISEToFVolData,
            // and the first non-null, non-empty one wins; with APPI empty and ESINeg keyed
            // "A","B", the result is ["A","B"] whatever ESIPos holds.
            get
            {
                if (_APPI != null && _APPI.MassClassDictionary != null && _APPI.MassClassDictionary.Count != 0)
                {
                    _ClassesFound = _APPI.MassClassDictionary.Keys.ToList();
                }
                else if (_ESINeg != null && _ESINeg.MassClassDictionary != null && _ESINeg.MassClassDictionary.Count != 0)
                {
                    _ClassesFound = _ESINeg.MassClassDictionary.Keys.ToList();
                }
                else if (_ESIPos != null && _ESIPos.MassClassDictionary != null && _ESIPos.MassClassDictionary.Count != 0)
                {
                    _ClassesFound = _ESIPos.MassClassDictionary.Keys.ToList();
                }
                else if (AdvToFData != null && AdvToFData.Count != 0)
                {
                    _ClassesFound = AdvToFData.Keys.ToList();
                }
                else if (NOISEToFVolData != null && NOISEToFVolData.Count != 0)
                {
                    _ClassesFound = NOISEToFVolData.Keys.ToList();
                }
                else
                {
                    // With no data anywhere the list holds three empty strings rather than none,
                    // so callers see Count 3.
                    _ClassesFound = new List<string>(){string.Empty,string.Empty,string.Empty};
                }
                return _ClassesFound;
            }
        }
        public bool isUseData { get; set; }
        public Dictionary<string, double> AdvGCData { get; set; }
        public Dictionary<string, double[,]> AdvToFData { get; set; }
        private IAfamAssayMCAdvDataFTICR _APPI;
        /// <summary>
        /// A null field, for example after setting null, is replaced by an empty FTICR set on the
        /// next read, so this getter never returns null; ESINeg and ESIPos follow the same pattern.
        /// </summary>
        public IAfamAssayMCAdvDataFTICR APPI 
        {
            get
            {
                if (_APPI == null)
                {
                    _APPI = new AfamAssayMCAdvDataFTICR();
                }
                return _APPI;
            }
            set
            {
                _APPI = value;
            }
        }
        private IAfamAssayMCAdvDataFTICR _ESINeg;
        public IAfamAssayMCAdvDataFTICR ESINeg
        {
            get
            {
                if (_ESINeg == null)
                {
                    _ESINeg = new AfamAssayMCAdvDataFTICR();
                }
                return _ESINeg;
            }
            set
            {
                _ESINeg = value;
            }
        }
        private IAfamAssayMCAdvDataFTICR _ESIPos;
        public IAfamAssayMCAdvDataFTICR ESIPos 
        {
            get
            {
                if (_ESIPos == null)
                {
                    _ESIPos = new AfamAssayMCAdvDataFTICR();
                }
                return _ESIPos;
            }
            set
            {
                _ESIPos = value;
            }
        }
        public Dictionary<string, double[,]> NOISEToFVolData { get; set; }
        #endregion Properties

        #region AfamObject implementation
        /// <summary>
        /// Layout: Int32 version, then flag plus FileName, a flag that is always true plus
        /// isUseData, then flag plus FilePath. dver is ignored, so the current _internalVersion is
        /// always written.
        /// </summary>
        public void Save(Stream saveStream, double dver = -1)
        {
            BinaryWriter bw = new BinaryWriter(saveStream);
            bw.Write(_internalVersion);
            bw.Flush();

            // An empty name writes only a false flag, so Restore leaves FileName as it was.
            if (FileName != String.Empty)
            {
                bw.Write(true);
                bw.Write(FileName);
                bw.Flush();
            }
            else
            {
                bw.Write(false);
                bw.Flush();
            }

            bw.Write(true);
            bw.Write(isUseData);
            bw.Flush();

            if (FilePath != String.Empty)
            {
                bw.Write(true);
                bw.Write(FilePath);
                bw.Flush();
            }
            else
            {
                bw.Write(false);
                bw.Flush();
            }
        }
        /// <summary>
        /// Reads in Save's order. Version 0 streams have no isUseData block, so it is read only
        /// when the version is above 0; any field whose flag is false keeps its current value.
        /// </summary>
        public void Restore(Stream saveStream)
        {
            BinaryReader br = new BinaryReader(saveStream);

            int internalVersion = br.ReadInt32();

            if (br.ReadBoolean())
            {
                FileName = br.ReadString();
            }
            if (internalVersion > 0)
            {
                if (br.ReadBoolean())
                {
                    isUseData = br.ReadBoolean();
                }
            }
            if (br.ReadBoolean())
            {
                FilePath = br.ReadString();
            }
        }
        public Guid uuid { get { throw new NotImplementedException(); } }

        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            throw new NotImplementedException();
        }

        public Guid ObjectType => throw new NotImplementedException();

        //Standard crap
        const int _internalVersion = 1;
        #endregion AfamObject implementation
    }
}
