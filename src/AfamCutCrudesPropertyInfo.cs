/*
 * Holds one property mapping: a code, a description, a property name, an optional property
 * instance tied to a case, formula flags, first-cut data, a source flag and a formula-use setting,
 * and writes it to or reads it from a binary stream. The case passed to a constructor is kept and
 * is used to build property instances, both when copying and when Restore rebuilds one. Save
 * writes a version header, the strings, an optional nested property-instance record and the
 * trailing fields, and dver chooses an older layout. Restore reads in the same order and, for
 * records without a stored property name, builds one from the saved name string.
 */
using System;
using System.IO;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// This class defines a class used to save the Property information for the cutting process
    /// </summary>
    /// <remarks>
    /// This class stores the information needed by ACA to processs the properties
    /// </remarks>
    internal class AfamCutCrudesPropertyInfo : IAfamCutCrudesPropertyInfo
    {
        public const double FEMPTY = -32767; //0x8001
        /// <summary>
        /// Define an internal version number for Save and Restore applications. Every time a change is made that is incompatible
        /// with a prior Save file, this number should be updated so that the Restore method knows how to handle the data.
        /// </summary>
        private const int _internalVersion = 5;

        /// <summary>
        /// A new Guid is made for each instance and is not saved or copied.
        /// </summary>
        private System.Guid _ident = System.Guid.NewGuid();

        /// <summary>
        /// Starts with no property instance and with Nuetral formula use. The case is kept so that
        /// Restore can build an instance for it later.
        /// </summary>
        public AfamCutCrudesPropertyInfo(AfamCase thisCase)
        {
            _pIMSPropertyCode = String.Empty;
            _pIMSPropertyDesc = String.Empty;
            _assayManagerPropName = String.Empty;
            _assayManagerPropInstance = null;
            _isFormulaUsedInPIMS = true;
            _isFormulaPreserved = false;
            _firstCutData = String.Empty;
            _isFromPIMS = true;
            _case = thisCase;

            _formulaUseType = AFAMCutCrudesPropertyExcelFormulaUseType.Nuetral;
        }

        /// <summary>
        /// The instance is rebuilt for thisCase from the source's property name, and then its unit
        /// value, method and parameter are copied, so the copy is tied to thisCase and not to the
        /// source's case.
        /// </summary>
        public AfamCutCrudesPropertyInfo(AfamCase thisCase, AfamCutCrudesPropertyInfo other)
        {
            _pIMSPropertyCode = other._pIMSPropertyCode;
            _pIMSPropertyDesc = other._pIMSPropertyDesc;
            _assayManagerPropName = other._assayManagerPropName;
            if (other._assayManagerPropInstance != null)
            {
                _assayManagerPropInstance = new AfamPropertyInstance(thisCase, other._assayManagerPropInstance.Property.Name);
                // A null unit value in the source leaves the new instance's unit value as the new
                // instance set it.
                if(other._assayManagerPropInstance.UnitValue!=null)
                    _assayManagerPropInstance.UnitValue = other._assayManagerPropInstance.UnitValue;
                _assayManagerPropInstance.Method = other._assayManagerPropInstance.Method;

                // Parameter values are copied only for a parameter that exists and is not an ID
                // value. Int, real and bool values go through ValueSI and strings through
                // StringValue; any other type copies no value. The parameter unit value is copied
                // only inside this branch.
                if (other._assayManagerPropInstance.Parameter != null && other._assayManagerPropInstance.Parameter.VType != AfamValueType.VTYPE_IDVALUE)
                {
                    switch (other._assayManagerPropInstance.Parameter.VType)
                    {
                        case AfamValueType.VTYPE_INTVALUE:
                        case AfamValueType.VTYPE_REALVALUE:
                        case AfamValueType.VTYPE_BOOLVALUE:
                            _assayManagerPropInstance.Parameter.ValueSI = other._assayManagerPropInstance.Parameter.ValueSI;
                            break;
                        case AfamValueType.VTYPE_STRVALUE:
                            _assayManagerPropInstance.Parameter.StringValue = other._assayManagerPropInstance.Parameter.StringValue;
                            break;
                    }

                    if(other._assayManagerPropInstance.ParameterUnitValue!=null)
                        _assayManagerPropInstance.ParameterUnitValue = other._assayManagerPropInstance.ParameterUnitValue;
                }
            }
            _isFormulaUsedInPIMS = other._isFormulaUsedInPIMS;
            _isFormulaPreserved = other._isFormulaPreserved;
            _firstCutData = other._firstCutData;
            _isFromPIMS = other._isFromPIMS;
            _case = thisCase;
            _formulaUseType = other._formulaUseType;
        }

        /// <summary>
        /// Serialize the contents of this object to the specified stream
        /// </summary>
        /// <param name="saveStream">The stream for writing.</param>
        public void Save(Stream saveStream, double dver = -1.0)
        {
            // The writer is not disposed, so the nested instance record and the caller can keep
            // writing to the same stream.
            BinaryWriter binaryWriter = new BinaryWriter(saveStream);
            int headerVersion = _internalVersion;
            // For example, dver 34.5 gives header 4, dver 20 gives 3, and the default -1 keeps 5.
            // Restore uses the header to know which of the optional items below are present.
            if (dver >= 0 && dver < 35f)
                headerVersion = 4;
            if (dver >= 0 && dver < 34f)
                headerVersion = 3;
            binaryWriter.Write(headerVersion);
            if (!String.IsNullOrEmpty(_pIMSPropertyCode))
            {
                binaryWriter.Write(_pIMSPropertyCode);
            }
            else
            {
                binaryWriter.Write("");
            }

            if (!String.IsNullOrEmpty(_pIMSPropertyDesc))
            {
                binaryWriter.Write(_pIMSPropertyDesc);
            }
            else
            {
                binaryWriter.Write("");
            }

            // Null and empty names are both written as an empty string, because BinaryWriter.Write
            // throws on a null string.
            if (_assayManagerPropName != null && _assayManagerPropName != "")
            {
                binaryWriter.Write(_assayManagerPropName);
            }
            else
            {
                binaryWriter.Write("");
            }
            binaryWriter.Flush();

            // A true flag is followed by an optional formula flag, an optional property name and
            // the instance's own record. The instance must have a non-null Property; otherwise
            // only false is written and Restore sets the instance to null.
            if (_assayManagerPropInstance != null && _assayManagerPropInstance.Property != null)
            {
                binaryWriter.Write(true);

                // The formula flag is present from header 4 and the property name from header 5,
                // matching the two dver thresholds above.
                if (dver >= 34f || dver < 0)
                {
                    if (_assayManagerPropInstance.Property.IsFormula)
                    {
                        binaryWriter.Write(true);
                    }
                    else
                    {
                        binaryWriter.Write(false);
                    }
                }
                if (dver >= 35f || dver < 0)
                {
                    binaryWriter.Write(_assayManagerPropInstance.Property.Name);
                }
                // The instance writes its own record at this point, so its bytes sit between the
                // property name and the trailing fields.
                _assayManagerPropInstance.Save(saveStream, dver);
            }
            else
            {
                binaryWriter.Write(false);
            }

            binaryWriter.Write(_isFormulaUsedInPIMS);
            binaryWriter.Write(_isFormulaPreserved);
            if (!String.IsNullOrEmpty(_firstCutData))
            {
                binaryWriter.Write(_firstCutData);
            }
            else
            {
                binaryWriter.Write("");
            }
            binaryWriter.Write(_isFromPIMS);
            binaryWriter.Flush();

            // The formula-use setting is stored as an int: Nuetral is 0, Include is 1 and any
            // other value is 2, which Restore reads back as Exclude.
            int index = -1;
            if (_formulaUseType == AFAMCutCrudesPropertyExcelFormulaUseType.Nuetral)
                index = 0;
            else if (_formulaUseType == AFAMCutCrudesPropertyExcelFormulaUseType.Include)
                index = 1;
            else
                index = 2;

            binaryWriter.Write(index);
            binaryWriter.Flush();
        }

        /// <summary>
        /// Restore from the specified stream
        /// </summary>
        /// <param name="saveStream">The stream for reading.</param>
        public void Restore(Stream saveStream)
        {
            // The reader is not disposed, so the nested instance record can be read from the same
            // stream afterwards.
            BinaryReader binaryReader = new BinaryReader(saveStream);

            //Read this class' internal file version number
            int fileVersion = binaryReader.ReadInt32();

            _pIMSPropertyCode = binaryReader.ReadString();
            _pIMSPropertyDesc = binaryReader.ReadString();
            _assayManagerPropName = binaryReader.ReadString();

            bool assayManagerPropInstanceExist = binaryReader.ReadBoolean();

            // Stays empty for records below header 5, so the instance is then built from the name
            // derived from _assayManagerPropName.
            string propID = "";
            if (assayManagerPropInstanceExist)
            {
                bool IsFormula = false;
                if (fileVersion > 3)
                    IsFormula = binaryReader.ReadBoolean(); //need this for backward compatible with incorrect data in V9.2.1v207 migration
                if (fileVersion > 4)
                {
                    propID = binaryReader.ReadString();//proper data for >=35
                }

                // Splitting on space, @ and - breaks the name into parts. For example,
                // "Distillation Mass @ Pct" gives Distillation, Mass, two empty strings and Pct.
                char[] splitter = { ' ', '@', '-' };
                string[] propNameStruc = _assayManagerPropName.Split(splitter);//_assayManagerPropName could be "Distillation Mass @ Pct" or other name

                // Distillation names are rebuilt from their parts: Vol or else Mass, then @ Temp
                // or else @ X Pct. Tracing the split above, with no Vol and no Temp, gives
                // "Distillation Mass @ X Pct".
                if (propNameStruc[0] == "Distillation")
                {
                    if (propNameStruc.Contains("Vol"))
                        propNameStruc[0] = propNameStruc[0] + " Vol";
                    else
                        propNameStruc[0] = propNameStruc[0] + " Mass";
                    if (propNameStruc.Contains("Temp"))
                        propNameStruc[0] = propNameStruc[0] + " @ Temp";
                    else
                        propNameStruc[0] = propNameStruc[0] + " @ X Pct";
                }

                // A name whose first part is Watson and whose parts include K maps to "Watson K".
                if (propNameStruc[0] == "Watson" && propNameStruc.Contains("K"))
                {
                    propNameStruc[0] = "Watson K";
                }

                // For these group names containing -, the second part is joined to the first with
                // -, and any further parts are dropped, so "Arom-A B" gives "Arom-A". Contains
                // finds - anywhere in the name, so "Arom A-B" also gives "Arom-A".
                if (propNameStruc[0] == "Arom" || propNameStruc[0] == "Naphthenes" ||
                    propNameStruc[0] == "HydroArom" || propNameStruc[0] == "NeutralNitrogen" || propNameStruc[0] == "BasicNitrogenRing" || propNameStruc[0] == "Thiophenes")
                {
                    if (_assayManagerPropName.Contains("-"))
                    {
                        propNameStruc[0] = propNameStruc[0]+ "-";
                        propNameStruc[0] = propNameStruc[0] + propNameStruc[1];
                    }
                }

                // A formula flag, read from header 4 onward, overrides all the parsing above and
                // uses the stored name whole.
                if (IsFormula)
                {
                    propNameStruc[0] = _assayManagerPropName;
                }


                // A stored property name, present from header 5, takes priority over the derived
                // name.
                if (!String.IsNullOrEmpty(propID))
                {
                    _assayManagerPropInstance = new AfamPropertyInstance(_case, propID);
                }
                else
                {
                    _assayManagerPropInstance = new AfamPropertyInstance(_case, propNameStruc[0]);
                }

                // The instance reads its own record next, and this must happen before the trailing
                // fields below are read.
                _assayManagerPropInstance.Restore(saveStream);
            }
            else
            {
                _assayManagerPropInstance = null;
            }
            // These trailing fields are present at every header version.
            _isFormulaUsedInPIMS = binaryReader.ReadBoolean();
            _isFormulaPreserved = binaryReader.ReadBoolean();
            _firstCutData = binaryReader.ReadString();

            // Fields absent from older headers keep their current values, which on a new object
            // are true for _isFromPIMS below header 2 and Nuetral formula use below header 3.
            if (fileVersion > 1)
                _isFromPIMS = binaryReader.ReadBoolean();

            if (fileVersion > 2)
            {
                int index = binaryReader.ReadInt32();
                if (index == 0)
                    _formulaUseType = AFAMCutCrudesPropertyExcelFormulaUseType.Nuetral;
                else if (index == 1)
                    _formulaUseType = AFAMCutCrudesPropertyExcelFormulaUseType.Include;
                else
                    _formulaUseType = AFAMCutCrudesPropertyExcelFormulaUseType.Exclude;
            }
        }

        public System.Guid uuid
        {
            get { return _ident; }
        }

        protected string _pIMSPropertyCode;
        protected string _pIMSPropertyDesc;
        protected string _assayManagerPropName;
        protected IAfamPropertyInstance _assayManagerPropInstance;
        protected bool _isFormulaUsedInPIMS;
        protected bool _isFormulaPreserved;
        protected string _firstCutData;
        protected bool _isFromPIMS;
        /// <summary>
        /// Case used to build property instances in Restore. The copy constructor stores thisCase
        /// here, not the source's case.
        /// </summary>
        protected AfamCase _case;
        protected AFAMCutCrudesPropertyExcelFormulaUseType _formulaUseType;

        public string PIMSPropertyCode
        {
            get
            {
                return _pIMSPropertyCode;
            }
            set
            {
                _pIMSPropertyCode = value;
            }
        }
        public string PIMSPropertyDesc
        {
            get
            {
                return _pIMSPropertyDesc;
            }
            set
            {
                _pIMSPropertyDesc = value;
            }
        }
        public string AssayManagerPropName
        {
            get
            {
                return _assayManagerPropName;
            }
            set
            {
                _assayManagerPropName = value;
            }
        }
        /// <summary>
        /// The setter stores the given instance as it is. Save writes the instance only when its
        /// Property is non-null.
        /// </summary>
        public IAfamPropertyInstance AssayManagerPropInstance
        {
            get
            {
                return _assayManagerPropInstance;
            }
            set
            {
                _assayManagerPropInstance = value;
            }
        }

        public bool IsFormulaUsedInPIMS
        {
            get
            {
                return _isFormulaUsedInPIMS;
            }
            set
            {
                _isFormulaUsedInPIMS = value;
            }
        }
        public bool IsFormulaPreserved
        {
            get
            {
                return _isFormulaPreserved;
            }
            set
            {
                _isFormulaPreserved = value;
            }
        }
        public string FirstCutData 
        {
            get
            {
                return _firstCutData;
            }
            set
            {
                _firstCutData = value;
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
        /// <summary>
        /// Saved as the int index shown in Save. An unlisted value is restored as Exclude.
        /// </summary>
        public AFAMCutCrudesPropertyExcelFormulaUseType ExcelFormulaUseType
        {
            get
            {
                return _formulaUseType;
            }
            set
            {
                _formulaUseType = value;
            }
        }
    }
}
