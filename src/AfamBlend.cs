/*
 * Combines several assays into one blended assay, keeping a private copy of each member and its
 * fraction, keyed by the name of the matching assay in the case. Members are copied when they are
 * added or when a blend is copied. A change handler on the case's original assay moves an entry on
 * rename, or flags it dirty when it is modified. UpdateAssay then takes a fresh copy of the
 * original and clears the flag, and UpdatedAssays lists the members still flagged. Blend and
 * BlendMC pass the copies and fractions to the case's calculator. Save writes every member in
 * full, while Restore reads either that layout or an older one that stores only names and looks
 * them up in the case.
 */
namespace BelneLia.TorroRex.AfamData {

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Infrastructure;
    using System.IO;

    internal class AfamBlend : AfamAssay, IAfamBlend
    {
        /// <summary>
        /// Per-member record holding the private copy, its fraction, and whether the case's
        /// original has changed since that copy was taken.
        /// </summary>
        private class _assayInfo 
        {
            public AfamAssay _assay;
            public double _fraction;
            public bool _isDirty;
        }

        #region PropertyBackingFields
        
        /// <summary>
        /// One basis for the whole blend; the overloads of AddAssay and SetFraction that take
        /// isByWeight overwrite it for every member, not just the one passed in.
        /// </summary>
        private bool _isByWeight = true;

        /// <summary>
        /// Keyed by the original assay's name. Assays, Fractions, Blend, BlendMC and Save all walk
        /// Values of this one dictionary, so with no change in between, the i-th fraction belongs
        /// to the i-th assay.
        /// </summary>
        private Dictionary<string, _assayInfo> _assayList = new Dictionary<string, _assayInfo>();

        #endregion

        // Need to keep a list of the blends and other assay which assays have been updated.
        // Calls for updates will then update only the dependant assays that have been changed
        // Reset the updated assay list after each Update operation.

        private bool _updatedAssays;

        /// <summary>
        /// Initializes a new instance of the <see cref="AfamBlend"/> class.
        /// </summary>
        public AfamBlend(AfamCase myCase, AfamAssayDescription desc) 
            :base("", myCase, desc)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AfamBlend"/> class.
        /// </summary>
        public AfamBlend(string name, AfamCase myCase, AfamAssayDescription desc) 
            : base(name, myCase, desc)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AfamBlend"/> class.
        /// </summary>
        public AfamBlend(string name, AfamBlend other, AfamAssayDescription desc, AfamCase myCase)
            : base(other, name, desc, myCase, false)
        {
            // The copy starts clean: each member is copied again rather than shared with the other
            // blend, and every dirty flag is reset to false.
            _isByWeight = other._isByWeight;

            foreach (KeyValuePair<string, _assayInfo> kvp in other._assayList)
            {
                // instead of copying over the assay I will create a copy
                // and register for its change event 
                string assayName = kvp.Key;
                _assayInfo theAssayInfo = kvp.Value;

                _assayInfo newAssayInfo = new _assayInfo();
                AfamAssay newAssay = CopyAssay(theAssayInfo._assay);
                newAssayInfo._assay = newAssay;
                newAssayInfo._fraction = theAssayInfo._fraction;
                newAssayInfo._isDirty = false;
                _assayList.Add(assayName, newAssayInfo);
                
                // The handler goes on the case's assay of that name, not on the other blend's
                // copy, so this blend follows the case directly; if the case has no such assay the
                // entry is kept but is never marked dirty.
                AfamAssay originalAssay = (AfamAssay)_case.FindAssay(assayName);
                if (originalAssay != null) originalAssay.AssayChanged += new AssayChangedEventHandler(theAssay_AssayChanged);
            }
        }

        public override AfamAssayType AssayType
        {
            get { return AfamAssayType.Blend; }
        }
   
        public bool IsByWeight 
        { 
            get { return this._isByWeight;  }
            set
            {
                // Comparing first means assigning the current value does not call SetInputChanged.
                if (IsByWeight != value)
                {
                    _isByWeight = value;
                    SetInputChanged();
                }
            }
        }

        public void AddAssay(IAfamAssay assay, double fraction)
        {
            if (assay == null) return;
            // A name that is already a member is ignored, so its fraction stays as it was;
            // SetFraction is the way to change it.
            if (_assayList.ContainsKey(assay.Name) != true)
            {
                // The explicit cast throws InvalidCastException if the object is not an AfamAssay.
                AfamAssay theAssay = (AfamAssay)assay;

                // The blend keeps a copy, so later edits to the original reach the blend only
                // through UpdateAssay, after the handler below has flagged the entry.
                AfamAssay newAssay = CopyAssay(theAssay);
                _assayInfo newAssayInfo = new _assayInfo();
                newAssayInfo._assay = newAssay;
                newAssayInfo._fraction = fraction;
                newAssayInfo._isDirty = false;
                _assayList.Add(assay.Name, newAssayInfo);

                if (assay.AssayType == AfamAssayType.Assay)
                {
                    var assayTable = assay.MergedRawData;
                }

                theAssay.AssayChanged += new AssayChangedEventHandler(theAssay_AssayChanged);
                
                SetInputChanged();
            }
        }

        public void AddAssay(IAfamAssay assay, double fraction, bool isByWeight)
        {
            // The flag is written directly, so this path does not call SetInputChanged for the
            // basis change itself; AddAssay calls it only when the assay is new.
            _isByWeight = isByWeight;
            AddAssay(assay, fraction);
        }

        private AfamAssay CopyAssay(AfamAssay assay)
        {
            AfamAssay newAssay;
            AfamAssayDescription newDesc = new AfamAssayDescription((AfamAssayDescription)assay.Description, null);
            // Only the Assay type is copied as a table; any other type is cast to AfamBlend, whose
            // copy constructor copies that blend's own members in turn.
            if (assay.AssayType == AfamAssayType.Assay)
            {
                newAssay = new AfamAssayTable((AfamAssayTable)assay, assay.Name, newDesc, _case, false);
            }
            else
            {
                newAssay = new AfamBlend(newDesc.Name, (AfamBlend)assay, newDesc, _case);
            }

            return newAssay;
        }

        private void theAssay_AssayChanged(object sender, AssayChangedEventArgs e)
        {
            // On rename the entry moves to the new key and keeps its fraction and dirty flag.
            // Dictionary.Add throws if the new name is already a key, and the indexer throws if
            // the old name is absent.
            if (e._changeType == AssayChangeType.Renaming)
            {
                _assayInfo theAssayInfo = _assayList[e._oldName];
                _assayList.Remove(e._oldName);
                _assayList.Add(e._name, theAssayInfo);
                // The copy takes the new name too, as UpdatedAssays and Save report members by it.
                theAssayInfo._assay.Description.Name = e._name;

            }
            else if ((e._changeType == AssayChangeType.Modifying) || (e._changeType == AssayChangeType.Characterized))
            {
                // record the change here; the copy is refreshed later through UpdateAssay
                _assayList[e._name]._isDirty = true;
                
                _updatedAssays = true;
            }
        }

        public bool RemoveAssay(IAfamAssay assay)
        {
            if (assay == null) return false;
            if (_assayList.ContainsKey(assay.Name) != true) return false;
            // SetInputChanged is called before the entry is removed, so it runs even though the
            // return value comes from the removal.
            SetInputChanged();
            // The change handler attached in AddAssay is taken off, so later edits of the original
            // no longer look up the removed entry.
            ((AfamAssay)assay).AssayChanged -= new AssayChangedEventHandler(theAssay_AssayChanged);
            return _assayList.Remove(assay.Name);
        }

        public bool RemoveAssay(string name)
        {
            if (_assayList.ContainsKey(name) != true) return false;
            SetInputChanged();
            // The handler is on the case's assay of that name, not on the copy held here.
            AfamAssay original = (AfamAssay)_case.FindAssay(name);
            if (original != null)
            {
                original.AssayChanged -= new AssayChangedEventHandler(theAssay_AssayChanged);
            }
            return _assayList.Remove(name);
        }

        /// <summary>
        /// Yields the private copies, not the case's originals, lazily, so changes to the list
        /// during enumeration affect what is seen.
        /// </summary>
        public IEnumerable<IAfamAssay> Assays
        {
            get
            {
                foreach (_assayInfo theAssayInfo in _assayList.Values)
                {
                    yield return theAssayInfo._assay;
                }
            }
        }


        /// <summary>
        /// ElementAt on Values walks the same order as Assays, so fractions[i] pairs with the i-th
        /// assay yielded there.
        /// </summary>
        public double[] Fractions
        {
            get
            {
                double[] fractions = new double[_assayList.Count];
                for (int i = 0; i < _assayList.Count; i++)
                {
                    _assayInfo theAssayInfo = _assayList.Values.ElementAt(i);
                    fractions[i] = theAssayInfo._fraction;
                }
                return fractions;
            }
        }

        /// <summary>
        /// The fraction is stored as given: nothing here checks its range or makes the fractions
        /// add up to any total.
        /// </summary>
        public bool SetFraction(IAfamAssay assay, double fraction)
        {
            if (assay == null) return false;
            if (_assayList.ContainsKey(assay.Name) != true) return false;
            _assayInfo theAssayInfo = _assayList[assay.Name];
            theAssayInfo._fraction = fraction;
            SetInputChanged();
            return true;
        }

        public bool SetFraction(IAfamAssay assay, double fraction, bool isByWeight)
        {
            _isByWeight = isByWeight;
            return SetFraction(assay, fraction);
        }


        /// <summary>
        /// Works on the copies, so members flagged dirty but not yet refreshed with UpdateAssay are
        /// blended with their old data.
        /// </summary>
        public bool Blend()
        {
            bool success = false;
            List <IAfamAssay> assays = new List<IAfamAssay>();
            List<double> fractions = new List<double>();
            foreach (_assayInfo theAssayInfo in _assayList.Values)
            {
                assays.Add(theAssayInfo._assay);
                fractions.Add(theAssayInfo._fraction);
            }
            // A return of 0 means success; any other value leaves all three statuses Dirty and the
            // characterization date unchanged.
            if (_case.Calculator().Blend_Calculation(assays, fractions, IsByWeight, string.Empty, this) == 0)
            {
                _desc.Status = AfamAssayStatus.Calculated;
                _desc.CCStatus = AfamAssayStatus.Calculated;
                _desc.MCStatus = AfamAssayStatus.Calculated;

                _desc.CharacterizationDate = DateTime.Now;
                _desc.CharacterizationDateAsString = _desc.CharacterizationDate.ToShortDateString();
                
                success = true;
            }
            else
            {
                _desc.Status = AfamAssayStatus.Dirty;
                _desc.CCStatus = AfamAssayStatus.Dirty;
                _desc.MCStatus = AfamAssayStatus.Dirty;
            }
            // Called on both paths, so even a failed blend marks the object as needing a save.
            SetDirty();

            return success;
        }
        
        public bool BlendMC()
        {
            bool success = false;
            List<IAfamAssay> assays = new List<IAfamAssay>();
            List<double> fractions = new List<double>();
            foreach (_assayInfo theAssayInfo in _assayList.Values)
            {
                assays.Add(theAssayInfo._assay);
                fractions.Add(theAssayInfo._fraction);
            }

            var calculator = _case.Calculator();

            // The flag is read once, and its first result alone picks the routine: false runs
            // Blend_CalculationMC, true runs RegressCaseParametersMC, both on the same assays and
            // fractions.
            bool bUseMCCaseRegUtility = calculator.UseMCCaseRegressionUtility();
            calculator.UseMCCaseRegressionUtility();
            calculator.UseMCCaseRegressionUtility();

            int iRet = -1;
            if (!bUseMCCaseRegUtility)
                iRet = calculator.Blend_CalculationMC(assays, fractions, IsByWeight, string.Empty, this);
            else
                iRet = calculator.RegressCaseParametersMC(assays, fractions, IsByWeight, string.Empty, this);

            // Same outcome handling as Blend: 0 sets Calculated and stamps the date, anything else
            // sets Dirty.
            if (iRet == 0)
            {
                _desc.Status = AfamAssayStatus.Calculated;
                _desc.CCStatus = AfamAssayStatus.Calculated;
                _desc.MCStatus = AfamAssayStatus.Calculated;

                _desc.CharacterizationDate = DateTime.Now;
                _desc.CharacterizationDateAsString = _desc.CharacterizationDate.ToShortDateString();

                success = true;
            }
            else
            {
                _desc.Status = AfamAssayStatus.Dirty;
                _desc.CCStatus = AfamAssayStatus.Dirty;
                _desc.MCStatus = AfamAssayStatus.Dirty;
            }
            SetDirty();

            return success;
        }

        /// <summary>
        /// Refreshes the assay from original in the collection and removes it from the updated 
        /// assay list
        /// </summary>
        /// <param name="name">Name of the Assay to update.</param>
        public void UpdateAssay(string name)
        {
            // If the case no longer has the assay, the member is dropped from the blend instead of
            // being refreshed.
            IAfamAssay origAssay = _case.FindAssay(name);
            if (origAssay == null)
            {
                _assayList.Remove(name);
                return;
            }

            // The indexer throws KeyNotFoundException if name is in the case but not a member of
            // this blend.
            _assayInfo theAssayInfo = _assayList[name];
            // this removes old copy
            AfamAssay newAssay = CopyAssay((AfamAssay)origAssay);           
            theAssayInfo._assay = newAssay;

            theAssayInfo._isDirty = false;
            // The flag is recomputed by scanning every entry. For example, with two members dirty,
            // updating one leaves the other flagged, so the flag goes back to true.
            _updatedAssays = false;
            
            // check to see if there are any dirty ones left
            foreach (_assayInfo ai in _assayList.Values)
            {
                if (ai._isDirty)
                {
                    _updatedAssays = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Yields nothing unless the flag is set, and it reads the dirty flags at enumeration time,
        /// not when the property is read.
        /// </summary>
        public IEnumerable<string> UpdatedAssays
        {
            get
            {
                if (_updatedAssays)
                {
                    foreach (_assayInfo ai in _assayList.Values)
                    {
                        if (ai._isDirty)
                        {
                            yield return ai._assay.Name;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// call the case's save method; it will deal with saving a copy of the blend
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool SaveAsAssay(string name)
        {
            return _case.BlendAsAssay(this, name);
        }

        public override void CreateCharacterizationTable()
        {
            // A new table replaces any earlier one each time this runs.
            _characterizationTable = new AfamPropertiesForCutsTable(_case, this);
            
            IAfamCutSet newCuts = _characterizationTable.Cuts;
            IAfamPropertyInstanceList theProperties = _characterizationTable.Properties;
            foreach (_assayInfo theAssayInfo in _assayList.Values)
            {
                AfamAssay theAssay = theAssayInfo._assay;

                // Only plain assays with merged raw data add properties; nested blends add none.
                if (theAssay.AssayType == AfamAssayType.Assay && theAssay.MergedRawData != null)
                {
                    IAfamPropertyInstanceList theOtherProperties = theAssay.MergedRawData.Properties;
                    theProperties.Merge(theOtherProperties);
                }
            }
            
            // When no member gave any properties, three default property instances are created so
            // the table is not empty.
            if (theProperties.Length <= 0)
            {
                theProperties.CreatePropertyInstance("StdLiquidDensity");
                theProperties.CreatePropertyInstance("Watson K");
                theProperties.CreatePropertyInstance("KinematicViscosity").Parameter.ValueSI = 38;
            }

            // Eight cuts are made; after Whole Crude, each cut's upper temperature equals the next
            // cut's lower one, e.g. Light Naphtha ends at 110 where Heavy Naphtha begins.
            IAfamCutDescription cdesc = newCuts.CreateCut();
            cdesc.Name = "Whole Crude";
            cdesc.LowerTemperature.ValueSI = -12345.0;
            cdesc.UpperTemperature.ValueSI = 12345.0;

            cdesc = newCuts.CreateCut();
            cdesc.Name = "Off Gases";
            cdesc.LowerTemperature.ValueSI = -12345;
            cdesc.UpperTemperature.ValueSI = 70;


            cdesc = newCuts.CreateCut();
            cdesc.Name = "Light Naphtha";
            cdesc.LowerTemperature.ValueSI = 70;
            cdesc.UpperTemperature.ValueSI = 110;

            cdesc = newCuts.CreateCut();
            cdesc.Name = "Heavy Naphtha";
            cdesc.LowerTemperature.ValueSI = 110;
            cdesc.UpperTemperature.ValueSI = 221.1;

            cdesc = newCuts.CreateCut();
            cdesc.Name = "Light Distillate";
            cdesc.LowerTemperature.ValueSI = 221.1;
            cdesc.UpperTemperature.ValueSI = 304.4;

            cdesc = newCuts.CreateCut();
            cdesc.Name = "Heavy Distillate";
            cdesc.LowerTemperature.ValueSI = 304.4;
            cdesc.UpperTemperature.ValueSI = 371.1;

            cdesc = newCuts.CreateCut();
            cdesc.Name = "Gas Oil";
            cdesc.LowerTemperature.ValueSI = 371.1;
            cdesc.UpperTemperature.ValueSI = 537.8;

            cdesc = newCuts.CreateCut();
            cdesc.Name = "Residue";
            cdesc.LowerTemperature.ValueSI = 537.8;
            cdesc.UpperTemperature.ValueSI = 12345.0;

            // The base call comes last, after the cuts and properties it works on are in place.
            base.CreateCharacterizationTable();
        }

        // Increment the internal version when changes are made to what is saved. 
        // Generally, these version changes only tweak the numbers used by the base class to preserve backwards compatibility.
        private const int _internalVersion = 2;
        public override void Save(Stream saveStream, double dver = -1)
        {
            _isDirty = false;    // Set before the save, because we do not want to save as dirty.

            BinaryWriter mywriter = new BinaryWriter(saveStream);
            // Flushing pushes the writer's bytes into the stream before base.Save writes to the
            // same stream, so the pieces land in the order they were written.
            mywriter.Write(1);
            mywriter.Flush();
            base.Save(saveStream, dver);
            
            // new version number
            mywriter.Write(_internalVersion);

            mywriter.Write(_isByWeight);
            // After the count, each member is written as its fraction, then its description, then
            // its own data, which is the order Restore reads for version 2.
            mywriter.Write(_assayList.Count);
            foreach (_assayInfo theAssayInfo in _assayList.Values)
            {
                mywriter.Write(theAssayInfo._fraction);
                // Flushed again because the description and assay Save calls write to the stream
                // directly, not through this writer.
                mywriter.Flush();
                
                var tAssyDesc = theAssayInfo._assay.Description as AfamAssayDescription;

                tAssyDesc.Save(saveStream, dver);
                theAssayInfo._assay.Save(saveStream, dver);
            }
        }

        public override void Restore(Stream saveStream)
        {
            string theName;

            BinaryReader myreader = new BinaryReader(saveStream);
            base.Restore(saveStream);

            // Version 0 has no blend-level basis flag and a boolean after each member, version 1
            // stores member names only, and version 2 stores full copies.
            int internalVersion = myreader.ReadInt32();  // Not changing the refVersion number, just codify the other structural  changes.
            
            if (internalVersion > 0) // versions 1 ,2
            {
                _isByWeight = myreader.ReadBoolean();
            }

            int numAssays = myreader.ReadInt32();
            for (int i = 0; i < numAssays; i++)
            {
                AfamAssay theAssay = null;
                double frac;
                // In this older layout the case's own assay object is stored as the member, not a
                // copy.
                if (internalVersion < 2)
                {
                    theName = myreader.ReadString();
                    theAssay = _case.FindAssay(theName) as AfamAssay;
                    frac = myreader.ReadDouble();
                    // As in AddAssay, the change handler goes on the case's assay, so renames and
                    // modifications of it mark this entry dirty.
                    if (theAssay != null)
                    {
                        theAssay.AssayChanged += new AssayChangedEventHandler(theAssay_AssayChanged);
                    }
                }
                else
                {
                    frac = myreader.ReadDouble();
               
                    AfamAssayDescription ad = new AfamAssayDescription(_case);
                    ad.Restore(saveStream);
                    theName = ad.Name;
                    int type = myreader.ReadInt32();
                    // Type 0 restores an assay table; any other value restores a nested blend,
                    // which reads its own members the same way.
                    if (type == 0)
                    {
                        AfamAssayTable tass = new AfamAssayTable(theName, _case, ad);
                        tass.Restore(saveStream);
                        theAssay = tass;
                    }
                    else
                    {
                        AfamBlend tblnd = new AfamBlend(_case, ad);
                        tblnd.Restore(saveStream);
                        theAssay = tblnd;
                    }
                }
                if (internalVersion < 1)
                {
                    // Read only to move the stream past the value; the member's own basis flag is
                    // not kept.
                    bool assayIsByWeight = myreader.ReadBoolean();
                }
                // A member the case no longer holds is left out, as UpdateAssay drops one.
                if (theAssay == null)
                {
                    continue;
                }

                _assayInfo theAssayInfo = new _assayInfo();
                theAssayInfo._assay = theAssay;
                theAssayInfo._fraction = frac;
                _assayList.Add(theName, theAssayInfo);
            }

            // Cleared at the end so that a freshly restored blend does not count as changed.
            _isDirty = false;
        }
    }
}
