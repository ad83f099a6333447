using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    public partial class AFAMCutCrudesSCDCalibTowerInput : IAfamCutCrudesSCDCalibTowerInput
    {
        /// <summary>
        /// Constructs the internal version for this file. Always set this to
        /// one higher (when you add a member) than the last save list data
        /// member.  This number is substituted into the first data item (an
        /// integer) saved onto the output stream when saving this data.
        /// </summary>
        private const int _internalVersion = 1;

        // Pointer to Case data
        AfamCase _case;
        /// <summary>
        /// A concrete cast is stored. Every GetDefault method dereferences it, so those methods
        /// throw on an object built with the parameterless constructor.
        /// </summary>
        AFAMCutCrudesSCDCalibTowerConfg _towerconfg;

        // Light Stream
        AfamPropertiesForCutsTable _lightStreamInput;
        /// <summary>
        /// Each get returns a new copy, so editing the returned list does not change the stored
        /// array.
        /// </summary>
        public List<string> LightProdGCList
        {
            // _LightProdGClist is an array, so call to ToList<string>() is needed to convert it to list<string>
            get { return _LightProdGClist.ToList<string>(); }
        }

        public List<string> LightProdGCListDefault
        {
            // _LightProdGClistDefault is an array, so call to ToList<string>() is needed to convert it to list<string>
            get { return _LightProdGClistDefault.ToList<string>(); }
        }

        /// <summary>
        /// GetDefaultGC adds one MassComposition property for each name here, in this order.
        /// Reordering the names changes the property order of new tables.
        /// </summary>
        private string[] _LightProdGClist = new string[] {"METHANE", "ETHANE", "ETHYLENE", "ETHANOL", "PROPANE",
            "PROPYLENE", "N-BUTANE", "ISOBUTANE", "1-BUTENE", "CIS-2-BUTENE", "ISOBUTYLENE", "TRANS-2-BUTENE",
            "1,3-BUTADIENE", "N-PENTANE", "ISOPENTANE", "2,2-DIMETHYL-PROPANE", "CYCLOPENTANE", "1-PENTENE", "2-METHYL-1-BUTENE",
            "2-METHYL-2-BUTENE", "3-METHYL-1-BUTENE", "CIS-2-PENTENE", "TRANS-2-PENTENE", "METHYL-TERT-BUTYL-ETHER", "2-METHYL-1,3-BUTADIENE",
            "CYCLOPENTENE", "N-HEXANE", "2-METHYL-PENTANE", "2,2-DIMETHYL-BUTANE", "2,3-DIMETHYL-BUTANE", "3-METHYL-PENTANE",
            "CYCLOHEXANE", "METHYLCYCLOPENTANE", "BENZENE", "1-HEXENE", "3,3-DIMETHYL-1-BUTENE", "TERT-BUTYL-ETHYL-ETHER", "N-HEPTANE", 
            "2-METHYLHEXANE", "2,2-DIMETHYLPENTANE", "2,3-DIMETHYLPENTANE", "2,4-DIMETHYLPENTANE", "3,3-DIMETHYLPENTANE", "2,2,3-TRIMETHYLBUTANE", 
            "3-ETHYLPENTANE", "3-METHYLHEXANE", "METHYLCYCLOHEXANE", "ETHYLCYCLOPENTANE", "1,1-DIMETHYLCYCLOPENTANE", "CIS-1,2-DIMETHYLCYCLOPENTANE",
            "TRANS-1,2-DIMETHYLCYCLOPENTANE", "CIS-1,3-DIMETHYLCYCLOPENTANE", "TRANS-1,3-DIMETHYLCYCLOPENTANE", "CYCLOHEPTANE", "TOLUENE",
            "CARBON-MONOXIDE", "CARBON-DIOXIDE", "HYDROGEN", "WATER", "HYDROGEN-SULFIDE", "NITROGEN", "AMMONIA", "OXYGEN"};

        /// <summary>
        /// This array is not used by any method in this class except its accessor.
        /// </summary>
        private string[] _LightProdGClistDefault = new string[] {"METHANE", "ETHANE", "PROPANE",
			"ISOBUTANE", "N-BUTANE", "ISOPENTANE"};

        // Heavy Ends
        AfamPropertiesForCutsTable _heavyStreamInput;

        private Guid _ident = Guid.NewGuid();

        /// <summary>
        /// This is the same sentinel as the OGS temperatures in the configuration. It is passed to
        /// SetValueSI when a cut has no IBP or FBP.
        /// </summary>
        private static double FEMPTY = -32767.0;

        /// <summary>
        /// Converts a temperature in the configuration's CutTempUnit to SI (degrees C) through the
        /// unit table. FEMPTY is kept as it is, and a unit the table does not know is taken as C.
        /// </summary>
        private double ToSITemperature(double value)
        {
            IAfamUnitValue unit = AfamUnitTable.GetTable().FindDimension("Temperature").FindValue(_towerconfg.CutTempUnit);
            if ((value == FEMPTY) || (unit == null))
            {
                return value;
            }
            return unit.ConvertToSI(value);
        }

        /// <summary>
        /// Class to store input data values and associated info.
        /// </summary>
        public AFAMCutCrudesSCDCalibTowerInput()
        {
            // Both tables stay null here, so Save, Restore and the GetDefault methods throw with a
            // NullReferenceException until the tables are assigned through the properties.
            _lightStreamInput = null;
            _heavyStreamInput = null;
        }

        /// <summary>
        /// Class to store input data values and associated info.
        /// </summary>
        /// <param name="afamcase">reference to Case data object</param>
        /// <param name="towerconfg">the tower calibration configuration</param>
        public AFAMCutCrudesSCDCalibTowerInput(IAfamCase afamcase, IAfamCutCrudesSCDCalibTowerConfg towerconfg)
        {
            _case = (AfamCase)afamcase;
            _towerconfg = (AFAMCutCrudesSCDCalibTowerConfg)towerconfg;

            // The two tables share one placeholder assay built on the case. It is used only to
            // construct the tables.
            IAfamAssayDescription assayDes = new AfamAssayDescription(_case);
            IAfamAssay crudeAssay = new AfamAssay("Dummy", _case, (AfamAssayDescription)assayDes);

            _lightStreamInput = new AfamPropertiesForCutsTable(_case, (AfamAssay)crudeAssay);
            _heavyStreamInput = new AfamPropertiesForCutsTable(_case, (AfamAssay)crudeAssay);

            // Fill in the default input data from the tower configuration
            //
            InitializeInputData();
        }

        /// <summary>
        /// Generate the default light and heavy stream input data
        /// from the tower configuration.
        /// </summary>
        public bool InitializeInputData()
        {
            // Its result is discarded, which is harmless only because GetDefaultGC always returns
            // true.
            GetDefaultGC();
            return GetDefaultDistillation();
        }

        /// <summary>
        /// Create the distillation property list and the cuts of the
        /// heavy stream input table from the tower configuration.
        /// </summary>
        public bool GetDefaultDistillation()
        {
            // This is never set to false, so the method always returns true unless a call throws.
            bool status = true;
            // Properties are only added, never cleared, so calling this twice duplicates every
            // property and every cut.
            IAfamPropertyInstanceList heavystreamlist = _heavyStreamInput.Properties;

            // Initial set of properties and parameters
            double param;
            // The TBP points are 1, 5, 10, 30, 50, 70, 90, 95 and 99 percent. The list order
            // follows the order of the calls.
            heavystreamlist.CreatePropertyInstance("MassFlow");
            param = 1.0;
            heavystreamlist.CreatePropertyInstance("Distillation Mass @ X Pct", "TBP").Parameter.SetValueSI(param);
            param = 5.0;
            heavystreamlist.CreatePropertyInstance("Distillation Mass @ X Pct", "TBP").Parameter.SetValueSI(param);
            param = 10.0;
            heavystreamlist.CreatePropertyInstance("Distillation Mass @ X Pct", "TBP").Parameter.SetValueSI(param);
            param = 30.0;
            heavystreamlist.CreatePropertyInstance("Distillation Mass @ X Pct", "TBP").Parameter.SetValueSI(param);
            param = 50.0;
            heavystreamlist.CreatePropertyInstance("Distillation Mass @ X Pct", "TBP").Parameter.SetValueSI(param);
            param = 70.0;
            heavystreamlist.CreatePropertyInstance("Distillation Mass @ X Pct", "TBP").Parameter.SetValueSI(param);
            param = 90.0;
            heavystreamlist.CreatePropertyInstance("Distillation Mass @ X Pct", "TBP").Parameter.SetValueSI(param);
            param = 95.0;
            heavystreamlist.CreatePropertyInstance("Distillation Mass @ X Pct", "TBP").Parameter.SetValueSI(param);
            param = 99.0;
            heavystreamlist.CreatePropertyInstance("Distillation Mass @ X Pct", "TBP").Parameter.SetValueSI(param);

            IAfamCutSet dataset;
            dataset = _heavyStreamInput.Cuts;
            // The cuts follow the order of the configuration's code list. Pure components are left
            // out, and a missing IBP or FBP becomes FEMPTY.
            for (int indx = 0; indx < _towerconfg.PIMSCutCodes.Count<string>(); ++indx)
            {
                string thecutname = _towerconfg.PIMSCutCodes[indx];
                bool isPureComponent = false;
                if (_towerconfg.CutIsPureComponent.ContainsKey(thecutname))
                {
                    isPureComponent = _towerconfg.CutIsPureComponent[thecutname];
                }

                if (isPureComponent == false)
                {
                    double lowertemppoint = FEMPTY;
                    if (_towerconfg.CutNewIBP.ContainsKey(thecutname))
                    {
                        lowertemppoint = _towerconfg.CutNewIBP[thecutname];
                    }

                    double uppertemppoint = FEMPTY;
                    if (_towerconfg.CutNewFBP.ContainsKey(thecutname))
                    {
                        uppertemppoint = _towerconfg.CutNewFBP[thecutname];
                    }
                    IAfamCutDescription newCut = dataset.CreateCut();
                    newCut.Name = thecutname;
                    // The values are converted from the configuration's CutTempUnit to SI before
                    // they are set.
                    newCut.LowerTemperature.SetValueSI(ToSITemperature(lowertemppoint));
                    newCut.UpperTemperature.SetValueSI(ToSITemperature(uppertemppoint));
                }
            }
            return status;
        }

        /// <summary>
        /// Create the GC property list and the cuts of the
        /// light stream input table from the tower configuration.
        /// </summary>
        public bool GetDefaultGC()
        {
            bool status = true;

            IAfamPropertyInstanceList lightstreamlist = _lightStreamInput.Properties;

            // Initial set of properties and parameters
            lightstreamlist.CreatePropertyInstance("MassFlow");
            foreach (string compname in _LightProdGClist)
            {
                lightstreamlist.CreatePropertyInstance("MassComposition").Parameter.StringValue = compname;
            }

            // Second, get the stream cut point data.
            IAfamCutSet dataset;
            dataset = _lightStreamInput.Cuts;
            // A 250 C cutoff is converted to the configuration unit so that it can be compared
            // with the unconverted FBP values: 250 C becomes 482 F or 523.15 K. Any unit other
            // than "F" or "K" is treated as C.
            double Tlimit = 250.0;
            const string Funit = "F";
            const string Kunit = "K";
            if (_towerconfg.CutTempUnit.Equals(Funit))
            {
                Tlimit = Tlimit * 9.0 / 5.0 + 32.0;
            }
            else if (_towerconfg.CutTempUnit.Equals(Kunit))
            {
                Tlimit = Tlimit + 273.15;
            }

            for (int indx = 0; indx < _towerconfg.PIMSCutCodes.Count<string>(); ++indx)
            {
                string thecutname = _towerconfg.PIMSCutCodes[indx];

                bool isPureComponent = false;
                if (_towerconfg.CutIsPureComponent.ContainsKey(thecutname))
                {
                    isPureComponent = _towerconfg.CutIsPureComponent[thecutname];
                }
                if (isPureComponent == false)
                {
                    double lowertemppoint = FEMPTY;
                    if (_towerconfg.CutNewIBP.ContainsKey(thecutname))
                    {
                        lowertemppoint = _towerconfg.CutNewIBP[thecutname];
                    }

                    double uppertemppoint = FEMPTY;
                    if (_towerconfg.CutNewFBP.ContainsKey(thecutname))
                    {
                        uppertemppoint = _towerconfg.CutNewFBP[thecutname];
                    }

                    // Heavier cuts are left out of the light table. A missing FBP stays at FEMPTY,
                    // which is below the limit, so that cut is kept.
                    if (uppertemppoint > Tlimit)
                    {
                        continue;
                    }

                    IAfamCutDescription newCut = dataset.CreateCut();
                    newCut.Name = thecutname;
                    newCut.LowerTemperature.SetValueSI(ToSITemperature(lowertemppoint));
                    newCut.UpperTemperature.SetValueSI(ToSITemperature(uppertemppoint));
                }
            }
            return status;
        }

        /// <summary>
        /// This method writes one entire save record to the output stream saveStream.
        /// </summary>
        /// <param name="saveStream">This open output stream must at least be writable</param>
        /// <param name="dver">the saveLoad version for the currently open file</param>
        public void Save(Stream saveStream, double dver = -1.0)
        {
            // Create a binary writer on the stream.
            BinaryWriter bw = new BinaryWriter(saveStream);

            // Write a version number as the first data, so the Restore methods can
            // know what to expect:
            bw.Write(_internalVersion);
            // Flushes the version before the tables write directly to the same stream, so the
            // bytes stay in order.
            bw.Flush();
            // The light table is written first and then the heavy one. Restore reads them in the
            // same order.
            _lightStreamInput.Save(saveStream, dver);
            _heavyStreamInput.Save(saveStream, dver);
            bw.Flush();
        }

        /// <summary>
        /// This method reads one entire save record from the input stream saveStream
        /// (which must be an opened and readable stream).
        /// </summary>
        /// <param name="saveStream">This open input stream must at least be readable</param>
        public void Restore(Stream saveStream)
        {
            // Create a binary reader on the stream.
            BinaryReader br = new BinaryReader(saveStream);
            // Read the version number worth of data first
            br.ReadInt32();

            // The version is read but not checked. Both tables restore from the raw stream right
            // after it.
            _lightStreamInput.Restore(saveStream);
            _heavyStreamInput.Restore(saveStream);
        }

        /// <summary>
        /// Accessor to method to return the full light stream input.
        /// </summary>
        /// <returns>the full input object for the light stream input table</returns>
        public IAfamPropertiesForCutsTable LightStreamInput
        {
            get { return _lightStreamInput; }
            // The cast throws for any other implementation of the interface.
            set { _lightStreamInput = (AfamPropertiesForCutsTable)value; }
        }

        /// <summary>
        /// Accessor to method to return the full heavy stream input.
        /// </summary>
        /// <returns>the full input object for the heavy stream input table</returns>
        public IAfamPropertiesForCutsTable HeavyStreamInput
        {
            get { return _heavyStreamInput; }
            set { _heavyStreamInput = (AfamPropertiesForCutsTable)value; }
        }

        /// <summary>
        /// Method to return the underlying IDD id for this object.
        /// </summary>
        /// <returns>a GUID with the underlying id for this object.</returns>
        public Guid uuid
        {
            get { return _ident; }
        }
    }
}
