/*
 * Keeps a grid of property values for one case, with one row per cut, bulk or description-item
 * property and one column per assay name. The grid `_values` stays null until the first indexed
 * read builds it through `HasValues`. After that, every row or column insert or removal rebuilds
 * the array so that row i matches `_cutProperties[i]` and column j matches `_assayNames[j]`. Cell
 * values come from `GetCutPropertyForAssay`, which reads either an assay's bulk or cut property or
 * one field of its assay description. Property-instance change events, `Refresh` and
 * `AssayCharacterized` recompute cells in place. `Save` writes names, cut properties and the grid
 * with a presence flag per cell, and `Restore` reads the same layout back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// Columns are tracked by assay name and resolved through the case whenever a value is needed,
    /// so a column whose name no longer resolves yields an empty value rather than an error.
    /// </summary>
    internal class AfamSummaryTable : IAfamSummaryTable
    {
        private const int _internalVersion = 0;

        AfamCase _case;
        List<AfamCutProperty> _cutProperties = new List<AfamCutProperty>();
        /// <summary>
        /// Column keys in display order; duplicates are not prevented, and lookups by name always
        /// act on the first match.
        /// </summary>
        List<string> _assayNames = new List<string>();

        /// <summary>
        /// Rows by columns, [_cutProperties.Count, _assayNames.Count] once built; null means not
        /// built yet, and all edit methods then only change the lists, leaving the cells to be
        /// computed on first read.
        /// </summary>
        AfamPropertyValue[,] _values;

        /// <summary>
        /// Starts with one column per assay description in the case, in the case's order, no rows,
        /// and no grid.
        /// </summary>
        public AfamSummaryTable(AfamCase theCase)
        {
            _case = theCase;

            foreach (var ad in _case.AssayDescriptions)
            {
                _assayNames.Add(ad.Name);
            }
        }

        /// <summary>
        /// Appends the description row after all existing rows by passing the current row count as
        /// the insert index.
        /// </summary>
        public bool AddDescriptionItem(AfamDescriptionItemType itemType)
        {
            int idx = _cutProperties.Count;

            return AddDescriptionItemAt(idx, itemType);
        }

        /// <summary>
        /// An index equal to the row count is allowed and appends; a negative or larger index, or
        /// the NotItem type (which marks an ordinary property row), returns false and changes
        /// nothing.
        /// </summary>
        public bool AddDescriptionItemAt(int index, AfamDescriptionItemType itemType)
        {
            if (index < 0 || index > _cutProperties.Count)
            {
                return false;
            }

            if (itemType == AfamDescriptionItemType.NotItem)
            {
                return false;
            }

            // The old row count is taken before the insert, so the rebuilt grid gets exactly one
            // more row than the old one.
            int copyFromAndInto = _cutProperties.Count;

            AfamCutProperty cp = new AfamCutProperty(_case);
            cp.DescriptionItem = itemType;

            _cutProperties.Insert(index, cp);

            // With no grid yet, the new row is filled later when HasValues builds the whole grid.
            if (_values != null)
            {
                int newCPCount = copyFromAndInto + 1;

                var newValues = new AfamPropertyValue[newCPCount, _assayNames.Count];

                // Rows before the insert point copy across unchanged, the inserted row is
                // computed, and later rows shift down by one; for example, old rows A,B with an
                // insert at 1 give A (old 0), new, B (old 1).
                for (int idxNewCP = 0; idxNewCP < newCPCount; idxNewCP++)
                {
                    for (int idxAssay = 0; idxAssay < _assayNames.Count; idxAssay++)
                    {
                        if (idxNewCP == index)
                        {
                            newValues[idxNewCP, idxAssay] = GetCutPropertyForAssay(idxAssay, cp);
                        }
                        else if (idxNewCP < index)
                        {
                            newValues[idxNewCP, idxAssay] = _values[idxNewCP, idxAssay];
                        }
                        else
                        {
                            newValues[idxNewCP, idxAssay] = _values[idxNewCP - 1, idxAssay];
                        }
                    }
                }

                _values = newValues;
            }

            return true;
        }

        /// <summary>
        /// Appends the cut property after all existing rows.
        /// </summary>
        public IAfamCutProperty AddCutProperty(string propertyName, string cutName, double lowerTemperature, double upperTemperature, IAfamUnitValue temperatureUnits)
        {
            int copyFromAndInto = _cutProperties.Count;

            return AddCutPropertyAt(copyFromAndInto, propertyName, cutName, lowerTemperature, upperTemperature, temperatureUnits);
        }

        /// <summary>
        /// Same index rule as AddDescriptionItemAt, but returns null instead of false on a bad
        /// index or on a null or empty property name.
        /// </summary>
        public IAfamCutProperty AddCutPropertyAt(int index, string propertyName, string cutName, double lowerTemperature, double upperTemperature, IAfamUnitValue temperatureUnits)
        {
            if (index < 0 || index > _cutProperties.Count)
            {
                return null;
            }

            if (propertyName == null ||
                propertyName.Length == 0)
            {
                return null;
            }

            int copyFromAndInto = _cutProperties.Count;

            AfamCutProperty cp = new AfamCutProperty(_case, propertyName, cutName, lowerTemperature, upperTemperature, temperatureUnits);

            // We need to attach an event listener to the cut property. Do a CAST to get a handle on the actual implementation.
            AfamPropertyInstance pi = cp.Property as AfamPropertyInstance;


            // Only properties with a known parameter type or at least one estimation method are
            // subscribed; other rows are recomputed only by Refresh, AssayCharacterized or a grid
            // rebuild, not by instance changes.
            if (pi.Property.ParameterType != AfamValueType.Unknown ||
                (pi.Property.EstimationMethods != null &&
                 pi.Property.EstimationMethods.Count() > 0))
            {
                pi.PropertyInstanceChanged += new PropertyInstanceChangedEventHandler(pi_PropertyInstanceChanged);
            }

            // The row goes into the list before the grid is rebuilt, because
            // GetCutPropertyForAssay reads only the column names and the passed property, not the
            // row index.
            _cutProperties.Insert(index, cp);

            if (_values != null)
            {
                int newCPCount = copyFromAndInto + 1;

                var newValues = new AfamPropertyValue[newCPCount, _assayNames.Count];

                // Same three-way copy as in AddDescriptionItemAt: copy above the insert point,
                // compute at it, shift down below it.
                for (int idxNewCP = 0; idxNewCP < newCPCount; idxNewCP++)
                {
                    for (int idxAssay = 0; idxAssay < _assayNames.Count; idxAssay++)
                    {
                        if (idxNewCP == index)
                        {
                            newValues[idxNewCP, idxAssay] = GetCutPropertyForAssay(idxAssay, cp);
                        }
                        else if (idxNewCP < index)
                        {
                            newValues[idxNewCP, idxAssay] = _values[idxNewCP, idxAssay];
                        }
                        else
                        {
                            newValues[idxNewCP, idxAssay] = _values[idxNewCP - 1, idxAssay];
                        }
                    }
                }

                _values = newValues;
            }

            return cp;
        }

        /// <summary>
        /// Finds the first ordinary row whose property instance has the sender's uuid and rewrites
        /// that row's cells, then stops, so a second row sharing the same instance is not updated
        /// here.
        /// </summary>
        private void pi_PropertyInstanceChanged(object sender, System.EventArgs e)
        {
            // Before the grid is built there are no cells to update; they will be computed fresh
            // on first read.
            if (_values == null)
                return;

            AfamPropertyInstance pi = (sender as AfamPropertyInstance);

            for (int idxCp = 0; idxCp < _cutProperties.Count; idxCp++)
            { 
                // Description rows are skipped first, so their Property is never cast or compared.
                if (!_cutProperties[idxCp].IsDescriptionItem &&
                    ((_cutProperties[idxCp].Property as AfamPropertyInstance).uuid == pi.uuid))
                {
                    for (int i = 0; i < _assayNames.Count; i++)
                    {
                        AfamPropertyValue pv = GetCutPropertyForAssay(i, _cutProperties[idxCp]);

                        if (pv.VType != AfamValueType.Unknown)
                        {
                            // Assigns ValueSI on the existing cell object instead of replacing it,
                            // so a value already handed out by the indexer reflects the change.
                            _values[idxCp, i].ValueSI = pv.ValueSI;
                        }
                        else
                        {
                            // Cells whose recomputed value has an unknown type get -32767 written
                            // as their SI value.
                            _values[idxCp, i].ValueSI = -32767;
                        }
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Appends the bulk (whole-crude) property after all existing rows.
        /// </summary>
        public IAfamCutProperty AddBulkProperty(string propertyName, string bulkName)
        {
            int copyFromAndInto = _cutProperties.Count;

            return AddBulkPropertyAt(copyFromAndInto, propertyName, bulkName);
        }

        /// <summary>
        /// Same index and name checks as AddCutPropertyAt, returning null on failure.
        /// </summary>
        public IAfamCutProperty AddBulkPropertyAt(int index, string propertyName, string bulkName)
        {
            if (index < 0 || index > _cutProperties.Count)
            {
                return null;
            }

            if (propertyName == null ||
                propertyName.Length == 0)
            {
                return null;
            }

            int copyFromAndInto = _cutProperties.Count;

            AfamCutProperty cp = new AfamCutProperty(_case, propertyName, bulkName);

            // We need to attach an event listener to the cut property. Do a CAST to get a handle on the actual implementation.
            AfamPropertyInstance pi = cp.Property as AfamPropertyInstance;

            // Unlike cut properties, bulk properties are subscribed only when the parameter type
            // is known; having estimation methods alone is not enough.
            if (pi.Property.ParameterType != AfamValueType.Unknown)
            {
                pi.PropertyInstanceChanged += new PropertyInstanceChangedEventHandler(pi_PropertyInstanceChanged);
            }

            _cutProperties.Insert(index, cp);

            if (_values != null)
            {
                int newCPCount = copyFromAndInto + 1;

                var newValues = new AfamPropertyValue[newCPCount, _assayNames.Count];

                // Same rebuild as for cut properties: rows before the index copy across, the new
                // row is computed, later rows move down one.
                for (int idxNewCP = 0; idxNewCP < newCPCount; idxNewCP++)
                {
                    for (int idxAssay = 0; idxAssay < _assayNames.Count; idxAssay++)
                    {
                        if (idxNewCP == index)
                        {
                            newValues[idxNewCP, idxAssay] = GetCutPropertyForAssay(idxAssay, cp);
                        }
                        else if (idxNewCP < index)
                        {
                            newValues[idxNewCP, idxAssay] = _values[idxNewCP, idxAssay];
                        }
                        else
                        {
                            newValues[idxNewCP, idxAssay] = _values[idxNewCP - 1, idxAssay];
                        }
                    }
                }

                _values = newValues;
            }

            return cp;
        }

        /// <summary>
        /// Replaces every cell with a freshly computed value object; does nothing if the grid has
        /// not been built, since the first read will compute everything anyway.
        /// </summary>
        public void Refresh()
        {
            if (_values != null)
            {
                for (int i = 0; i < _cutProperties.Count; i++)
                    {
                    var cutProperty = _cutProperties[i];

                    for (int j = 0; j < _assayNames.Count; j++)
                    {
                        _values[i, j] = GetCutPropertyForAssay(j, cutProperty);
                    }
                }
            }
        }

        /// <summary>
        /// Exposes the rows in grid order as the interface type, so row positions here match the
        /// first indexer argument.
        /// </summary>
        public IEnumerable<IAfamCutProperty> CutProperties => _cutProperties.AsEnumerable<IAfamCutProperty>();

        /// <summary>
        /// Returns false for an index outside 0..Count-1. The grid is shrunk before the list entry
        /// is removed, using the count taken at the start.
        /// </summary>
        public bool RemoveCutProperty(int index)
        {
            int count = _cutProperties.Count;

            if (index < 0 ||
                index >= count)
            {
                return false;
            }

            if (_values != null)
            {
                int newCount = (count - 1);

                AfamPropertyValue[,] newValues = new AfamPropertyValue[newCount, _assayNames.Count];

                // Each new row i reads old row i before the removed index and old row i+1 from it
                // onward; removing index 1 from rows A,B,C maps new 0 to old 0 and new 1 to old 2.
                for (int i = 0; i < newCount; i++)
                {
                    int idx;

                    if (i < index)
                    {
                        idx = i;
                    }
                    else
                    {
                        idx = i + 1;
                    }

                    for (int j = 0; j < _assayNames.Count; j++)
                    {
                        newValues[i, j] = _values[idx, j];
                    }
                }

                _values = newValues;
            }

            _cutProperties.RemoveAt(index);

            return true;
        }

        /// <summary>
        /// A property that is not in the list gives IndexOf -1, which the range check turns into
        /// false; a value that is not an AfamCutProperty makes the cast throw.
        /// </summary>
        public bool RemoveCutProperty(IAfamCutProperty cutProperty)
        {
            int index = _cutProperties.IndexOf((AfamCutProperty)cutProperty);

            return RemoveCutProperty(index);
        }


        /// <summary>
        /// Yields assays in column order, resolving each name through the case at enumeration time,
        /// so the count can be lower than the number of columns.
        /// </summary>
        public IEnumerable<IAfamAssay> Assays
        {
            get
            {
                foreach (var s in _assayNames)
                {
                    // Assays that can no longer be found in the case are skipped.
                    IAfamAssay retAssay = _case.FindAssay(s);

                    if (retAssay != null)
                    {
                        yield return retAssay;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for an out-of-range row or column. A valid read goes through HasValues,
        /// which builds the whole grid on first use.
        /// </summary>
        public IAfamPropertyValue this[int cutProperty, int assay]
        {
            get
            {
                if (cutProperty > -1 && cutProperty < _cutProperties.Count &&
                    assay > -1 && assay < _assayNames.Count)
                {
                    if (HasValues)
                    {
                        return _values[cutProperty, assay];
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// The row is matched by reference and the column by the first equal assay name; either
        /// miss returns null. A null assay throws when its Name is read.
        /// </summary>
        public IAfamPropertyValue this[IAfamCutProperty cutProperty, IAfamAssay assay]
        {
            get
            {
                int iCp = _cutProperties.IndexOf((AfamCutProperty)cutProperty);

                // Get the index for the assay:
                int iAssay = -1;
                for (int i = 0; i < _assayNames.Count; i++)
                {
                    if (_assayNames[i] == assay.Name)
                    {
                        iAssay = i;
                        break;
                    }
                }

                if (iCp > -1 && iAssay > -1)
                {
                    if (HasValues)
                    {
                        return _values[iCp, iAssay];
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// A getter with a side effect: it returns false while there are no rows or no columns, and
        /// otherwise builds the grid if it is null, computing every cell, then returns true.
        /// </summary>
        bool HasValues
        {
            get
            {
                bool retVal = false;

                if (_cutProperties.Count > 0 &&
                    _assayNames.Count > 0)
                {
                    if (_values == null)
                    {
                        int numCP = _cutProperties.Count;
                        int numAssays = _assayNames.Count;

                        _values = new AfamPropertyValue[numCP, numAssays];

                        // Fills column by column; the order does not matter, since each cell
                        // depends only on its own row property and column name.
                        for (int idxAssay = 0; idxAssay < numAssays; idxAssay++)
                        {
                            for (int idxCP = 0; idxCP < numCP; idxCP++)
                            {
                                IAfamCutProperty cp = _cutProperties[idxCP];

                                AfamPropertyValue pv = GetCutPropertyForAssay(idxAssay, cp);

                                _values[idxCP, idxAssay] = pv;
                            }
                        }
                    }

                    retVal = true;
                }

                return retVal;
            }
        }

        /// <summary>
        /// Computes one cell from the column name and row property without touching _values, so it
        /// can be used both to build a new grid and to refresh an existing one.
        /// </summary>
        private AfamPropertyValue GetCutPropertyForAssay(int idxAssay, IAfamCutProperty cp)
        {
            IAfamPropertyInstance propertyInstance = cp.Property;

            AfamPropertyValue retVal = null;

            string assayName = _assayNames[idxAssay];
            IAfamAssayDescription ad = _case.FindAssayDescription(assayName);

            if (cp.DescriptionItem == AfamDescriptionItemType.NotItem)
            {
                // A missing description, or a status of NotCharacterized or NotValidated, yields
                // an empty value that still carries the property and case, so the cell has a type
                // but no data.
                if ((ad == null) ||
                    ad.Status == AfamAssayStatus.NotCharacterized ||
                    ad.Status == AfamAssayStatus.NotValidated)
                {
                    retVal = new AfamPropertyValue(propertyInstance.Property, _case);
                }
                else
                {
                    IAfamAssay assay = _case.FindAssay(assayName);

                    // Any exception from the assay lookup or the value calculation is swallowed
                    // and replaced by the same empty typed value as for an uncharacterized assay.
                    try
                    {
                        // Whole-crude rows read the assay's bulk value; other rows read the cut
                        // between the lower and upper temperatures, taken in their current units.
                        if (cp.WholeCrude)
                        {
                            retVal = (AfamPropertyValue)assay.BulkProperty(propertyInstance);
                        }
                        else
                        {
                            retVal = (AfamPropertyValue)assay.CutProperty(propertyInstance, cp.LowerTemperature.ValueInCurrentUnits, cp.UpperTemperature.ValueInCurrentUnits);
                        }
                    }
                    catch (Exception)
                    {
                        retVal = null;
                    }

                    if (retVal == null)
                    {
                        retVal = new AfamPropertyValue(propertyInstance.Property, _case);
                    }
                }
            }
            else
            {
                // Description rows read from the assay description. An item type with no case here,
                // or a description that can no longer be found, yields an empty value.
                retVal = new AfamPropertyValue();

                // Description rows with a missing description return an untyped empty value.
                if (ad == null)
                {
                    return retVal;
                }

                // Each item type copies one description field into either the date or the string
                // slot of the value; types not listed leave the value empty.
                switch (cp.DescriptionItem)
                {
                    case AfamDescriptionItemType.AssayDate:
                        retVal.DateTimeValue = ad.AssayDate;
                        break;

                    case AfamDescriptionItemType.CharacterizedBy:
                        retVal.StringValue = ad.CharacterizedBy;
                        break;

                    case AfamDescriptionItemType.Country:
                        retVal.StringValue = ad.Country;
                        break;

                    case AfamDescriptionItemType.Description:
                        retVal.StringValue = ad.Description;
                        break;

                    case AfamDescriptionItemType.LabName:
                        retVal.StringValue = ad.LaboratoryName;
                        break;

                    case AfamDescriptionItemType.CharacterizationDate:
                        retVal.DateTimeValue = ad.CharacterizationDate;
                        break;

                    case AfamDescriptionItemType.CharacterizationNotes:
                        retVal.StringValue = ad.CharacterizationNotes;
                        break;

                    case AfamDescriptionItemType.PIMSTag:
                        retVal.StringValue = ad.PIMSTag;
                        break;

                    case AfamDescriptionItemType.Region:
                        retVal.StringValue = ad.Region;
                        break;

                    case AfamDescriptionItemType.SampleDate:
                        retVal.DateTimeValue = ad.SampleDate;
                        break;

                    case AfamDescriptionItemType.SampleID:
                        retVal.StringValue = ad.SampleId;
                        break;

                    case AfamDescriptionItemType.SourceReference:
                        retVal.StringValue = ad.SourceReference;
                        break;

                    case AfamDescriptionItemType.Well:
                        retVal.StringValue = ad.Well;
                        break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// A negative assayIndex appends the column; otherwise the name is inserted at that
        /// position. When a grid exists, the new column's cells are computed from the passed assay
        /// object directly rather than looked up through the case.
        /// </summary>
        public void AddAssay(IAfamAssay assay, int assayIndex = -1)
        {
            int copyFromAndInto = _assayNames.Count;

            int newCopyFromAndInto = (copyFromAndInto + 1);

            if (assayIndex < 0)
            {
                _assayNames.Add(assay.Name);
            }
            else
            {
                _assayNames.Insert(assayIndex, assay.Name);
            }

            if (_values != null)
            {
                // The new grid has one more column. Old columns are copied into the same
                // positions, and the new column is first written at the last position, then moved
                // if an index was given.
                AfamPropertyValue[,] newValues = new AfamPropertyValue[_cutProperties.Count, newCopyFromAndInto];

                for (int idxCP = 0; idxCP < _cutProperties.Count; idxCP++)
                {
                    for (int idxAssayProperties = 0; idxAssayProperties < copyFromAndInto; idxAssayProperties++)
                    {
                        newValues[idxCP, idxAssayProperties] = _values[idxCP, idxAssayProperties];
                    }
                }

                for (int idxCP = 0; idxCP < _cutProperties.Count; idxCP++)
                {
                    IAfamCutProperty cp = _cutProperties[idxCP];

                    IAfamPropertyInstance propertyInstance = cp.Property;

                    AfamPropertyValue pv = null;

                    if (cp.DescriptionItem == AfamDescriptionItemType.NotItem)
                    {
                        // Same status rule as GetCutPropertyForAssay, applied to the passed
                        // assay's description; exceptions from BulkProperty or CutProperty are not
                        // caught here.
                        if ((assay == null) ||
                            assay.Description.Status == AfamAssayStatus.NotCharacterized ||
                            assay.Description.Status == AfamAssayStatus.NotValidated)
                        {
                            pv = new AfamPropertyValue(propertyInstance.Property, _case);
                        }
                        else
                        {
                            if (cp.WholeCrude)
                            {
                                pv = (AfamPropertyValue)assay.BulkProperty(propertyInstance);
                            }
                            else
                            {
                                pv = (AfamPropertyValue)assay.CutProperty(propertyInstance, cp.LowerTemperature.ValueInCurrentUnits, cp.UpperTemperature.ValueInCurrentUnits);
                            }

                            if (pv == null)
                            {
                                pv = new AfamPropertyValue(propertyInstance.Property, _case);
                            }
                        }
                    }
                    else
                    {
                        // Description rows read fields from the passed assay's description with
                        // the same item-to-field mapping as GetCutPropertyForAssay.
                        IAfamAssayDescription assayDescription = assay.Description;

                        pv = new AfamPropertyValue();

                        switch (cp.DescriptionItem)
                        {
                            case AfamDescriptionItemType.AssayDate:
                                pv.DateTimeValue = assayDescription.AssayDate;
                                break;
                            case AfamDescriptionItemType.CharacterizedBy:
                                pv.StringValue = assayDescription.CharacterizedBy;
                                break;
                            case AfamDescriptionItemType.Country:
                                pv.StringValue = assayDescription.Country;
                                break;
                            case AfamDescriptionItemType.Description:
                                pv.StringValue = assayDescription.Description;
                                break;
                            case AfamDescriptionItemType.LabName:
                                pv.StringValue = assayDescription.LaboratoryName;
                                break;
                            case AfamDescriptionItemType.CharacterizationDate:
                                pv.DateTimeValue = assayDescription.CharacterizationDate;
                                break;
                            case AfamDescriptionItemType.CharacterizationNotes:
                                pv.StringValue = assayDescription.CharacterizationNotes;
                                break;
                            case AfamDescriptionItemType.PIMSTag:
                                pv.StringValue = assayDescription.PIMSTag;
                                break;
                            case AfamDescriptionItemType.Region:
                                pv.StringValue = assayDescription.Region;
                                break;
                            case AfamDescriptionItemType.SampleDate:
                                pv.DateTimeValue = assayDescription.SampleDate;
                                break;
                            case AfamDescriptionItemType.SampleID:
                                pv.StringValue = assayDescription.SampleId;
                                break;
                            case AfamDescriptionItemType.SourceReference:
                                pv.StringValue = assayDescription.SourceReference;
                                break;
                            case AfamDescriptionItemType.Well:
                                pv.StringValue = assayDescription.Well;
                                break;
                        }
                    }

                    // The new cell always goes into the last column first, since copyFromAndInto
                    // equals the old column count.
                    newValues[idxCP, copyFromAndInto] = pv;
                }

                // Now move the new column to the specified positions (if we need to):
                if (assayIndex >= 0)
                {
                    // Save a copy of the new column:
                    AfamPropertyValue[] newCol = new AfamPropertyValue[_cutProperties.Count];
                    // Saves what is currently at the target position, because it is overwritten by
                    // the new column on the next step.
                    for (int i = 0; i < _cutProperties.Count; i++) {
                        newCol[i] = newValues[i, assayIndex];
                    }

                    // Moves the new column into assayIndex and shifts the old ones right by one.
                    // For old columns A,B,C plus new X at the end, with index 1: A,B,C,X becomes
                    // A,X,C,X, then C is copied right to give A,X,C,C, then the saved B fills
                    // index 2 to give A,X,B,C.
                    for (int idx = 0; idx < _cutProperties.Count; idx++) 
                    {
                        newValues[idx, assayIndex] = newValues[idx, copyFromAndInto];

                        for (int j = copyFromAndInto; j > assayIndex; j--)
                        {
                            if (j == assayIndex + 1)
                            {
                                newValues[idx, j] = newCol[idx];
                                break;
                            }

                            newValues[idx, j] = newValues[idx, (j - 1)];
                        }
                    }
                }

                _values = newValues;
            }
        }
        /// <summary>
        /// Removes the first column with that name; an unknown name leaves everything unchanged.
        /// </summary>
        public void RemoveAssay(string name)
        {
            int count = _assayNames.Count;

            int nameIndex = -1;

            for (int i = 0; i < count; i++)
            {
                if (name == _assayNames[i])
                {
                    nameIndex = i;
                    break;
                }
            }

            if (nameIndex < 0 ||
                nameIndex >= count)
            {
                return;
            }

            if (_values != null)
            {
                int newCount = (count - 1);

                AfamPropertyValue[,] newValues = new AfamPropertyValue[_cutProperties.Count, newCount];

                // Column i of the new grid reads old column i before the removed one and i+1 from
                // it onward, for every row.
                for (int i = 0; i < newCount; i++)
                {
                    int idx;

                    if (i < nameIndex)
                    {
                        idx = i;
                    }
                    else
                    {
                        idx = i + 1;
                    }

                    for (int j = 0; j < _cutProperties.Count; j++)
                    {
                        newValues[j, i] = _values[j, idx];
                    }
                }

                _values = newValues;
            }

            _assayNames.RemoveAt(nameIndex);
        }

        /// <summary>
        /// Renames every column that matches, not just the first. Cell values stay as they are;
        /// only later lookups by name change.
        /// </summary>
        public void RenameAssay(string oldName, string newName)
        {
            for (int i = 0; i < _assayNames.Count; i++)
            {
                if (_assayNames[i] == oldName)
                {
                    _assayNames[i] = newName;
                }
            }
        }

        /// <summary>
        /// Recomputes every cell in the first column with this assay's name. Before the grid exists
        /// there is nothing to recompute, and a null or unknown assay is ignored.
        /// </summary>
        public void AssayCharacterized(IAfamAssay assay)
        {
            if (_values == null)
            {
                // We don't have a summary table yet, so we don't need to do anything right now:
                return;
            }

            if (assay == null)
                return;

            int assayIndex = _assayNames.IndexOf(assay.Name);

            if (assayIndex < 0)
            {
                return;
            }

            int numProperties = _cutProperties.Count;

            for (int i = 0; i < numProperties; i++)
            {
                AfamCutProperty cutProperty = _cutProperties[i];

                int propertyIndex = i;

                _values[propertyIndex, assayIndex] = GetCutPropertyForAssay(assayIndex, cutProperty);
            }
        }

        /// <summary>
        /// Layout: int version 0, assay count, row count, each name, each row's own save, then a
        /// flag for whether the grid exists, then row by row a flag per cell followed by the cell's
        /// own save when present. The writer is not disposed, so the caller's stream stays open.
        /// </summary>
        public void Save(Stream saveStream, double dver = -1)
        {
            BinaryWriter writer = new BinaryWriter(saveStream);

            const int myVersion = 0;

            writer.Write(myVersion);

            writer.Write(_assayNames.Count);
            writer.Write(_cutProperties.Count);

            foreach (string name in _assayNames)
            {
                writer.Write(name);
            }
            // The writer is flushed before the row objects write to the same stream themselves, so
            // the bytes stay in order.
            writer.Flush();

            foreach (AfamCutProperty cp in _cutProperties)
            {
                cp.Save(saveStream, dver);
            }

            if (_values == null)
            {
                // Just save an empty flag:
                writer.Write(false);
            }
            else
            {
                writer.Write(true);

                for (int i = 0; i < _cutProperties.Count; i++)
                {
                    for (int j = 0; j < _assayNames.Count; j++)
                    {
                        AfamPropertyValue pv = _values[i, j];
                        if (pv == null)
                        {
                            writer.Write(false);
                        }
                        else
                        {
                            writer.Write(true);
                            // Flushed again before each cell writes directly to the stream, for
                            // the same ordering reason.
                            writer.Flush();
                            pv.Save(saveStream, dver);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the same layout as the other Save, but only for columns whose names are in
        /// exportAssays; all rows are always written.
        /// </summary>
        public void Save(Stream saveStream, List<string> exportAssays, double dver = -1)
        {
            BinaryWriter writer = new BinaryWriter(saveStream);

            const int myVersion = 0;

            writer.Write(myVersion);

            // Only names of this table's columns are written, each once, so the count is taken from them.
            writer.Write(_assayNames.Count(name => exportAssays.Contains(name)));
            writer.Write(_cutProperties.Count);

            // The names written here and the filtered cells below use the same test, so a reader
            // that expects as many cells per row as names read stays aligned.
            foreach (string name in _assayNames)
            {
                if (exportAssays.Contains(name))
                {
                    writer.Write(name);
                }
            }
            writer.Flush();

            foreach (AfamCutProperty cp in _cutProperties)
            {
                cp.Save(saveStream, dver);
            }

            if (_values == null)
            {
                // Just save an empty flag:
                writer.Write(false);
            }
            else
            {
                writer.Write(true);

                for (int i = 0; i < _cutProperties.Count; i++)
                {
                    for (int j = 0; j < _assayNames.Count; j++)
                    {
                        if (exportAssays.Contains(_assayNames[j]))
                        {
                            AfamPropertyValue pv = _values[i, j];
                            if (pv == null)
                            {
                                writer.Write(false);
                            }
                            else
                            {
                                writer.Write(true);
                                writer.Flush();
                                pv.Save(saveStream, dver);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the names, rows and grid from the layout that Save writes. Restored rows are
        /// appended to _cutProperties while the grid is indexed from 0 by restored rows only, so
        /// the two line up only when the table starts with no rows.
        /// </summary>
        public void Restore(Stream saveStream)
        {
            string aName;

            BinaryReader reader = new BinaryReader(saveStream);

            int version = reader.ReadInt32();

            int assayCount = reader.ReadInt32();
            int cpCount = reader.ReadInt32();

            _assayNames = new List<string>(assayCount);

            for (int i = 0; i < assayCount; i++)
            {
                aName = reader.ReadString();

                _assayNames.Add(aName);
            }

            int cpIdx = 0;

            // Maps each stored row to its kept position, or -1 if dropped; for three stored rows
            // with the second unusable, the map is [0,-1,1] and the grid gets 2 rows.
            int[] cpIdxLookup = new int[cpCount];

            for (int i = 0; i < cpCount; i++)
            {
                AfamCutProperty cp = new AfamCutProperty(_case);
                cp.Restore(saveStream);

                if ((cp.IsDescriptionItem == false) &&
                    ((cp.Property == null) ||
                     (cp.Property.Property == null) ||
                     string.IsNullOrEmpty(cp.Property.Property.Name)))
                {
                    // A null property, which should never happen now, 
                    // but might have in the past.  So, don't include
                    // it, but mark the cut property index as -1 so
                    // we skip over the serialized property value,
                    // if there is one.
                    cpIdxLookup[i] = -1;
                }
                else
                {
                    cpIdxLookup[i] = cpIdx;
                    // Rows restored here are not subscribed to PropertyInstanceChanged, so their
                    // cells change only through Refresh, AssayCharacterized or a rebuild.
                    _cutProperties.Add(cp);
                    cpIdx++;
                }
            }


            // Cells are read row by row with one flag each, in the same order Save wrote them.
            if (reader.ReadBoolean()) // values flag
            {
                _values = new AfamPropertyValue[cpIdx, assayCount];

                for (int i = 0; i < cpCount; i++)
                {
                    AfamPropertyValue pv;

                    // A dropped row's cell values are still read and discarded so that the stream
                    // position stays correct for the rows after it.
                    if (cpIdxLookup[i] < 0)
                    {
                        // Read (AND IGNORE) a property value per assay, as Save wrote them
                        for (int j = 0; j < assayCount; j++)
                        {
                            if (reader.ReadBoolean()) // value flag
                            {
                                pv = new AfamPropertyValue();
                                pv.Restore(saveStream);
                            }
                        }
                    }
                    else
                    {
                        var cp = _cutProperties[cpIdxLookup[i]];

                        IAfamPropertyInstance pi = cp.Property;

                        for (int j = 0; j < assayCount; j++)
                        {
                            if (reader.ReadBoolean()) // value flag
                            {
                                // Ordinary cells are created with their property and case before
                                // restoring, while description cells start plain, matching how
                                // GetCutPropertyForAssay creates them.
                                if (cp.DescriptionItem == AfamDescriptionItemType.NotItem)
                                {
                                    pv = new AfamPropertyValue(pi.Property, _case);
                                }
                                else
                                {
                                    pv = new AfamPropertyValue();
                                }

                                pv.Restore(saveStream);

                                _values[cpIdxLookup[i], j] = pv;
                            }
                            else
                            {
                                // An absent cell stays null, which the indexers return as-is;
                                // HasValues does not recompute it because the grid is no longer
                                // null.
                                _values[cpIdxLookup[i], j] = null;
                            }
                        }
                    }
                }
            }
            else
            {
                _values = null;
            }
        }
    }
}
