/*
 * Records a request for one property value, tagged with the kind of description item it supplies.
 * The request is either for the whole crude or for a cut between a lower and an upper temperature.
 * The constructors choose the shape: empty, a named property for the whole crude, or a named
 * property with bounds given in a unit. Save writes a versioned binary record: a one-letter code
 * for the item type, then a flag before each optional part followed by that part's nested record.
 * Restore reads the same layout back and rebuilds bounds and property against the case given at
 * construction.
 */
using BelneLia.TorroRex.Infrastructure;
using System.IO;

namespace BelneLia.TorroRex.AfamData
{
    internal class AfamCutProperty : IAfamCutProperty
    {
        // internal version 2 adds the description item type
        private const int _internalVersion = 2;
        /// <summary>
        /// Binds every temperature value and property instance this object builds, including those
        /// rebuilt by Restore.
        /// </summary>
        private AfamCase _case;
        private bool _isWholeCrude;
        private AfamDescriptionItemType _descriptionItem;
        private AfamPropertyInstance _property;
        private AfamPropertyValue _lowerTemperature;
        private AfamPropertyValue _upperTemperature;
        private string _name;
        /// <summary>
        /// Empty whole-crude request with no property, for Restore to fill from a stream.
        /// </summary>
        public AfamCutProperty(AfamCase myCase)
        {
            _case = myCase;
            _isWholeCrude = true;
            _lowerTemperature = null;
            _upperTemperature = null;
            _property = null;
            _name = null;
        }
        public AfamCutProperty(AfamCase myCase, string propertyName, string name)
        {
            _case = myCase;
            _isWholeCrude = true;
            _lowerTemperature = null;
            _upperTemperature = null;
            _property = new AfamPropertyInstance(_case, propertyName);
            _name = name;
        }
        /// <summary>
        /// Both bounds use the Temperature property and are set from the given numbers in unit, so
        /// 350 and 450 become a cut from 350 to 450 in that unit.
        /// </summary>
        public AfamCutProperty(AfamCase myCase, string propertyName, string cutName, double lowerTemperature, double upperTemperature, IAfamUnitValue unit)
        {
            _case = myCase;
            _isWholeCrude = false;
            IAfamProperty temp = AfamPropertyList.GetTable().Find("Temperature");
            _lowerTemperature = new AfamPropertyValue(temp, _case);
            _lowerTemperature.SetValueInUnits(lowerTemperature, unit);
            _upperTemperature = new AfamPropertyValue(temp, _case);
            _upperTemperature.SetValueInUnits(upperTemperature, unit);
            _property = new AfamPropertyInstance(_case, propertyName);
            _name = cutName;
        }

        /// <summary>
        /// Reads through _property, so it needs an object built with a property name or restored
        /// with one.
        /// </summary>
        public string Description
        {
            get
            {
                return _property.Description;
            }
        }

        public string CutName { get { return _name; } set { _name = value; } }

        public bool WholeCrude
        { get { return _isWholeCrude; } }

        /// <summary>
        /// Any type other than Unknown counts as a description item.
        /// </summary>
        public bool IsDescriptionItem { get { if (_descriptionItem != AfamDescriptionItemType.Unknown) return true; else return false; } }

        public AfamDescriptionItemType DescriptionItem { get { return _descriptionItem; } set { _descriptionItem = value; } }
        public IAfamPropertyInstance Property
        {
            get { return _property; }
        }

        public IAfamPropertyValue LowerTemperature
        {
            get
            {
                return _lowerTemperature;
            }
        }

        public IAfamPropertyValue UpperTemperature
        {
            get
            {
                return _upperTemperature;
            }
        }

        /// <summary>
        /// Always writes _internalVersion 2, whatever dver is; dver is only passed on to the nested
        /// saves. A flag precedes each optional part so Restore knows whether a nested record
        /// follows.
        /// </summary>
        public void Save(Stream saveStream, double dver = -1)
        {
            BinaryWriter bin = new BinaryWriter(saveStream);
            bin.Write(_internalVersion);
            // Each item type maps to one letter that Restore maps back. Types with no case here,
            // Unknown among them, write X, which reads back as Unknown. Example: TBPCut writes C
            // and restores as TBPCut.
            switch (_descriptionItem)
            {
                case AfamDescriptionItemType.TBPStream1:
                    bin.Write("A");
                    break;
                case AfamDescriptionItemType.TBPStream2:
                    bin.Write("B");
                    break;
                case AfamDescriptionItemType.TBPCut:
                    bin.Write("C");
                    break;
                case AfamDescriptionItemType.Density:
                    bin.Write("D");
                    break;
                case AfamDescriptionItemType.LightCut:
                    bin.Write("L");
                    break;
                case AfamDescriptionItemType.LightStream2:
                    bin.Write("K");
                    break;
                case AfamDescriptionItemType.LightStream1:
                    bin.Write("N");
                    break;
                case AfamDescriptionItemType.MolecularWeight:
                    bin.Write("P");
                    break;
                case AfamDescriptionItemType.ReducedCrudeOilCut:
                    bin.Write("R");
                    break;
                case AfamDescriptionItemType.SulfurWeightPercent:
                    bin.Write("S");
                    break;
                case AfamDescriptionItemType.IP:
                    bin.Write("I");
                    break;
                case AfamDescriptionItemType.Miscellaneous:
                    bin.Write("Z");
                    break;
                case AfamDescriptionItemType.WindowCut:
                    bin.Write("W");
                    break;
                default:
                    bin.Write("X");
                    break;
            }
            bin.Write(_isWholeCrude);
            if (_lowerTemperature == null)
                bin.Write(false);
            else
            {
                bin.Write(true);
                // Flushed before the nested save, which writes to the stream itself, so the flag
                // bytes come first.
                bin.Flush();
                _lowerTemperature.Save(saveStream, dver);
            }
            if (_upperTemperature == null)
                bin.Write(false);
            else
            {
                bin.Write(true);
                bin.Flush();
                _upperTemperature.Save(saveStream, dver);
            }
            if (_property == null)
                bin.Write(false);
            else
            {
                bin.Write(true);
                // The property name precedes the instance's record so Restore can build the
                // instance before reading into it.
                bin.Write(_property.Property.Name);
                bin.Flush();
                _property.Save(saveStream, dver);
            }
            // A null name is written as an empty string, which Restore reads back as null.
            if (_name == null)
                bin.Write("");
            else
                bin.Write(_name);
        }

        /// <summary>
        /// Reads what Save writes. Records of version 1 or lower carry no item code, and version 0
        /// records end without a name.
        /// </summary>
        public void Restore(Stream saveStream)
        {
            BinaryReader bin = new BinaryReader(saveStream);
            int iversion = bin.ReadInt32();
            // Reset first, so a record without a code or with an unrecognised one leaves Unknown
            // rather than the previous value.
            _descriptionItem = AfamDescriptionItemType.Unknown;
            if (iversion > 1)
            {
                string tempAfamDescriptionItemType;
                tempAfamDescriptionItemType = bin.ReadString();
                switch (tempAfamDescriptionItemType)
                {
                    case "A":
                        _descriptionItem = AfamDescriptionItemType.TBPStream1;
                        break;
                    case "B":
                        _descriptionItem = AfamDescriptionItemType.TBPStream2;
                        break;
                    case "C":
                        _descriptionItem = AfamDescriptionItemType.TBPCut;
                        break;
                    case "D":
                        _descriptionItem = AfamDescriptionItemType.Density;
                        break;
                    case "L":
                        _descriptionItem = AfamDescriptionItemType.LightCut; break;
                    case "K":
                        _descriptionItem = AfamDescriptionItemType.LightStream2; break;
                    case "N":
                        _descriptionItem = AfamDescriptionItemType.LightStream1; break;
                    case "P":
                        _descriptionItem = AfamDescriptionItemType.MolecularWeight; break;
                    case "R":
                        _descriptionItem = AfamDescriptionItemType.ReducedCrudeOilCut; break;
                    case "S":
                        _descriptionItem = AfamDescriptionItemType.SulfurWeightPercent; break;
                    case "I":
                        _descriptionItem = AfamDescriptionItemType.IP; break;
                    case "Z":
                        _descriptionItem = AfamDescriptionItemType.Miscellaneous; break;
                    case "W":
                        _descriptionItem = AfamDescriptionItemType.WindowCut; break;
                    default:
                        break;
                }
            }
            _isWholeCrude = bin.ReadBoolean();

            // The Temperature property is looked up by the first bound that needs it and reused
            // for the second.
            IAfamProperty tempProp = null;
            if (bin.ReadBoolean())
            {
                if (tempProp == null)
                {
                    tempProp = AfamPropertyList.GetTable().Find("Temperature");
                }
                _lowerTemperature = new AfamPropertyValue(tempProp, _case);
                _lowerTemperature.Restore(saveStream);
            }
            else
                _lowerTemperature = null;
            if (bin.ReadBoolean())
            {
                if (tempProp == null)
                {
                    tempProp = AfamPropertyList.GetTable().Find("Temperature");
                }
                _upperTemperature = new AfamPropertyValue(tempProp, _case);
                _upperTemperature.Restore(saveStream);
            }
            else
                _upperTemperature = null;
            if (bin.ReadBoolean())
            {
                var propertyName = bin.ReadString();
                // The stored name passes through AfamProperty.FixupName before the instance is
                // built from it.
                propertyName = AfamProperty.FixupName(propertyName);
                _property = new AfamPropertyInstance(_case, propertyName);
                _property.Restore(saveStream);
            }
            else
                _property = null;
            // Cleared first so a version 0 record, which stops here, leaves no earlier name
            // behind.
            _name = null;
            if (iversion <= 0) return;
            var nameString = bin.ReadString();
            if (nameString.Length > 0)
            {
                _name = nameString;
                return;
            }

            _name = null;
        }
    }
}
