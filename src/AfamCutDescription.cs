/*
 * Describes one cut of an assay, either by a lower and an upper temperature bound or by a named
 * component whose boiling point sets both bounds. Both bound values raise change events into one
 * handler. That handler marks the owning cut set dirty and calls its CutChanged, unless
 * notification is suspended while a component is assigned. CompareTo defines cut equality by
 * value, and the owning set uses it to find, remove and merge cuts. Save and Restore write and
 * read a versioned binary record whose fields grow with the internal version, and Save can write
 * an older layout for an older file version.
 */
using BelneLia.TorroRex.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;

namespace BelneLia.TorroRex.AfamData
{
    internal partial class AfamCutDescription : IAfamCutDescription, IEquatable<AfamCutDescription>
    {
        // interal vesion 1 adds the component name
        private const int _internalVersion = 5;
        /// <summary>
        /// Assigned once per instance, so the copy constructor gets a fresh one; neither CompareTo
        /// nor Save uses it.
        /// </summary>
        public Guid uuid { get { return _ident; } }
        private Guid _ident = Guid.NewGuid();
        private string _name;
        private string _class;
        private bool _suspendNotification;
        private AfamCase _case;
        private IAfamProperty _temperatureProperty;
        private AfamCutSet _cutset;
        private AfamPropertyValue _tlower;
        private AfamPropertyValue _tupper;
        private IAfamUnitValue _temperatureUnitValue;
        private AfamComponent _component;
        private string _lightBasis;
        private string _curveType;

        /// <summary>
        /// Both bounds are bound to the case's Temperature property and no component is set, so
        /// isHypo starts true. With a null cutset, bound changes and SetDirty reach no set;
        /// AfamCutSet passes itself so its cuts report back.
        /// </summary>
        public AfamCutDescription(AfamCase afamCase, AfamCutSet cutset = null)
        {
            _temperatureProperty = AfamPropertyList.GetTable().Find("Temperature");
            _case = afamCase;
            _cutset = cutset;
            _tlower = new AfamPropertyValue(_temperatureProperty, _case);
            _tupper = new AfamPropertyValue(_temperatureProperty, _case);
            _tlower.PropertyValueChanged += _t_PropertyValueChanged;
            _tupper.PropertyValueChanged += _t_PropertyValueChanged;
            _suspendNotification = false;
            _lightBasis = "";
            _curveType = string.Empty;
            SetDirty();
        }

        /// <summary>
        /// Runs on a change to either bound: it marks the set dirty, then tells the set unless
        /// ComponentName is writing both bounds.
        /// </summary>
        private void _t_PropertyValueChanged(object sender, EventArgs e)
        {
            // make sure that we are initialized before worrying about this
            if (_cutset != null)
            {
                SetDirty();
                if (!_suspendNotification)
                {
                    _cutset.CutChanged(this);
                }
            }
        }

        /// <summary>
        /// Copy constructor that re-parents the copy to cutset, with its own bound values wired to
        /// its own handler; a null afamCase keeps the source's case.
        /// </summary>
        public AfamCutDescription(AfamCutSet cutset, AfamCutDescription other, AfamCase afamCase = null)
        {
            if(afamCase == null)
                _case = other._case;
            else
                _case = afamCase;
            _cutset = cutset;
            _temperatureProperty = other._temperatureProperty;
            _tlower = new AfamPropertyValue(other._tlower);
            _tupper = new AfamPropertyValue(other._tupper);
            _name = other._name;
            _class = other._class;
            StreamType = other.StreamType;
            _component = other._component;
            _tlower.PropertyValueChanged += _t_PropertyValueChanged;
            _tupper.PropertyValueChanged += _t_PropertyValueChanged;
            _suspendNotification = false;
            _temperatureUnitValue = other._temperatureUnitValue;
            _lightBasis = other._lightBasis;
            _curveType = other._curveType;
            SetDirty();
        }

        public string Name { get { return _name; } set { _name = value; SetDirty(); } }
        public string Class { get { return _class; } set { _class = value; SetDirty(); } }

        public IAfamPropertyValue LowerTemperature
        {
            get { return _tlower; }
        }
        public IAfamPropertyValue UpperTemperature
        {
            get { return _tupper; }
        }

        public string ComponentName
        {
            get { if (_component == null) return null; else return _component.Name; }
            set
            {
                if (_component == null || value.CompareTo(_component.Name) == 0)
                {

                    // Suspension stops the two bound writes below from each calling CutChanged; a
                    // single call follows once both are set.
                    _suspendNotification = true;
                    // The component's boiling point becomes both bounds, so a component cut has a
                    // zero-width temperature range; the cast needs the table to return an
                    // AfamComponent.
                    _component = (AfamComponent)AfamComponentList.GetTable().FindComponent(value);
                    _tlower.ValueSI = _component.BoilingPoint.ValueSI;
                    _tupper.ValueSI = _component.BoilingPoint.ValueSI;
                    _suspendNotification = false;
                    SetDirty();
                    // A cut with no owning set, such as one read back from the characterization
                    // changes, has no set to tell.
                    if (_cutset != null)
                    {
                        _cutset.CutChanged(this);
                    }
                }
            }
        }
        /// <summary>
        /// True when the cut is defined by its temperature bounds rather than by a component.
        /// </summary>
        public bool isHypo
        {
            get { return _component == null; }
        }

        public IAfamUnitValue TemperatureUnit
        {
            get { return _temperatureUnitValue; }
            set { _temperatureUnitValue = value; SetDirty(); }
        }

        public string LightBasis
        {
            get
            {
                return _lightBasis;
            }
            set
            {
                _lightBasis = value;
            }
        }

        public string CurveType
        {
            get
            {
                return _curveType;
            }
            set
            {
                _curveType = value;
            }
        }

        public AfamStreamType StreamType { get; set; }

        /// <summary>
        /// Orders cuts by value, and other must be an AfamCutDescription or null. A null other
        /// gives 1, and a blowdown matches only another blowdown. Two cuts with no value on any
        /// bound match by name; otherwise the lower bounds decide and the upper bounds break a tie.
        /// Example: 100 to 200 against 100 to 250 tie on the lower bound, so the upper-bound
        /// comparison gives the result.
        /// </summary>
        public int CompareTo(IAfamCutDescription other)
        {
            int rv = 0;
            AfamCutDescription a = (AfamCutDescription)other;
            if (a == null)
                rv = 1;
            else
            {
                // if this is a cut and that is a termination we're not equal
                if (_component == null
                    && _tlower.VType == AfamValueType.ConstantValue
                    && _tlower.Relationship == AfamRelative.Min
                    && _tupper.VType == AfamValueType.ConstantValue
                    && _tupper.Relationship == AfamRelative.Max)
                {
                    // if this is a blowdown
                    // all blowdowns are the equivelant (at the moment)
                    if (a._component != null)
                        return -1;
                    else if (a._tlower.VType != AfamValueType.ConstantValue
                        || a._tlower.Relationship != AfamRelative.Min
                        || a._tupper.VType != AfamValueType.ConstantValue
                        || a._tupper.Relationship != AfamRelative.Max)
                        return -1;

                    return 0;
                }
                if (_component == null && a._component != null)
                    rv = 1;
                if (_component != null && a._component == null)
                    rv = -1;
                // When no bound on either side holds a value, the temperatures cannot tell the
                // cuts apart, so the name decides; differing names give -1 whichever cut is asked.
                if (_tlower.VType == AfamValueType.NoValue
                    && a._tlower.VType == AfamValueType.NoValue
                    && _tupper.VType == AfamValueType.NoValue
                    && a._tupper.VType == AfamValueType.NoValue)
                {
                    if (_name == a._name)
                        return 0;
                    else
                        return -1;
                }

                rv = _tlower.CompareTo(a._tlower);
                if (rv == 0)
                    rv = _tupper.CompareTo(a._tupper);
            }

            return rv;
        }

        /// <summary>
        /// Writes the record for file version dver, where -1 means the current layout. Example:
        /// dver 33 is in _versionMap and writes 3, and dver 35 falls below 36 and also writes 3.
        /// Dver 36 or -1 writes _internalVersion 5 and adds the curve type and stream type.
        /// </summary>
        public void Save(Stream saveStream, double dver = -1)
        {
            BinaryWriter bin = new BinaryWriter(saveStream);
            if (dver > -1 && _versionMap.ContainsKey(dver))
                bin.Write(_versionMap[dver]);
            else if (dver > -1 && dver < 36)
                bin.Write(_versionMap[33d]);
            else
                bin.Write(_internalVersion);
            bin.Flush();
            // Null name and class are written as empty strings, which Restore turns back into
            // null.
            if (_name == null)
                bin.Write("");
            else
                bin.Write(_name);
            if (_class == null)
                bin.Write("");
            else
                bin.Write(_class);
            // True marks a temperature-bounded cut, and its two bounds follow as nested records.
            // False is followed by the component name alone, since Restore sets the bounds again
            // from the boiling point.
            if (_component == null)
            {
                bin.Write(true);
                _tlower.Save(saveStream, dver);
                _tupper.Save(saveStream, dver);
            }
            else
            {
                bin.Write(false);
                bin.Write(_component.Name);
            }
            if (_temperatureUnitValue == null)
                bin.Write("");
            else
                bin.Write(_temperatureUnitValue.Name);
            // Written as it stands, so LightBasis must not be null when saving; BinaryWriter
            // throws on a null string.
            bin.Write(_lightBasis);
            // Files before version 36 end after the light basis, as internal version 3 does.
            if (dver > -1 && dver < 36)
                return;
            if (dver >= 36 || dver < 0) // scenerio for no iv
                bin.Write(_curveType);
            bin.Flush();
            bin.Write((int)StreamType);
            bin.Flush();
        }

        /// <summary>
        /// Reads a record of any internal version and reads each later field only when the stored
        /// version has it; fields a version lacks keep their current values. Example: a version 3
        /// record restores the unit and light basis but leaves CurveType and StreamType as they
        /// were.
        /// </summary>
        public void Restore(Stream saveStream)
        {
            BinaryReader bin = new BinaryReader(saveStream);
            int iversion = bin.ReadInt32();
            string s = bin.ReadString();
            if (s.Length > 0)
                _name = s;
            else
                _name = null;
            s = bin.ReadString();
            if (s.Length > 0)
                _class = s;
            else
                _class = null;
            // old-style cut
            if (iversion < 1)
            {
                // A version 0 record has no flag: its bounds follow the class directly.
                _component = null;
                _tlower.Restore(saveStream);
                _tupper.Restore(saveStream);
            }
            else if (bin.ReadBoolean())
            {
                _component = null;
                _tlower.Restore(saveStream);
                _tupper.Restore(saveStream);
            }
            else
            {
                s = bin.ReadString();
                // Goes through the setter: on a cut with no component yet, it looks the component
                // up, sets both bounds to its boiling point and reports to the owning set.
                ComponentName = s;
            }
            if (iversion > 1)
            {
                // An empty unit name restores as no unit; any other name is looked up among the
                // Temperature property's units.
                s = bin.ReadString();
                if (s.Length == 0)
                    _temperatureUnitValue = null;
                else
                    _temperatureUnitValue = _temperatureProperty.Units.FindValue(s);
            }
            if (iversion > 2)
                _lightBasis = bin.ReadString();
            if (iversion > 3)
                _curveType = bin.ReadString();
            if (iversion > 4)
                StreamType = (AfamStreamType)bin.ReadInt32();
        }

        /// <summary>
        /// Value equality from CompareTo, so two distinct cuts with the same bounds are equal.
        /// </summary>
        public bool Equals(AfamCutDescription other)
        {
            return CompareTo(other) == 0;
        }

        /// <summary>
        /// Dirtiness lives in the owning set, which forwards it to its assay; a cut with no set
        /// marks nothing.
        /// </summary>
        public new void SetDirty()
        {
            if (_cutset != null)
                _cutset.SetDirty();
        }

        /// <summary>
        /// Casts to the concrete type, so other must be an AfamCutDescription or null.
        /// </summary>
        bool IEquatable<IAfamCutDescription>.Equals(IAfamCutDescription other)
        {
            return Equals((AfamCutDescription)other);
        }

        /// <summary>
        /// Maps an external file version to the internal version to write; versions before 36 have no
        /// curve type or stream type, matching internal version 3.
        /// </summary>
        private static Dictionary<double, int> _versionMap = new Dictionary<double, int>
        {
            { 33d, 3}
        };
    }
}
