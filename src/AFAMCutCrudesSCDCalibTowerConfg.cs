using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// This class stores the cut configuration of a tower used for calibration.
    /// </summary>
    public partial class AFAMCutCrudesSCDCalibTowerConfg : IAfamCutCrudesSCDCalibTowerConfg
    {
        /// <summary>
        /// Constructs the internal version for this file. Always set this to
        /// one higher (when you add a member) than the last save list data
        /// member.  This number is substituted into the first data item (an
        /// integer) saved onto the output stream when saving this data.
        /// </summary>
        private const int _internalVersion = 2;

        // Pointer to case data
        AfamCutCrudes _thecutcrudes;

        /// <summary>
        /// Null after the parameterless constructor; GetDefaultCalibTowerConfig then returns false
        /// without touching the cut tables.
        /// </summary>
        AFAMCutCrudesTower _theTower;
        string _towerName;

        /// <summary>
        /// Holds the order of the cuts. The dictionaries below are keyed by the same cut codes, but
        /// a code can be in this list without having entries in every dictionary.
        /// </summary>
        List<string> _cutCode;
        Dictionary<string, string> _cutDesc;
        Dictionary<string, string> _cutType;
        Dictionary<string, double> _cutSItop;
        Dictionary<string, double> _cutSIbot;
        Dictionary<string, double> _cutIBP;
        Dictionary<string, double> _cutFBP;
        Dictionary<string, bool> _cutIsPureComp;
        string _cutTempUnit;

        /// <summary>
        /// A new identifier is made for every instance. Save does not write it and Restore does not
        /// read it, so a restored object gets a fresh value.
        /// </summary>
        private Guid _ident = Guid.NewGuid();

        /// <summary>
        /// Constructs the object.
        /// </summary>
        public AFAMCutCrudesSCDCalibTowerConfg()
        {
            // An empty tower name makes GetDefaultCalibTowerConfig return false at once, so an
            // object built this way stays empty until Restore fills it.
            _towerName = string.Empty;

            _cutCode = new List<string>();
            _cutDesc = new Dictionary<string, string>();
            _cutType = new Dictionary<string, string>();
            _cutSItop = new Dictionary<string, double>();
            _cutSIbot = new Dictionary<string, double>();
            _cutIBP = new Dictionary<string, double>();
            _cutFBP = new Dictionary<string, double>();
            _cutIsPureComp = new Dictionary<string, bool>();
            _cutTempUnit = "C";
        }

        /// <summary>Construct an object for the given tower</summary>
        /// <param name="thecutcrudes">pointer to Cut Crude model data object</param>
        /// <param name="thetower">the associated tower</param>
        public AFAMCutCrudesSCDCalibTowerConfg(IAfamCutCrudes thecutcrudes, IAfamCutCrudesTower thetower)
        {
            // thetower is dereferenced here, so a null tower throws before any field is set. Both
            // casts throw if a different implementation of the interface is passed.
            _towerName = thetower.Name;
            _thecutcrudes = (AfamCutCrudes)thecutcrudes;
            _theTower = (AFAMCutCrudesTower)thetower;

            _cutCode = new List<string>();
            _cutDesc = new Dictionary<string, string>();
            _cutType = new Dictionary<string, string>();
            _cutSItop = new Dictionary<string, double>();
            _cutSIbot = new Dictionary<string, double>();
            _cutIBP = new Dictionary<string, double>();
            _cutFBP = new Dictionary<string, double>();
            _cutIsPureComp = new Dictionary<string, bool>();
            _cutTempUnit = "C";

            // Runs last because it reads the tower, the cut crude data and the empty tables set up
            // above.
            GetDefaultCalibTowerConfig();
        }

        /// <summary>Regenerate the cut configuration from the tower cuts
        /// and the cut crude data.
        /// </summary>
        public bool GetDefaultCalibTowerConfig()
        {
            // Check to see if this is a tower
            //
            if (string.IsNullOrEmpty(_towerName))
            {
                // A false return leaves whatever is already in the tables unchanged.
                return false;
            }

            if (_thecutcrudes == null)
            {
                return false;
            }

            if ((_theTower == null) || (_theTower.CutList == null))
            {
                return false;
            }
            // Any single ProductAssay cut on the tower suppresses the OGS entry. If the tower has
            // no cuts at all, the flag stays true and OGS is still added.
            bool addOffGasCut = true;
            for (int indx = 0; indx < _theTower.CutList.Cuts.Count<IAfamCutCrudesTowerCut>(); ++indx)
            {
                if (_theTower.CutList.Cuts.ElementAt(indx).Type == AFAMCutCrudesTowerCutType.ProductAssay)
                {
                    addOffGasCut = false;
                    break;
                }
            }
            if (addOffGasCut)
            {
                // Each table is checked separately, so a second call, or a call after Restore,
                // does not throw on duplicate keys. It also does not overwrite an OGS entry that
                // is already there.
                if (!_cutCode.Contains("OGS"))
                {
                    _cutCode.Add("OGS");
                }
                if (!_cutDesc.ContainsKey("OGS"))
                {
                    _cutDesc.Add("OGS", "OffGas");
                }
                if (!_cutType.ContainsKey("OGS"))
                {
                    _cutType.Add("OGS", "Product");
                }
                if (!_cutSItop.ContainsKey("OGS"))
                {
                    // The OGS row gets -32767.0 in all four numeric tables, which is the same
                    // value the input class uses as FEMPTY for a missing temperature.
                    _cutSItop.Add("OGS", -32767.0);
                }
                if (!_cutSIbot.ContainsKey("OGS"))
                {
                    _cutSIbot.Add("OGS", -32767.0);
                }
                if (!_cutIBP.ContainsKey("OGS"))
                {
                    _cutIBP.Add("OGS", -32767.0);
                }
                if (!_cutFBP.ContainsKey("OGS"))
                {
                    _cutFBP.Add("OGS", -32767.0);
                }
                if (!_cutIsPureComp.ContainsKey("OGS"))
                {
                    _cutIsPureComp.Add("OGS", false);
                }
            }
            for (int indx = 0; indx < _theTower.CutList.Cuts.Count<IAfamCutCrudesTowerCut>(); ++indx)
            {
                IAfamCutCrudesTowerCut toweractivecut = _theTower.CutList.Cuts.ElementAt(indx);
                // Get this cut name
                string thecutname = toweractivecut.Name;
                // Only ActivityModel cuts are added to the tables. Cuts of any other type are
                // skipped.
                if (toweractivecut.Type == AFAMCutCrudesTowerCutType.ActivityModel)
                {
                    // Check if this cut is a pure component
                    bool isPureComponent = false;
                    for (int index = 0; index < _thecutcrudes.CutInfoList.Count<IAfamCutCrudesCutInfo>(); ++index)
                    {
                        IAfamCutCrudesCutInfo thecutinfo = _thecutcrudes.CutInfoList.ElementAt(index);
                        // The last matching cut info wins. A code that already has an IBP entry
                        // leaves the flag false, so that cut goes through the fractionation pass
                        // again.
                        if ((thecutinfo.PIMSCutCode == thecutname) &&
                            (!_cutIBP.ContainsKey(thecutinfo.PIMSCutCode)))
                        {
                            isPureComponent = thecutinfo.IsPureComponent;
                        }
                    }
                    // Pure components are left out of every table, including the code list.
                    if (!isPureComponent)
                    {
                        for (int index = 0; index < _thecutcrudes.CrdFractionationList.Count<IAfamCutCrudesFracModelInfo>(); ++index)
                        {
                            IAfamCutCrudesFracModelInfo thefractinfo = _thecutcrudes.CrdFractionationList.ElementAt(index);
                            // The Contains guard stops a duplicate code, but the Add calls below
                            // still throw if the code is already a key in the description, type or
                            // SI tables, for example after Restore.
                            if ((thefractinfo.PIMSCutCode == thecutname) &&
                                (!_cutCode.Contains(thefractinfo.PIMSCutCode)))
                            {
                                _cutCode.Add(thefractinfo.PIMSCutCode);
                                _cutDesc.Add(thefractinfo.PIMSCutCode, thefractinfo.PIMSCutDescription);
                                _cutType.Add(thefractinfo.PIMSCutCode, "Product");
                                _cutSItop.Add(thefractinfo.PIMSCutCode, thefractinfo.SITop);
                                _cutSIbot.Add(thefractinfo.PIMSCutCode, thefractinfo.SIBottom);
                            }
                        }

                        // IBP, FBP and the pure-component flag are keyed only by the IBP check, so
                        // a cut can have boiling points without fractionation data, and the
                        // reverse is also possible.
                        for (int index = 0; index < _thecutcrudes.CutInfoList.Count<IAfamCutCrudesCutInfo>(); ++index)
                        {
                            IAfamCutCrudesCutInfo thecutinfo = _thecutcrudes.CutInfoList.ElementAt(index);
                            if ((thecutinfo.PIMSCutCode == thecutname) &&
                                (!_cutIBP.ContainsKey(thecutinfo.PIMSCutCode)))
                            {
                                _cutIBP.Add(thecutinfo.PIMSCutCode, thecutinfo.NewIBP);
                                _cutFBP.Add(thecutinfo.PIMSCutCode, thecutinfo.NewFBP);
                                _cutIsPureComp.Add(thecutinfo.PIMSCutCode, thecutinfo.IsPureComponent);
                                if (!string.IsNullOrEmpty(thecutinfo.TemperatureUnit))
                                {
                                    // There is a single unit for all cuts, and the last non-empty
                                    // unit seen wins. The IBP and FBP values are stored as given
                                    // and are not converted.
                                    _cutTempUnit = thecutinfo.TemperatureUnit;
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// These properties return the live collections, so changes made by callers go straight
        /// into what Save writes.
        /// </summary>
        public List<string> PIMSCutCodes
        {
            get { return _cutCode; }
        }

        public Dictionary<string, string> PIMSCutdes
        {
            get { return _cutDesc; }
        }

        public Dictionary<string, string> CutTypes
        {
            get { return _cutType; }
        }

        public Dictionary<string, double> CutCurrentSITop
        {
            get { return _cutSItop; }
        }

        public Dictionary<string, double> CutCurrentSIBottom
        {
            get { return _cutSIbot; }
        }

        public Dictionary<string, double> CutNewIBP
        {
            get { return _cutIBP; }
        }
        public Dictionary<string, double> CutNewFBP
        {
            get { return _cutFBP; }
        }

        public Dictionary<string, bool> CutIsPureComponent
        {
            get { return _cutIsPureComp; }
        }

        public string CutTempUnit
        {
            get { return _cutTempUnit; }
        }

        /// <summary>
        /// This method writes one entire save record to the output stream.
        /// No text headers should be output, only the raw data, in binary format.
        /// </summary>
        /// <param name="saveStream">open output stream</param>
        /// <param name="dver">the saveLoad version for the currently open file</param>
        public void Save(Stream saveStream, double dver = -1.0)
        {
            // Create a binary writer on the stream.
            BinaryWriter writer = new BinaryWriter(saveStream);

            // Write a version number as the first data, so the Restore methods can
            // know what to expect:
            writer.Write(_internalVersion);
            // Flushes before the rest is written. The writer is never disposed, so the caller's
            // stream stays open.
            writer.Flush();

            // Write the component list
            writer.Write(_cutCode.Count());
            // Order here is the format: the code list, then description, type, SI top and SI
            // bottom as count plus key/value pairs, then the temperature unit. Restore must read
            // in exactly this sequence.
            for (int indx = 0; indx < _cutCode.Count(); ++indx)
            {
                writer.Write(_cutCode[indx]);
            }

            // Write the desc
            writer.Write(_cutDesc.Count());
            for (int indx = 0; indx < _cutDesc.Count(); ++indx)
            {
                writer.Write(_cutDesc.ElementAt(indx).Key);
                writer.Write(_cutDesc.ElementAt(indx).Value);
            }

            // Write the type
            writer.Write(_cutType.Count());
            for (int indx = 0; indx < _cutType.Count(); ++indx)
            {
                writer.Write(_cutType.ElementAt(indx).Key);
                writer.Write(_cutType.ElementAt(indx).Value);
            }

            // Write the SI top
            writer.Write(_cutSItop.Count());
            for (int indx = 0; indx < _cutSItop.Count(); ++indx)
            {
                writer.Write(_cutSItop.ElementAt(indx).Key);
                writer.Write(_cutSItop.ElementAt(indx).Value);
            }

            // Write the SI BOT
            writer.Write(_cutSIbot.Count());
            for (int indx = 0; indx < _cutSIbot.Count(); ++indx)
            {
                writer.Write(_cutSIbot.ElementAt(indx).Key);
                writer.Write(_cutSIbot.ElementAt(indx).Value);
            }
            // IBP, FBP and the pure-component flags are not written. After a restore they stay
            // empty unless GetDefaultCalibTowerConfig is run again.
            writer.Flush();
            // Added in version 2. Restore reads it only when the stored version is greater than 1.
            writer.Write(_cutTempUnit);
            writer.Flush();
        }

        /// <summary>
        /// This method reads one entire save record from the input stream
        /// (which must be an opened and readable stream).  The reader must be
        /// kept in sync with the writer at all times, and should read
        /// the corresponding bytes of data written by the Save method.
        /// </summary>
        /// <param name="saveStream">open input stream</param>
        public void Restore(Stream saveStream)
        {
            // Create a binary reader on the stream.
            BinaryReader reader = new BinaryReader(saveStream);

            // Read the version number worth of data first
            int version = reader.ReadInt32();

            // Read the components in the list
            int size = reader.ReadInt32();
            for (int i = 0; i < size; i++)
            {
                string thecode = reader.ReadString();
                // Merges into the current contents rather than replacing them. Entries that are
                // already present keep their old values, and the stored values are dropped.
                if (!_cutCode.Contains(thecode))
                {
                    _cutCode.Add(thecode);
                }
            }

            // Read the CutDesc
            size = reader.ReadInt32();
            for (int i = 0; i < size; i++)
            {
                string thekey = reader.ReadString();
                string thevalue = reader.ReadString();
                if (!_cutDesc.ContainsKey(thekey))
                {
                    _cutDesc.Add(thekey, thevalue);
                }
            }

            // Read the DataType
            size = reader.ReadInt32();
            for (int i = 0; i < size; i++)
            {
                string thekey = reader.ReadString();
                string thevalue = reader.ReadString();
                if (!_cutType.ContainsKey(thekey))
                {
                    _cutType.Add(thekey, thevalue);
                }
            }

            // Read the SI top
            size = reader.ReadInt32();
            for (int i = 0; i < size; i++)
            {
                string thekey = reader.ReadString();
                double thevalue = reader.ReadDouble();
                if (!_cutSItop.ContainsKey(thekey))
                {
                    _cutSItop.Add(thekey, thevalue);
                }
            }

            // Read the SI bottom
            size = reader.ReadInt32();
            for (int i = 0; i < size; i++)
            {
                string thekey = reader.ReadString();
                double thevalue = reader.ReadDouble();
                if (!_cutSIbot.ContainsKey(thekey))
                {
                    _cutSIbot.Add(thekey, thevalue);
                }
            }

            // Version 1 records end before the unit, so the default "C" is kept for them.
            if (version > 1)
            {
                _cutTempUnit = reader.ReadString();
            }
        }

        /// <summary>
        /// Method to return the underlying IDD id for this object.
        /// </summary>
        /// <returns>a GUID with the underlying id for this object.</returns>
        public Guid uuid
        {
            // This is the per-instance id. It is not restored from the file.
            get { return _ident; }
        }
  }
}
