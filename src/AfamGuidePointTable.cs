/*
 * Keeps one property's guide point table for an assay. It holds input rows copied from the assay's
 * merged raw data, user-placed guide points, and predicted and adjusted rows over the input cuts
 * plus one zero-width cut per guide point. Several lists must stay index-aligned: _inputValues and
 * _ignoreInputFlags with _inputCuts, _estimatedValues and _calculatedValues with _allCuts, and
 * _ignoreGuideFlags with _guidePoints. A guide point is found again from a cut by matching a cut
 * whose lower and upper temperatures agree with the point's temperature. Edits mark the assay
 * dirty, and point edits and removals call the assay's GuidePointUpdate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;


namespace BelneLia.TorroRex.AfamData
{
    internal class AfamGuidePointTable : IAfamGuidePointTable
    {
        private const int _internalVersion = 1;

        private AfamCase _case;
        private AfamPropertyInstance _propertyInstance;
        private AfamAssayTable _assay;
        /// <summary>
        /// Input cuts taken from the merged raw data; rows of _inputValues and _ignoreInputFlags
        /// follow this set's order.
        /// </summary>
        private AfamCutSet _inputCuts;
        /// <summary>
        /// Input cuts plus one cut per guide point; _estimatedValues and _calculatedValues are
        /// indexed by position in this set.
        /// </summary>
        private AfamCutSet _allCuts;
        private List<AfamPropertyValue> _inputValues;

        /// <summary>
        /// One entry per point, in creation or restore order; _ignoreGuideFlags holds the flag at
        /// the same index.
        /// </summary>
        private List<AfamGuidePoint> _guidePoints = new List<AfamGuidePoint>();
        /// <summary>
        /// Filled only by Restore. Save writes each estimate followed by the calc value at the same
        /// index, so the two lists must have the same count.
        /// </summary>
        private List<AfamPropertyValue> _guideEstimates = new List<AfamPropertyValue>();
        private List<AfamPropertyValue> _guideCalcValues = new List<AfamPropertyValue>();
        private List<bool> _ignoreInputFlags;
        private List<bool> _ignoreGuideFlags = new List<bool>();
        private List<AfamPropertyValue> _estimatedValues;
        private List<AfamPropertyValue> _calculatedValues;

        /// <summary>
        /// Builds a table from the assay's current raw data. Each input cut gets a value built from
        /// its raw value, or an empty value of the property when the raw data has none, plus a
        /// cleared ignore flag and empty predicted and adjusted values. With no guide points yet,
        /// _allCuts holds the same cuts as _inputCuts, so all four lists share one length.
        /// </summary>
        public AfamGuidePointTable(AfamCase theCase, AfamAssayTable assay, AfamPropertyInstance propertyInstance)
        {
            this._propertyInstance = propertyInstance;
            this._assay = assay;
            this._case = theCase;

            this._inputCuts = new AfamCutSet("GuidePointInputCuts", this._case, assay);
            this._inputCuts.Merge(this._assay.MergedRawData.Cuts);

            _allCuts = new AfamCutSet("GuidePointAllCuts", _case, assay);
            _allCuts.Merge(this._inputCuts);

            _inputValues = new List<AfamPropertyValue>(this._inputCuts.Length);
            _ignoreInputFlags= new List<bool>(_inputCuts.Length);
            _estimatedValues = new List<AfamPropertyValue>(_inputCuts.Length);
            _calculatedValues = new List<AfamPropertyValue>(_inputCuts.Length);

            AfamPropertyValue propVal;
            AfamPropertyValue propValClone;
            foreach (AfamCutDescription cut in _inputCuts.Cuts)
            {
                propVal = (AfamPropertyValue)_assay.MergedRawData[cut, _propertyInstance];
                if (propVal == null)
                {
                    propValClone = new AfamPropertyValue(_propertyInstance.Property, this._case);
                } 
                else
                {
                    // A new value built from the raw one goes into the row, not the raw object
                    // itself.
                    propValClone = new AfamPropertyValue(propVal);
                }
                _inputValues.Add(propValClone);
                _ignoreInputFlags.Add(false);

                propValClone = new AfamPropertyValue(_propertyInstance.Property, this._case);
                _estimatedValues.Add(propValClone);
                propValClone = new AfamPropertyValue(_propertyInstance.Property, this._case);
                _calculatedValues.Add(propValClone);

            }
            // Runs after every list is built, so the assay is marked only once the table is
            // complete.
            SetDirty();
        }
        /// <summary>
        /// Copy constructor for another case or assay. A copied row is kept only where the source
        /// table has one at the same index; other rows get an empty value and a cleared flag.
        /// </summary>
        public AfamGuidePointTable(AfamCase theCase, AfamAssayTable assay, AfamGuidePointTable other)
        {
            // The property instance is rebuilt for the new case and assay from the source's
            // property name, so lookups here go through the new assay.
            this._propertyInstance = new AfamPropertyInstance(theCase, assay, null, other._propertyInstance.Property.Name);
            this._assay = assay;
            this._case = theCase;

            this._inputCuts = new AfamCutSet("GuidePointInputCuts", this._case, this._assay);
            this._inputCuts.Merge(this._assay.MergedRawData.Cuts);

            _inputValues = new List<AfamPropertyValue>(this._inputCuts.Length);
            _ignoreInputFlags = new List<bool>(_inputCuts.Length);

            AfamPropertyValue propValClone;
            for(int i=0; i < this._inputCuts.Length; i++)
            {
                // Rows are matched by index, not by cut. With 3 source rows and 5 new input cuts,
                // rows 0 to 2 take the source values and flags, and rows 3 and 4 start empty with
                // the flag cleared.
                if (i <= other._inputValues.Count() - 1)
                {
                    propValClone = new AfamPropertyValue(other._inputValues[i]);
                    _inputValues.Add(propValClone);
                    _ignoreInputFlags.Add(other._ignoreInputFlags[i]);
                }
                else
                {
                    _inputValues.Add(new AfamPropertyValue(_propertyInstance.Property, this._case));
                    _ignoreInputFlags.Add(false);
                }


            }
            // Merged from the source's full cut set, guide point cuts included, rather than from
            // this table's input cuts, so its positions line up with the source's for the guide
            // point lookup below.
            _allCuts = new AfamCutSet("GuidePointAllCuts", this._case, this._assay);
            this._allCuts.Merge(other._allCuts);

            _estimatedValues = new List<AfamPropertyValue>(_allCuts.Length);
            _calculatedValues = new List<AfamPropertyValue>(_allCuts.Length);

            // Predicted values are copied by index while the source has them. An adjusted value is
            // added only where the source also has one at that index, and no empty rows are added
            // past the source's counts.
            for (int i = 0; i < this._allCuts.Length; i++)
            {
                if (i <= other._estimatedValues.Count() - 1)
                {
                    propValClone = new AfamPropertyValue(other._estimatedValues[i]);
                    _estimatedValues.Add(propValClone);
                    if (i <= other._calculatedValues.Count() - 1)
                    {
                        propValClone = new AfamPropertyValue(other._calculatedValues[i]);
                        _calculatedValues.Add(propValClone);
                    }
                }
            }


            this._guidePoints = new List<AfamGuidePoint>(other._guidePoints.Count);
            this._ignoreGuideFlags = new List<bool>(other._ignoreGuideFlags.Count);

            for (int i = 0; i < other._guidePoints.Count; i++)
            {
                AfamGuidePoint otherPoint = other._guidePoints[i];

                // Each new point is created against this table, so its events and SetDirty reach
                // this table and this assay.
                var newPoint = new AfamGuidePoint(this._case, this, this._propertyInstance);

                AfamCutDescription otherCut = otherPoint.AttachedCut;
                // The source point's cut is found by position in the source's full cut set, and
                // the cut at the same position here is attached; this relies on _allCuts having
                // been merged from that set.
                int otherCutIndex = other._allCuts.IndexOf(otherCut);
                AfamCutDescription newCut = (AfamCutDescription)this._allCuts[otherCutIndex];

                // Temperature is set before a cut is attached, so the point's temperature handler
                // does not run its cut branch. Setting the value calls guidePointValueSet, which
                // updates the assay once both values are filled.
                newPoint.Temperature.ValueSI = otherPoint.Temperature.ValueSI;
                newPoint.Value.ValueSI= otherPoint.Value.ValueSI;
                newPoint.AttachedCut = newCut;


                this._guidePoints.Add(newPoint);
                this._ignoreGuideFlags.Add(other._ignoreGuideFlags[i]);

            }
            SetDirty();

        }

        /// <summary>
        /// Rereads the assay's merged raw data. Input rows are rebuilt from the current raw cuts,
        /// and ignore flags carry over for cuts that compare equal to an old input cut. Every guide
        /// point cut is recreated from its point's temperature. Predicted rows start empty, and
        /// adjusted rows take the assay's characterization values. The old _inputCuts stays in
        /// place until the end because the flag lookup needs its order.
        /// </summary>
        public void Update()
        {
            AfamCutSet allCuts = new AfamCutSet("GuidePointCuts", this._case, this._assay);
            allCuts.Merge(this._assay.MergedRawData.Cuts);

            // Flags go into a new list while the old _ignoreInputFlags stays readable for the
            // lookup below.
            this._inputValues = new List<AfamPropertyValue>(this._inputCuts.Length);
            var ignoreInputFlags = new List<bool>(this._inputCuts.Length);

            this._estimatedValues = new List<AfamPropertyValue>(this._inputCuts.Length);
            this._calculatedValues = new List<AfamPropertyValue>(this._inputCuts.Length);

            AfamPropertyValue propVal, propValClone;
            foreach (AfamCutDescription cut in allCuts.Cuts)
            {
                propVal = (AfamPropertyValue)_assay.MergedRawData[cut, this._propertyInstance];
                if (propVal == null)
                {
                    propValClone = new AfamPropertyValue(this._propertyInstance.Property, this._case);
                }
                else
                {
                    propValClone = new AfamPropertyValue(propVal);
                }
                this._inputValues.Add(propValClone);




                // cnt tracks the position in the old input cuts, which is also the index of that
                // cut's old flag. For example, if the new cut equals the third old cut, cnt is 2
                // and the old flag at 2 is carried over.
                int cnt = 0;
                bool done = false;
                foreach(AfamCutDescription cd in this._inputCuts.Cuts)
                {
                    if(cut.CompareTo(cd) == 0)
                    {
                        var flag = this._ignoreInputFlags[cnt];
                        ignoreInputFlags.Add(flag);
                        done = true;
                        break;
                    } // if cuts line up.
                    cnt += 1;
                }

                // A new cut that equals no old input cut starts with its flag cleared.
                if(!done)
                {
                    ignoreInputFlags.Add(false);
                }
            }
            // All cuts are rebuilt from the new input cuts, and each guide point cut is added back,
            // so the predicted and adjusted rows below follow the new cuts and the guide points.
            _allCuts = new AfamCutSet("GuidePointAllCuts", _case, _assay);
            _allCuts.Merge(allCuts);
            foreach (AfamGuidePoint pnt in _guidePoints)
            {
                // A fresh cut replaces each point's attached cut. Lower and upper are both set to
                // the point's temperature so guidePointFromCut can match the cut back to the
                // point.
                AfamCutDescription gpCut = (AfamCutDescription)_allCuts.CreateCut();
                pnt.AttachedCut = gpCut;
                gpCut.LowerTemperature.ValueSI = pnt.Temperature.ValueSI;
                gpCut.UpperTemperature.ValueSI = pnt.Temperature.ValueSI;
                gpCut.Name = string.Format("GuidePoint @ {0}", pnt.Temperature.ValueSI);
            }
            // Predicted and adjusted rows follow _allCuts, which also holds the guide point cuts.
            foreach (AfamCutDescription cut in _allCuts.Cuts)
            {
                propValClone = new AfamPropertyValue(_propertyInstance.Property, this._case);
                this._estimatedValues.Add(propValClone);
                // Adjusted values come from the assay's characterization for the cut, not from raw
                // data; a new empty value is used when it has none.
                propVal = (AfamPropertyValue)_assay.Characterization[cut, this._propertyInstance];
                if (propVal == null)
                {
                    propValClone = new AfamPropertyValue(_propertyInstance.Property, this._case);
                }
                else
                {
                    propValClone = new AfamPropertyValue(propVal);
                }
                this._calculatedValues.Add(propValClone);
            }
            // Swapped last, because the flag loop above read the old _inputCuts and
            // _ignoreInputFlags by the same index.
            this._inputCuts = allCuts;
            this._ignoreInputFlags = ignoreInputFlags;
            SetDirty();
        }

        /// <summary>
        /// Dirty state lives on the assay; points and this table only forward to it.
        /// </summary>
        public void SetDirty()
        {
            _assay.SetDirty();
        }

        /// <summary>
        /// Adds a point with a cleared ignore flag and a new cut in _allCuts, then inserts empty
        /// predicted and adjusted values at that cut's position so both lists stay aligned with
        /// _allCuts. The cut's temperatures are not set here; setting the point's temperature
        /// afterwards moves the cut through the point's handler.
        /// </summary>
        public IAfamGuidePoint CreateGuidePoint()
        {
            AfamGuidePoint newPoint = new AfamGuidePoint(_case, this, _propertyInstance);

            _guidePoints.Add(newPoint);
            _ignoreGuideFlags.Add(false);

            AfamCutDescription newCutDescription = (AfamCutDescription)_allCuts.CreateCut();
            newPoint.AttachedCut = newCutDescription;

            // The insert position is read back from the set rather than assumed to be the end. For
            // example, index 4 in a set now holding 7 cuts pushes the old rows 4 and 5 to 5 and 6.
            int insertionPoint = _allCuts.IndexOf(newCutDescription);
            var propValue = new AfamPropertyValue(_propertyInstance.Property, _case);
            _estimatedValues.Insert(insertionPoint, propValue);
            propValue = new AfamPropertyValue(_propertyInstance.Property, _case);
            _calculatedValues.Insert(insertionPoint, propValue);
            SetDirty();
            return newPoint;

        }
        /// <summary>
        /// Matches on temperature, not on object identity, so the first stored point whose
        /// temperature compares equal to the given one is removed. Returns false for null or when
        /// no point matches.
        /// </summary>
        public bool RemoveGuidePoint(IAfamGuidePoint guidePoint)
        {
            if (guidePoint == null)
            {
                return false;
            }

            AfamPropertyValue propVal = (AfamPropertyValue)guidePoint.Temperature;
            foreach (AfamGuidePoint pnt in _guidePoints)
            {
                if (propVal.CompareTo(pnt.Temperature) == 0)
                {
                    AfamCutDescription cut = pnt.AttachedCut;
                    // Both indices are read before their removals so the flag at the point's
                    // position, and the predicted and adjusted rows at the cut's position, go with
                    // it.
                    int pointIndex = _guidePoints.IndexOf(pnt);
                    bool result = _guidePoints.Remove(pnt);
                    if (result)
                    {
                        _ignoreGuideFlags.RemoveAt(pointIndex);
                        int index = _allCuts.IndexOf(cut);
                        _allCuts.RemoveCut(cut);
                        _estimatedValues.RemoveAt(index);
                        _calculatedValues.RemoveAt(index);
                        // The assay is told only after every list is trimmed, so it sees the table
                        // without the point.
                        _assay.GuidePointUpdate(this);
                        SetDirty();
                    }
                    return result;
                }
            }
            return false;
        }

        /// <summary>
        /// An enumerable of the kernel of the GuidePointTable (the actual guide points) 
        /// </summary>
        public IEnumerable<IAfamGuidePoint> GuidePoints
        {
            get
            {
                foreach (var pnt in _guidePoints)
                {
                    yield return pnt;
                }
            }
        }

        /// <summary>
        /// Get the property instance of this table
        /// </summary>
        public IAfamPropertyInstance Property
        {
            get { return _propertyInstance; }
        }

        /// <summary>
        /// Get the data of the cell identified by the given cut and column
        /// </summary>
        /// <param name="cut">Cut identifier for the row</param>
        /// <param name="column">Column of the cell</param>
        /// <returns>Data for this cell</returns>
        public IAfamPropertyValue this[IAfamCutDescription cut, AfamGuidePointTableColumns column]
        {
            // Each column reads its own list. Input and Ignore look up position in _inputCuts,
            // GuidePoint and GuidePointIgnore look up the point at the cut's temperature, and the
            // predicted columns look up position in _allCuts. A cut missing from the relevant set,
            // or matching no point, gives null. Flags come back as new Boolean values, so writing
            // to them leaves the stored bool untouched.
            get
            {
                int index;
                switch (column)
                {
                    case AfamGuidePointTableColumns.Input:
                        index = _inputCuts.IndexOf(cut);
                        if (index < 0)
                        {
                            return null;
                        }
                        return _inputValues[index];
                    case AfamGuidePointTableColumns.Ignore:
                    {
                        index = _inputCuts.IndexOf(cut);
                        if (index < 0)
                        {
                            return null;
                        }
                        bool flag = _ignoreInputFlags[index];
                        return new AfamPropertyValue {VType = AfamValueType.Boolean, BooleanValue = flag};
                    }
                    case AfamGuidePointTableColumns.GuidePoint:
                        var pnt = guidePointFromCut(cut);
                        if (pnt == null)
                        {
                            return null;
                        }
                        return pnt.Value;
                    case AfamGuidePointTableColumns.GuidePointIgnore:
                    {
                        var gpnt = guidePointFromCut(cut);
                        if (gpnt == null)
                        {
                            return null;
                        }
                        index = _guidePoints.IndexOf(gpnt);
                        bool flag = _ignoreGuideFlags[index];
                        return new AfamPropertyValue() { VType = AfamValueType.Boolean, BooleanValue = flag };
                    }
                    case AfamGuidePointTableColumns.PredictedValue:
                        index = _allCuts.IndexOf(cut);
                        if (index < 0)
                        {
                            return null;
                        }
                        return _estimatedValues[index];
                    case AfamGuidePointTableColumns.AdjustedPredictedValue:
                        index = _allCuts.IndexOf(cut);
                        if (index < 0)
                        {
                            return null;
                        }
                        return _calculatedValues[index];
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Get the data of the cell identified by the given cut index and column
        /// </summary>
        /// <param name="cutIndex">Index of the cut for flattened access to the table</param>
        /// <param name="column">Column of the cell</param>
        /// <returns>Data for this cell</returns>
        public IAfamPropertyValue this[int cutIndex, AfamGuidePointTableColumns column]
        {
            // cutIndex is a position in _allCuts, so predicted and adjusted cells are read
            // directly by it. The other columns map the cut back to _inputCuts or to a guide
            // point, so an index at a guide point cut gives null for Input and Ignore.
            get
            {
                // An out-of-range index throws, unlike a missing cut, which gives null.
                if (cutIndex < 0 || cutIndex >= _allCuts.Length)
                {
                    throw new IndexOutOfRangeException();
                }
                
                var cut = _allCuts[cutIndex];
                
                int index = -1;
                switch (column)
                {
                    case AfamGuidePointTableColumns.Input:
                        index = _inputCuts.IndexOf(cut);
                        if (index < 0)
                        {
                            return null;
                        }
                        return _inputValues[index];
                    case AfamGuidePointTableColumns.Ignore:
                    {
                        index = _inputCuts.IndexOf(cut);
                        if (index < 0)
                        {
                            return null;
                        }
                        bool flag = _ignoreInputFlags[index];
                        return new AfamPropertyValue() { VType = AfamValueType.Boolean, BooleanValue = flag };
                    }
                    case AfamGuidePointTableColumns.GuidePoint:
                        var pnt = guidePointFromCut(cut);
                        if (pnt == null)
                        {
                            return null;
                        }
                        return pnt.Value;
                    case AfamGuidePointTableColumns.GuidePointIgnore:
                    {
                        var gpnt = guidePointFromCut(cut);
                        if (gpnt == null)
                        {
                            return null;
                        }
                        index = _guidePoints.IndexOf(gpnt);
                        bool flag = _ignoreGuideFlags[index];
                        return new AfamPropertyValue() { VType = AfamValueType.Boolean, BooleanValue = flag };
                    }
                    case AfamGuidePointTableColumns.PredictedValue:
                        return _estimatedValues[cutIndex];
                    case AfamGuidePointTableColumns.AdjustedPredictedValue:
                        return _calculatedValues[cutIndex];
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Enumerator for all input values in this table
        /// </summary>
        public IEnumerable<KeyValuePair<IAfamCutDescription, IAfamPropertyValue>> InputValues
        {
            // Pairs each input cut with the value at the same position, so _inputValues must be at
            // least as long as _inputCuts.
            get
            {
                int off = 0;
                foreach (var cut in _inputCuts.Cuts)
                {
                    KeyValuePair<IAfamCutDescription, IAfamPropertyValue> pair =
                    new KeyValuePair<IAfamCutDescription, IAfamPropertyValue>(cut, this._inputValues[off]);
                    off += 1;
                    yield return pair;
                }
            }
        }
        
        /// <summary>
        /// Enumerator for all estimate values in this table
        /// </summary>
        public IEnumerable<KeyValuePair<IAfamCutDescription, IAfamPropertyValue>> EstimatedValues
        {
            // Walks _allCuts, so guide point rows appear too, each paired with the predicted value
            // at its position.
            get
            {
                int off = 0;
                foreach (var cut in _allCuts.Cuts)
                {
                    KeyValuePair<IAfamCutDescription, IAfamPropertyValue> pair =
                    new KeyValuePair<IAfamCutDescription, IAfamPropertyValue>(cut, this._estimatedValues[off]);
                    off += 1;
                    yield return pair;
                }
            }
        }
        /// <summary>
        /// Enumerator for all calculated values in this table
        /// </summary>
        public IEnumerable<KeyValuePair<IAfamCutDescription, IAfamPropertyValue>> CalculatedValues
        {
            // Same walk as EstimatedValues, over the adjusted list.
            get
            {
                int off = 0;
                foreach (var cut in _allCuts.Cuts)
                {
                    KeyValuePair<IAfamCutDescription, IAfamPropertyValue> pair =
                    new KeyValuePair<IAfamCutDescription, IAfamPropertyValue>(cut, this._calculatedValues[off]);
                    off += 1;
                    yield return pair;
                }
            }
        }

        /// <summary>
        /// Enumerator for all the Guide Points in this table
        /// </summary>
        public IEnumerable<KeyValuePair<IAfamGuidePoint, IAfamPropertyValue>> GuidePointValues
        {
            // Yields points in list order, which is creation or restore order, not temperature
            // order.
            get
            {
                foreach(var gp in this._guidePoints)
                {
                    var gv = gp.Value;
                    KeyValuePair < IAfamGuidePoint, IAfamPropertyValue > pair =
                        new KeyValuePair<IAfamGuidePoint, IAfamPropertyValue>(gp, gv);
                    yield return pair;
                }
            }
        }

        /// <summary>
        /// Enumerator for ignore flags for Guide Points
        /// </summary>
        public IList<bool> IgnoreGuideFlags
        {
            // Returns the live list, so callers can change flags in place; adding or removing
            // entries would break its alignment with _guidePoints.
            get
            {
                return this._ignoreGuideFlags;
            }
        }

        /// <summary>
        /// Enumerator for ignore flags for Input Values
        /// </summary>
        public IList<bool> IgnoreInputFlags
        {
            // Returns the live list, but Update replaces it, so a reference held across Update no
            // longer reaches the table's flags.
            get
            {
                return this._ignoreInputFlags;
            }
        }

        /// <summary>
        /// Enumerator over all cuts for this table.
        /// </summary>
        public IEnumerable<IAfamCutDescription> AllCuts
        {
            get
            {
                foreach (var cut in _allCuts.Cuts)
                {
                    yield return cut;
                }
            }
        }

        /// <summary>
        /// Get All the 'Good specs' in this table
        /// </summary>
        public IEnumerable<KeyValuePair<IAfamCutDescription, IAfamPropertyValue>> Specifications
        {
            // Yields one pair per row of _allCuts that is not ignored and not empty. A guide point
            // cut gives the point's value, checked against the guide flag; any other cut gives its
            // input value, checked against the input flag.
            get
            {
                foreach (var cut in _allCuts.Cuts)
                {
                    IAfamPropertyValue value = null;

                    var gp = guidePointFromCut(cut);
                    if (gp == null)
                    {
                        // A cut that matches no guide point and is absent from _inputCuts is still
                        // yielded, paired with null.
                        int index = _inputCuts.IndexOf(cut);
                        if (index > -1)
                        {
                            if (_ignoreInputFlags[index])
                            {
                                continue;
                            }
                            value = _inputValues[index];
                            if (value.VType == AfamValueType.Empty)
                            { 
                                continue;
                            }
                        }
                        var pair = new KeyValuePair<IAfamCutDescription, IAfamPropertyValue>(cut, value);
                        yield return pair;
                    } 
                    else
                    {
                        int index = _guidePoints.IndexOf(gp);
                        if (_ignoreGuideFlags[index])
                        {
                            continue;
                        }
                        value = gp.Value;
                        if (value.VType == AfamValueType.Empty)
                        {
                            continue;
                        }
                        var pair = new KeyValuePair<IAfamCutDescription, IAfamPropertyValue>(cut, value);
                        yield return pair;
                    }

                }
            }
        }

        private AfamGuidePoint guidePointFromCut(IAfamCutDescription cd)
        {
            // Only a cut whose upper temperature minus lower temperature is at most 0.00001 counts
            // as a guide point cut. A cut from 350 to 400 returns null at once.
            if ((cd.UpperTemperature.ValueSI - cd.LowerTemperature.ValueSI) > 0.00001)
            {
                return null;
            }
            // The point's temperature must equal the lower bound exactly; this holds because guide
            // cuts are set from the point's own SI temperature.
            foreach (var point in _guidePoints)
            {
                if (point.Temperature.ValueSI == cd.LowerTemperature.ValueSI)
                {
                    return point;
                }
            }
            return null;
        }
        /// <summary>
        /// The assay is updated only when both temperature and value are filled; for a half-entered
        /// point nothing happens here, though the point has already marked the table dirty.
        /// </summary>
        public void guidePointMoved(AfamGuidePoint point)
        {
            if (point.Temperature.VType != AfamValueType.Empty && point.Value.VType != AfamValueType.Empty)
            {
                SetDirty();
                _assay.GuidePointUpdate(this);
            }
        }
        /// <summary>
        /// Same rule as guidePointMoved, called when a point's value changes.
        /// </summary>
        public void guidePointValueSet(AfamGuidePoint point)
        {
            if (point.Temperature.VType != AfamValueType.Empty && point.Value.VType != AfamValueType.Empty)
            {
                SetDirty();
                _assay.GuidePointUpdate(this);
            }
        }

        /// <summary>
        /// Writes in order: version, property instance, input cuts, then the input row count with
        /// each flag followed by its value. Next come the guide point count with each flag followed
        /// by the point, and finally the guide extras count with each estimate and calc pair.
        /// </summary>
        public void Save(Stream saveStream, double dver = -1)
        {
            BinaryWriter bw = new BinaryWriter(saveStream);
            bw.Write(_internalVersion);
            bw.Flush();
            _propertyInstance.Save(saveStream, dver);
            _inputCuts.Save(saveStream, dver);
            bw.Write(_inputValues.Count);
            for (int i = 0; i < _inputValues.Count; i++)
            {
                bw.Write(_ignoreInputFlags[i]);
                bw.Flush();
                _inputValues[i].InternalSave(saveStream, false, dver);
            }
            // guide points
            bw.Write(_guidePoints.Count);
            for (int i = 0; i < _guidePoints.Count; i++)
            {
                bw.Write(_ignoreGuideFlags[i]);
                bw.Flush();
                _guidePoints[i].Save(saveStream, dver);
            }
            // skip all cuts, they are recalculated from merged raw data on the fly.
            // skip estimates and calcs, they are recalculated at apply time.

            // Guide estimates and 'other'
            bw.Write(_guideEstimates.Count);
            for (int i = 0; i < _guideEstimates.Count; i++)
            {
                _guideEstimates[i].InternalSave(saveStream, false, dver);
                _guideCalcValues[i].InternalSave(saveStream, false, dver);
            }

        }

        /// <summary>
        /// Reads fields in the order Save writes them. Input flags and values are read by the saved
        /// count, not by the number of restored input cuts, so the two must match for the indexers
        /// to line up.
        /// </summary>
        public void Restore(Stream saveStream)
        {
            BinaryReader br = new BinaryReader(saveStream);
            int version = br.ReadInt32();
            _propertyInstance.Restore(saveStream);
            _inputCuts.Restore(saveStream);
            // All cuts are rebuilt from the restored input cuts, and each guide point cut is added
            // back into them below. The predicted and adjusted rows are rebuilt with them, one
            // empty value a cut, as Update rebuilds its lists.
            _allCuts = new AfamCutSet("GuidePointAllCuts", _case, _assay);
            _allCuts.Merge(_inputCuts);
            _estimatedValues = new List<AfamPropertyValue>(_allCuts.Length);
            _calculatedValues = new List<AfamPropertyValue>(_allCuts.Length);
            foreach (AfamCutDescription allCut in _allCuts.Cuts)
            {
                _estimatedValues.Add(new AfamPropertyValue(_propertyInstance.Property, _case));
                _calculatedValues.Add(new AfamPropertyValue(_propertyInstance.Property, _case));
            }
            int count = br.ReadInt32();
            _inputValues = new List<AfamPropertyValue>(_inputCuts.Length);
            _ignoreInputFlags = new List<bool>(_inputCuts.Length);
            for (int i = 0; i < count; i++)
            {
                bool flag = br.ReadBoolean();
                _ignoreInputFlags.Add(flag);
                AfamPropertyValue pv = new AfamPropertyValue(this._propertyInstance.Property, this._case);
                pv.InternalRestore(saveStream, false);
                _inputValues.Add(pv);
            }
            // guide points
            count = br.ReadInt32();
            _guidePoints = new List<AfamGuidePoint>(count);
            _ignoreGuideFlags = new List<bool>(count);
            for (int i = 0; i < count; i++)
            {
                bool flag = br.ReadBoolean();
                _ignoreGuideFlags.Add(flag);
                // Each point is restored before its cut is attached, and its temperature handler
                // moves a cut only once one is attached. The cut is therefore set here by hand
                // from the restored temperature.
                AfamGuidePoint pnt = new AfamGuidePoint(_case, this, _propertyInstance);
                pnt.Restore(saveStream);
                _guidePoints.Add(pnt);

                AfamCutDescription cut = (AfamCutDescription)_allCuts.CreateCut();
                pnt.AttachedCut = cut;
                cut.LowerTemperature.ValueSI = pnt.Temperature.ValueSI;
                cut.UpperTemperature.ValueSI = pnt.Temperature.ValueSI;
                cut.Name = string.Format("GuidePoint @ {0}", pnt.Temperature.ValueSI);
                int index = _allCuts.IndexOf(cut);
                AfamPropertyValue propVal = new AfamPropertyValue(_propertyInstance.Property, _case);
                // Inserted into the rebuilt predicted and adjusted lists at the cut's index.
                _estimatedValues.Insert(index, propVal);
                propVal = new AfamPropertyValue(_propertyInstance.Property, _case);
                _calculatedValues.Insert(index, propVal);
            }

            // Guide estimates and 'other'
            count = br.ReadInt32();
            // Estimates and calc values are read as interleaved pairs, matching Save.
            _guideCalcValues = new List<AfamPropertyValue>(count);
            _guideEstimates = new List<AfamPropertyValue>(count);
            for (int i = 0; i < count; i++)
            {
                AfamPropertyValue propVal = new AfamPropertyValue(_propertyInstance.Property, _case);
                propVal.InternalRestore(saveStream, false);
                _guideEstimates.Add(propVal);
                propVal = new AfamPropertyValue(_propertyInstance.Property, _case);
                propVal.InternalRestore(saveStream, false);
                _guideCalcValues.Add(propVal);
            }
        }
    }
}
