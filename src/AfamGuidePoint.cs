/*
 * Holds one guide point: a temperature and a property value, each an AfamPropertyValue built for
 * the owning case, plus an optional cut description that places the point in its parent table's
 * cut set. Changes flow up by event. A new point value marks the parent dirty and calls
 * guidePointValueSet. A new temperature, once a cut is attached, turns that cut into a zero-width
 * band at the temperature, renames it and calls guidePointMoved. Save and Restore write and read a
 * version integer, then the temperature, then the value, so both must keep that order.
 */
using System;
using System.IO;

using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    internal class AfamGuidePoint : IAfamGuidePoint
    {
        /// <summary>
        /// Written as the first Int32 of each saved point, ahead of the two values.
        /// </summary>
        private const int _internalVersion = 1;

        private IAfamProperty _temperatureProperty;
        private AfamPropertyValue _temperature;
        private AfamPropertyValue _pointValue;
        private IAfamPropertyInstance _propertyInstance;
        private AfamCase _case;
        private AfamGuidePointTable _parentTable;

        /// <summary>
        /// Cut this point occupies in the parent's full cut set. It is null until the table
        /// attaches one, and while it is null a temperature change moves nothing.
        /// </summary>
        private AfamCutDescription _attachedCut;

        /// <summary>
        /// The temperature value uses the property found under the name Temperature in the shared
        /// property list, while the point value uses the instance's own property. Handlers are
        /// hooked before SetDirty, which reaches the parent, so the parent must be non-null here.
        /// </summary>
        public AfamGuidePoint(AfamCase inCase, AfamGuidePointTable parent, IAfamPropertyInstance propertyInstance)
        {
            _case = inCase;
            _parentTable = parent;
            _propertyInstance = propertyInstance;
            _pointValue = new AfamPropertyValue(_propertyInstance.Property, _case);
            _pointValue.PropertyValueChanged += _pointValue_PropertyValueChanged;
            _temperatureProperty = AfamPropertyList.GetTable().Find("Temperature");
            _temperature = new AfamPropertyValue(_temperatureProperty, _case);
            _temperature.PropertyValueChanged += _temperature_PropertyValueChanged;
            _attachedCut = null;
            SetDirty();
        }

        public void SetDirty()
        {
            _parentTable.SetDirty();
        }

        /// <summary>
        /// Runs on every change to the point value, with or without an attached cut; the parent
        /// decides whether both values are filled before updating the assay.
        /// </summary>
        private void _pointValue_PropertyValueChanged(object sender, EventArgs e)
        {
            SetDirty();
            _parentTable.guidePointValueSet(this);
        }

        /// <summary>
        /// Keeps the attached cut a single temperature by setting lower and upper to the same SI
        /// value, so the table's guidePointFromCut still matches it. For example, a move to 450
        /// gives a cut from 450 to 450 named "GuidePoint @ 450".
        /// </summary>
        private void _temperature_PropertyValueChanged(object sender, EventArgs e)
        {
            if (_attachedCut != null)
            {
                SetDirty();
                _attachedCut.LowerTemperature.ValueSI = _temperature.ValueSI;
                _attachedCut.UpperTemperature.ValueSI = _temperature.ValueSI;
                _attachedCut.Name = string.Format("GuidePoint @ {0}", _temperature.ValueSI);
                _parentTable.guidePointMoved(this);
            }
        }

        public IAfamPropertyValue Temperature
        {
            get
            {
                return _temperature;
            }
        }

        public IAfamPropertyValue Value
        {
            get
            {
                return _pointValue;
            }
        }

        public AfamCutDescription AttachedCut
        {
            get
            {
                return _attachedCut;
            }
            // Marks the table dirty on every set, even when the same cut is set again.
            set
            {
                SetDirty();
                _attachedCut = value;
            }
        }

        /// <summary>
        /// The version is flushed through the BinaryWriter before the values write straight to the
        /// stream, so its bytes come first. The writer is not disposed, which leaves saveStream
        /// open for the caller.
        /// </summary>
        public void Save(Stream saveStream, double dver = -1)
        {
            BinaryWriter bw = new BinaryWriter(saveStream);
            bw.Write(_internalVersion);
            bw.Flush();
            _temperature.InternalSave(saveStream, false, dver);
            _pointValue.InternalSave(saveStream, false, dver);
        }

        /// <summary>
        /// Reads in the order Save writes: version integer, then temperature, then point value.
        /// </summary>
        public void Restore(Stream saveStream)
        {
            BinaryReader br = new BinaryReader(saveStream);
            int ver = br.ReadInt32();
            _temperature.InternalRestore(saveStream, false);
            _pointValue.InternalRestore(saveStream, false);
        }
    }

}
