/*
 * Holds the descriptive metadata of one assay (identity, status, origin, dates and classification
 * levels) with a list of detail property instances and two arrays kept parallel to it: one bulk
 * value and one count of non-gap raw data points for each instance. The arrays are refreshed from
 * the assay that the owning case finds under this description's name. That happens through
 * explicit UpdateBulkDetails and UpdateDetailNPoints calls, or through the list's ListChanged
 * handler, which resizes, shifts, swaps or rebuilds them as instances change. Save and Restore
 * write and read a versioned binary layout in one fixed field order, and Restore skips or defaults
 * fields by the stored version number, so a field added to one must be added at the same position
 * in the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using BelneLia.TorroRex.Infrastructure;

using System.IO;

using System.Globalization;

namespace BelneLia.TorroRex.AfamData {
    /// <summary>
    /// Status, SetDirty, the ListChanged handler and the Update methods all dereference _case, so
    /// those members need a non-null owning case.
    /// </summary>
    class AfamAssayDescription : IAfamAssayDescription {
        /// <summary>
        /// Maps a requested format version passed to Save to the integer written in the header; for
        /// example Save(stream, 33.0) writes 7, while any other requested value writes
        /// _internalVersion.
        /// </summary>
        private static Dictionary<double, int> _versionMap = new Dictionary<double, int>() { {33.0, 7} };

        /// <summary>
        /// Owning case, which supplies the assay lookup by name and receives the dirty
        /// notifications; the copy constructor either shares the source's case or takes the one it
        /// is given.
        /// </summary>
        protected AfamCase _case = null;

        /// <summary>
        /// Header version written by default; Restore reads every field when the stored number is 7
        /// or above and skips or defaults fields for smaller numbers.
        /// </summary>
        private const int _internalVersion = 9;

        /// <summary>
        /// _status is a working status: UpdateBulkDetails and the ListChanged handler overwrite it
        /// with _mcstatus or _ccstatus depending on whether the assay uses molecular
        /// characterization, so a value set through Status can be replaced by the next refresh.
        /// </summary>
        private AfamAssayStatus _status = AfamAssayStatus.NotCharacterized;
        private AfamAssayStatus _ccstatus = AfamAssayStatus.NotCharacterized;
        private AfamAssayStatus _mcstatus = AfamAssayStatus.NotCharacterized;
        /// <summary>
        /// Created fresh for each instance, copies included, because the copy constructor does not
        /// assign it.
        /// </summary>
        Guid _ident = Guid.NewGuid();
        protected string _name = null;
        protected string _sampleid = null;
        protected string _country = null;
        protected string _region = null;
        protected string _description = null;
        protected string _well = null;
        protected string _PIMSTag = null;
        protected string _laboratoryName = null;

        protected DateTime _sampleDate;
        protected DateTime _assayDate;

        protected string _blendDetails = null;
        protected string _characterizedBy = null;
        protected DateTime _characterizationDate;
        protected string _characterizationNotes = null;

        /// <summary>
        /// Pairs a country name with the region it belongs to in the lookup table below.
        /// </summary>
        private class _countryRegion {
            public string _country;
            public string _region;
            public _countryRegion(string country, string region) {
                _country = country;
                _region = region;
            }
        }

        /// <summary>
        /// Order matters: UpdateDescription encodes a region as its one-based position here, so
        /// Europe becomes 4 and Unknown 11, and inserting an entry shifts the codes of all later
        /// regions.
        /// </summary>
        private static string[] _regionList = {"Africa", "Asia", "Australia", "Europe", "Latin America", "Middle East",
            "North Africa", "North America", "North Sea", "West Africa", "Unknown"};

        /// <summary>
        /// Consulted by the Region setter, which uses the first entry whose country matches, and by
        /// Countries, which lists entries in this order; names are compared with CompareTo, so case
        /// and trailing spaces matter.
        /// </summary>
        private static _countryRegion[] _countryRegionList = {
            new _countryRegion("Albania", "Europe"),
            new _countryRegion("Algeria", "North Africa"),
            new _countryRegion("Angola", "West Africa"),
            new _countryRegion("Argentina", "Latin America"),
            new _countryRegion("Australia", "Australia"),
            new _countryRegion("Austria", "Europe"),
            new _countryRegion("Azerbaijan", "Middle East"),
            new _countryRegion("Bahrain", "Middle East"),
            new _countryRegion("Belize", "Latin America"),
            new _countryRegion("Benin", "West Africa"),
            new _countryRegion("Bolivia", "Latin America"),
            new _countryRegion("Brazil", "Latin America"),
            new _countryRegion("Brunei", "Asia"),
            new _countryRegion("Cameroon", "West Africa"),
            new _countryRegion("Canada", "North America"),
            new _countryRegion("Chad", "North Africa"),
            new _countryRegion("China", "Asia"),
            new _countryRegion("Colombia", "Latin America"),
            new _countryRegion("Congo", "West Africa"),
            new _countryRegion("Cuba", "North America"),
            new _countryRegion("Czech Republic", "Europe"),
            new _countryRegion("Democratic Republic of Congo", "Africa"),
            new _countryRegion("Denmark", "North Sea"),
            new _countryRegion("Divided Zone", "Middle East"),
            new _countryRegion("Ecuador", "Latin America"),
            new _countryRegion("Egypt", "Middle East"),
            new _countryRegion("Equatorial Guinea", "West Africa"),
            new _countryRegion("FSU", "Asia"),
            new _countryRegion("Gabon", "West Africa"),
            new _countryRegion("Georgia", "Middle East"),
            new _countryRegion("Germany", "Europe"),
            new _countryRegion("Ghana", "West Africa"),
            new _countryRegion("Greece", "Europe"),
            new _countryRegion("Guatemala", "Latin America"),
            new _countryRegion("India", "Asia"),
            new _countryRegion("Indonesia", "Asia"),
            new _countryRegion("Indonesia/Australia Zone of Cooperation", "Australia"),
            new _countryRegion("Iran", "Middle East"),
            new _countryRegion("Iraq", "Middle East"),
            new _countryRegion("Italy", "Europe"),
            new _countryRegion("Ivory Coast", "West Africa"),
            new _countryRegion("Jugoslavia", "Europe"),
            new _countryRegion("Kazakhstan", "Asia"),
            new _countryRegion("Kuwait", "Middle East"),
            new _countryRegion("Libya", "North Africa"),
            new _countryRegion("Lithuania", "Europe"),
            new _countryRegion("Malaysia", "Asia"),
            new _countryRegion("Mauritania", "West Africa"),
            new _countryRegion("Mexico", "Latin America"),
            new _countryRegion("Morocco", "North Africa"),
            new _countryRegion("Mozambique", "Africa"),
            new _countryRegion("Netherlands", "North Sea"),
            new _countryRegion("New Guinea", "Australia"),
            new _countryRegion("New Zealand", "Australia"),
            new _countryRegion("Nigeria", "West Africa"),
            new _countryRegion("Norway", "North Sea"),
            new _countryRegion("Oman", "Middle East"),
            new _countryRegion("Pakistan", "Asia"),
            new _countryRegion("Papua New Guinea", "Australia"),
            new _countryRegion("Peru", "Latin America"),
            new _countryRegion("Philippines", "Asia"),
            new _countryRegion("Poland", "Europe"),
            new _countryRegion("Portugal", "Europe"),
            new _countryRegion("Qatar", "Middle East"),
            new _countryRegion("Romania", "Europe"),
            new _countryRegion("Russia", "Asia"),
            new _countryRegion("Saudi Arabia", "Middle East"),
            new _countryRegion("Saudi-Kuwait Neutral Zone", "Middle East"),
            new _countryRegion("South Africa", "Africa"),
            new _countryRegion("Spain", "Europe"),
            new _countryRegion("Sudan", "North Africa"),
            new _countryRegion("Suriname", "Latin America"),
            new _countryRegion("Syria", "Middle East"),
            new _countryRegion("Tanzania", "Africa"),
            new _countryRegion("Thailand", "Asia"),
            new _countryRegion("Trinidad and Tobago", "Latin America"),
            new _countryRegion("Tunisia", "North Africa"),
            new _countryRegion("Turkey", "Middle East"),
            new _countryRegion("Turkmenistan", "Asia"),
            new _countryRegion("Uganda", "Africa"),
            new _countryRegion("Ukraine", "Europe"),
            new _countryRegion("United Arab Emirates", "Middle East"),
            new _countryRegion("United Kingdom & Norway", "Europe"),
            new _countryRegion("United Kingdom", "North Sea"),
            new _countryRegion("United States of America", "North America"),
            new _countryRegion("Venezuela", "Latin America"),
            new _countryRegion("Vietnam", "Asia"),
            new _countryRegion("Yemen", "Middle East"),
            new _countryRegion("Zaire ", "West Africa"),
            new _countryRegion("Unknown", "Unknown"),
			new _countryRegion("Norway", "Europe")	
        };

        /// <summary>
        /// Classification levels; Save stores them as names and Restore maps unknown names to
        /// default levels.
        /// </summary>
        protected AfamAssaySulfurLevel _sulfurlevel;
        protected AfamAssayWeightLevel _weightlevel;
        /// <summary>
        /// _properties, _values and _dataPointCounts are parallel: slot i of each array belongs to
        /// instance i of the list. Either array may be null, meaning nothing is known yet; the
        /// accessors then report no value, or create a zero-filled count array on demand.
        /// </summary>
        protected AfamPropertyInstanceList _properties = null;
        protected IAfamPropertyValue[] _values = null;
        protected int[] _dataPointCounts = null;
        protected string _sourcereference;
        protected string _chemicalclass;
        protected string _profilename;
        /// <summary>
        /// Reset to 0 by the copy constructor, and its setter does not mark the case dirty.
        /// </summary>
        protected int _characterizedtype;

        /// <summary>
        /// Free-form text forms of the three dates, saved and restored verbatim next to the
        /// DateTime fields and never parsed from or into them here.
        /// </summary>
        protected string _sampleDateAsString;
        protected string _assayDateAsString;
        protected string _characterizationDateAsString;

        protected string _fromSource;

        /// <summary>
        /// Shared by Save and Restore; both sides must use the same culture, or DateTime.Parse
        /// could misread a date that ToString produced.
        /// </summary>
        private CultureInfo InvC = CultureInfo.InvariantCulture;


        /// <summary>
        /// Leaves all fields at their defaults; the property list is created later, on demand by
        /// DetailProperties or by Restore.
        /// </summary>
        public AfamAssayDescription(AfamCase parentCase) {
            _case = parentCase;
        }

        /// <summary>
        /// Copies every descriptive field from other, but rebuilds the property list against the
        /// chosen case and sizes the parallel arrays to the new list's length, padding missing
        /// slots with zero counts and null values. Value objects are assigned by reference, so the
        /// copy and the source share them, and an in-place ValueSI update made by UpdateBulkDetails
        /// on either one is seen by both.
        /// </summary>
        public AfamAssayDescription(AfamAssayDescription other, AfamCase otherCase = null) {
            if (otherCase == null) {
                _case = other._case;
            }
            else {
                _case = otherCase;
            }
            _name = other._name;
            _status = other._status;
            _ccstatus = other._ccstatus;
            _mcstatus = other._mcstatus;
            _sampleid = other._sampleid;
            _country = other._country;
            _region = other._region;
            _description = other._description;
            _well = other._well;
            _PIMSTag = other._PIMSTag;
            _laboratoryName = other._laboratoryName;
            _sampleDate = other._sampleDate;
            _sampleDateAsString = other._sampleDateAsString;
            _assayDate = other._assayDate;
            _assayDateAsString = other._assayDateAsString;
            _blendDetails = other._blendDetails;
            _characterizedBy = other._characterizedBy;
            _characterizationDate = other._characterizationDate;
            _characterizationDateAsString = other._characterizationDateAsString;
            _characterizationNotes = other._characterizationNotes;
            _sourcereference = other._sourcereference;
            _chemicalclass = other._chemicalclass;
            _sulfurlevel = other._sulfurlevel;
            _weightlevel = other._weightlevel;
            // Not copied: the copy starts with characterized type 0.
            _characterizedtype = 0;
            _profilename = other._profilename;
            _fromSource = other._fromSource;
            if (other._properties != null) {
                // The new list gets this copy's own handler, so later edits to it keep this copy's
                // arrays aligned without touching the source's arrays.
                _properties = new AfamPropertyInstanceList(other._properties, _case);
                _properties.ListChanged += new PropertyInstanceListChangedEventHandler(_properties_ListChanged);
                int n = _properties.Length;
                // Example: a copied list of 3 instances against a source with 2 counts and 2
                // values yields counts {c0, c1, 0} and values {v0, v1, null}; an empty copied list
                // leaves both arrays null.
                if (n > 0) {
                    _dataPointCounts = new int[n];
                    _values = new IAfamPropertyValue[n];
                    for (int i = 0; i < n; i++) {
                        if (other._dataPointCounts != null && other._dataPointCounts.Length > i) {
                            _dataPointCounts[i] = other._dataPointCounts[i];
                        } else {
                            _dataPointCounts[i] = 0;
                        }
                        if (other._values != null && other._values.Length > i) {
                            _values[i] = other._values[i];
                        } else {
                            _values[i] = null;
                        }
                    }
                } else {
                    _dataPointCounts = null;
                    _values = null;
                }
            }
        }

        /// <summary>
        /// Keeps _values and _dataPointCounts aligned with the property list after it changes.
        /// newLength is the list length after the change; Add, Remove and Merge build replacement
        /// arrays of that length, while Change edits the existing arrays in place.
        /// </summary>
        void _properties_ListChanged(object sender, PropertyInstanceListChangedEventArgs e) {
            int newLength = _properties.Length;
            // Add treats the new instance as occupying the last slot, so its data is written at
            // newLength - 1 and every earlier slot is copied unchanged.
            int insertIdx = newLength - 1;

            IAfamPropertyValue[] newValues = new IAfamPropertyValue[newLength];
            int[] newPointCounts = new int[newLength];

            switch (e.ChangeType) {
                case PropertyInstanceListChangeType.Add: {
                        // The assay is looked up by this description's name, so that name has to
                        // match an assay in the case for the refresh to find its data.
                        IAfamAssay assay = _case.FindAssay(_name);
                        if (_values == null) {
                            // Gotta do this first, but only to the detail props, or it will initialize with default bulk props
                            UpdateBulkDetails((AfamAssay)assay);
                        }
                        if (_dataPointCounts == null) {
                            // Gotta do this first, but only to the detail props, or it will initialize with default bulk props
                            UpdateDetailNPoints((AfamAssay)assay);
                        }
                        // The data written into the added slot is taken for the instance at
                        // e.NewIndex.
                        IAfamPropertyInstance newInstance = _properties[e.NewIndex];
                        // First do the bulk values, which are easy
                        for (int i = 0; i < insertIdx; i++) {
                            newValues[i] = _values[i];
                            newPointCounts[i] = _dataPointCounts[i];
                        }
                        // Now do the ones we added, by pulling the assay value
                        if (assay.AssayType == AfamAssayType.Characterized) {
                            // Only entries whose type is not Gap are counted; for example five raw
                            // values with two gaps give 3. A property with no raw values, or an
                            // assay that is not Characterized, gets 0.
                            var values = assay.MergedRawData.ValuesForProperty(newInstance);
                            if (values == null) {
                                newPointCounts[insertIdx] = 0;
                            } else {
                                int cnt = 0;
                                foreach (var kv in values) {
                                    if (kv.Value.VType != AfamValueType.Gap) {
                                        cnt++;
                                    }
                                }
                                newPointCounts[insertIdx] = cnt;
                            }
                        } else {
                            newPointCounts[insertIdx] = 0;
                        }
                        newValues[insertIdx] = null; // Now, we need to see if it exists in the assay
                        // The working status follows whichever characterization the assay uses; a
                        // bulk value is taken from the assay only when that status is Successful
                        // or Issues, otherwise the new slot stays null.
                        if (assay.MolecularCharacterization) {
                            _status = _mcstatus;
                        } else {
                            _status = _ccstatus;
                        }
                        if (_status == AfamAssayStatus.Successful || _status == AfamAssayStatus.Issues) {
                            newValues[insertIdx] = assay.BulkProperty(newInstance);
                        }
                        // The replacement arrays are installed only after the new slot has been
                        // filled.
                        _values = newValues;
                        _dataPointCounts = newPointCounts;
                    }
                    break;
                case PropertyInstanceListChangeType.Change: {
                    // A move from OldIndex to NewIndex is mirrored by swapping those two slots in
                    // both arrays, so counts {4, 7, 9} with indexes 0 and 2 become {9, 7, 4}; the
                    // slot at NewIndex is then recomputed from the assay, the same way Add fills a
                    // new slot.
                    int oldIndex = e.OldIndex;
                    int newIndex = e.NewIndex;
                    if (oldIndex != newIndex) {
                        // Put het dataPointCounts back in line with the list.
                        int a = _dataPointCounts[oldIndex];
                        int b = _dataPointCounts[newIndex];
                        _dataPointCounts[oldIndex] = b;
                        _dataPointCounts[newIndex] = a;

                        IAfamPropertyValue e1 = _values[oldIndex];
                        IAfamPropertyValue e2 = _values[newIndex];
                        _values[oldIndex] = e2;
                        _values[newIndex] = e1;
                    }

                    IAfamPropertyInstance instance = _properties[newIndex];
                    IAfamAssay assay1 = _case.FindAssay(_name);
                    if (assay1.AssayType == AfamAssayType.Characterized) {
                        var values = assay1.MergedRawData.ValuesForProperty(instance);
                        if (values == null) {
                            _dataPointCounts[newIndex] = 0;
                        } else {
                            int cnt = 0;
                            foreach (var kv in values) {
                                if (kv.Value.VType != AfamValueType.Gap) {
                                    cnt++;
                                }
                            }
                            _dataPointCounts[newIndex] = cnt;
                        }
                    } else {
                        _dataPointCounts[newIndex] = 0;
                    }
                    // Cleared first so that a status other than Successful or Issues leaves no
                    // stale value in the slot.
                    _values[newIndex] = null;
                    if (assay1.MolecularCharacterization) {
                        _status = _mcstatus;
                    } else {
                        _status = _ccstatus;
                    }

                    if (_status == AfamAssayStatus.Successful || _status == AfamAssayStatus.Issues) {
                        _values[newIndex] = assay1.BulkProperty(instance);
                    }
                    }
                    break;
                case PropertyInstanceListChangeType.Merge:
                    // we'll demand it gets set later
                    _values = newValues;
                    _dataPointCounts = newPointCounts;
                    // Merge discards every old slot: both arrays restart at the new length with
                    // nulls and zeros and are refilled from the assay, with bulk values staying
                    // null unless the status is Successful or Issues.
                    IAfamAssay assay2 = _case.FindAssay(_name);
                    UpdateBulkDetails(assay2 as AfamAssay);
                    UpdateDetailNPoints(assay2 as AfamAssay);
                    break;
                case PropertyInstanceListChangeType.Remove:
                    // Remove drops the slot at OldIndex and shifts later slots down by one; with a
                    // list going from 4 to 3 and OldIndex 1, new slots 0, 1 and 2 take old slots
                    // 0, 2 and 3.
                    int oldIdx = e.OldIndex;
                    for (int i = 0; i < newLength; i++ ) {
                        if (i < oldIdx) {
                            newPointCounts[i] = _dataPointCounts[i];
                            newValues[i] = _values[i];
                        } else {
                            newPointCounts[i] = _dataPointCounts[i + 1];
                            newValues[i] = _values[i + 1];
                        }
                    }
                    _values = newValues;
                    _dataPointCounts = newPointCounts;
                    break;
                // Other change types leave both arrays as they are.
                default:
                    break;
            }
        }

        #region IAfamAssayDescription Members

        /// <summary>
        /// Marks the case dirty only when the name actually changes. The name is also the key that
        /// Status and the refresh paths pass to FindAssay.
        /// </summary>
        public string Name {
            get {
                return _name;
            }
            set {
                if (_name != value) {
                    _name = value;
                    SetDirty();
                }
            }
        }

        /// <summary>
        /// Reports the status for the characterization the assay uses, read from _ccstatus or
        /// _mcstatus, and falls back to _status only when no assay is found under the name. The
        /// setter writes _status alone, so a value set here shows through this getter only while no
        /// assay is found.
        /// </summary>
        public AfamAssayStatus Status {
            get {
                IAfamAssay assay = _case.FindAssay(_name);
                if (assay == null) {
                    return _status;
                }
                if (!assay.MolecularCharacterization) {
                    return _ccstatus;
                } else {
                    return _mcstatus;
                }
            }
            set {
                _status = value;
                SetDirty();
            }
        }

        /// <summary>
        /// Status of the non-molecular characterization; Save and Restore keep it apart from
        /// _status and _mcstatus.
        /// </summary>
        public AfamAssayStatus CCStatus {
            get {
                return _ccstatus;
            }
            set {
                _ccstatus = value;
                SetDirty();
            }
        }

        public AfamAssayStatus MCStatus {
            get {
                return _mcstatus;
            }
            set {
                _mcstatus = value;
                SetDirty();
            }
        }

        /// <summary>
        /// From here on, setters mark the case dirty on every assignment, even when the value does
        /// not change; CharacterizedType and FromSource are the exceptions.
        /// </summary>
        public string SampleId {
            get {
                return _sampleid;
            }
            set {
                _sampleid = value;
                SetDirty();
            }
        }

        /// <summary>
        /// Stored as given and checked against the region only when Region is set afterwards, so
        /// set Country before Region if the pair should be validated.
        /// </summary>
        public string Country {
            get {
                return _country;
            }
            set {
                _country = value;
            }
        }

        /// <summary>
        /// Validates the stored country against the new region: the first table entry with the same
        /// country decides, and if its region differs the country is cleared. A country that is not
        /// in the table, a null region or an empty country is left alone. Example: country Ghana
        /// with region Europe clears the country, because Ghana's entry names West Africa.
        /// </summary>
        public string Region {
            get {
                return _region;
            }
            set {
                _region = value;
                if (_region != null && _country != null && _country.Length > 0) {
                    int regionListCount = _countryRegionList.Length;
                    for (int i = 0; i < regionListCount; i++) {
                        if (_country.CompareTo(_countryRegionList[i]._country) == 0) {
                            if (_region.CompareTo(_countryRegionList[i]._region) == 0) {
                                // OK
                                break;
                            } else {
                                // Not OK for this country, so blank it out.
                                _country = null;
                                break;
                            }
                        }
                    }
                }
            }
        }

        public string Description {
            get {
                return _description;
            }
            set {
                _description = value;
                SetDirty();
            }
        }

        public string Well {
            get {
                return _well;
            }
            set {
                _well = value;
                SetDirty();
            }
        }

        public string PIMSTag {
            get {
                return _PIMSTag;
            }
            set {
                _PIMSTag = value;
                SetDirty();
            }
        }

        public string LaboratoryName {
            get {
                return _laboratoryName;
            }
            set {
                _laboratoryName = value;
                SetDirty();
            }
        }

        /// <summary>
        /// SampleDate and SampleDateAsString are independent fields; setting one does not update
        /// the other.
        /// </summary>
        public DateTime SampleDate {
            get {
                return _sampleDate;
            }
            set {
                _sampleDate = value;
                SetDirty();
            }
        }

        public string SampleDateAsString {
            get {
                return _sampleDateAsString;
            }
            set {
                _sampleDateAsString = value;
                SetDirty();
            }
        }
        public DateTime AssayDate {
            get {
                return _assayDate;
            }
            set {
                _assayDate = value;
                SetDirty();
            }
        }
        public string AssayDateAsString {
            get {
                return _assayDateAsString;
            }
            set {
                _assayDateAsString = value;
                SetDirty();
            }
        }
        public string SourceReference {
            get {
                return _sourcereference;
            }
            set {
                _sourcereference = value;
                SetDirty();
            }
        }
        public string ChemicalClass {
            get {
                return _chemicalclass;
            }
            set {
                _chemicalclass = value;
                SetDirty();
            }
        }

        public string BlendDetails {
            get {
                return _blendDetails;
            }
            set {
                _blendDetails = value;
                SetDirty();
            }
        }

        public string CharacterizedBy {
            get {
                return _characterizedBy;
            }
            set {
                _characterizedBy = value;
                SetDirty();
            }
        }

        public DateTime CharacterizationDate {
            get {
                return _characterizationDate;
            }
            set {
                _characterizationDate = value;
                SetDirty();
            }
        }

        public string CharacterizationDateAsString {
            get {
                return _characterizationDateAsString;
            }
            set {
                _characterizationDateAsString = value;
                SetDirty();
            }
        }

        public string CharacterizationNotes {
            get {
                return _characterizationNotes;
            }
            set {
                _characterizationNotes = value;
                SetDirty();
            }
        }

        public string ProfileName {
            get {
                return _profilename;
            }
            set {
                _profilename = value;
                SetDirty();
            }
        }

        public int CharacterizedType {
            get {
                return _characterizedtype;
            }
            set {
                _characterizedtype = value;
                // I don't want to set dirty. It's derived
            }
        }

        public string FromSource {
            get {
                return _fromSource;
            }
            set {
                _fromSource = value;
                // No dirty
            }
        }

        public AfamAssaySulfurLevel SulfurLevel {
            get {
                return _sulfurlevel;
            }
            set {
                _sulfurlevel = value;
                SetDirty();
            }
        }

        public AfamAssayWeightLevel WeightLevel {
            get {
                return _weightlevel;
            }
            set {
                _weightlevel = value;
                SetDirty();
            }
        }

        /// <summary>
        /// Writes this description to saveStream in the order Restore reads it: version header,
        /// name, the three statuses, text fields and dates, the property list, the per-slot counts
        /// and values, then the fields that later versions added. The writer is not disposed, so
        /// the stream stays open for the nested saves and for the caller.
        /// </summary>
        public void Save(System.IO.Stream saveStream, double dver = -1.0) {
            // The first thing we want to do is weed out bogus property instances.
            int nonerror = 0;
            if (_properties != null) {
                // The index advances only when an entry is kept, because removing one shifts the
                // next entry into the same position; entries {ok, bad, ok} are checked at indexes
                // 0, 1, 1 and end as {ok, ok}.
                while (nonerror < _properties.PropertyInstances.Count()) {
                    IAfamPropertyInstance inst = _properties.PropertyInstances.ElementAt(nonerror);
                    if (inst == null || inst.Property == null) {
                        // We can't abort - some of these might have crept in by accident on earlier versions.
                        _properties.RemovePropertyInstanceAt(nonerror);
                    } else {
                        nonerror++;
                    }
                }
            }

            BinaryWriter binaryWriter = new BinaryWriter(saveStream);

            // A requested version found in _versionMap is written in its mapped form; otherwise,
            // including the default -1, the header is _internalVersion. Only the header changes:
            // every later field is still written, and dver is passed on to the nested saves.
            if (dver > -1.0) {
                if (_versionMap.ContainsKey(dver)) {
                    binaryWriter.Write(_versionMap[dver]);
                } else {
                    binaryWriter.Write(_internalVersion);
                }
            } else {
                binaryWriter.Write(_internalVersion);
            }
            binaryWriter.Flush();

            // Null strings are written as empty strings; for most fields Restore turns an empty
            // string back into null.
            if (_name == null) {
                binaryWriter.Write("");
            } else {
                binaryWriter.Write(_name);
            }

            // Statuses are stored as names; any status other than the three listed, ChangedInputs
            // included, is written as NotCharacterized.
            binaryWriter.Write(this._status == AfamAssayStatus.Successful ? "Successful" :
                                this._status == AfamAssayStatus.Failed ? "Failed" :
                                this._status == AfamAssayStatus.Issues ? "Issues" :
                                "NotCharacterized");

            binaryWriter.Write(this._ccstatus == AfamAssayStatus.Successful ? "Successful" :
                                this._ccstatus == AfamAssayStatus.Failed ? "Failed" :
                                this._ccstatus == AfamAssayStatus.Issues ? "Issues" :
                                "NotCharacterized");

            binaryWriter.Write(this._mcstatus == AfamAssayStatus.Successful ? "Successful" :
                                this._mcstatus == AfamAssayStatus.Failed ? "Failed" :
                                this._mcstatus == AfamAssayStatus.Issues ? "Issues" :
                                "NotCharacterized");
            binaryWriter.Flush();

            WriteValueOrBlank(binaryWriter, this._sampleid);
            WriteValueOrBlank(binaryWriter, this._country);
            WriteValueOrBlank(binaryWriter, this._region);
            WriteValueOrBlank(binaryWriter, this._description);
            WriteValueOrBlank(binaryWriter, this._well);
            WriteValueOrBlank(binaryWriter, this._PIMSTag);
            WriteValueOrBlank(binaryWriter, this._laboratoryName);
            // Written with the invariant culture so the date does not depend on the current culture info
            binaryWriter.Write(this._sampleDate.ToString(InvC));
            WriteValueOrBlank(binaryWriter, this._blendDetails);
            WriteValueOrBlank(binaryWriter, this._characterizedBy);
            // Written with the invariant culture so the date does not depend on the current culture info
            binaryWriter.Write(this._characterizationDate.ToString(InvC));

            WriteValueOrBlank(binaryWriter, this._characterizationNotes);
            binaryWriter.Flush();
            // A boolean flag tells Restore whether a property list follows.
            if (_properties == null) {
                binaryWriter.Write(false);
            }
            else {
                binaryWriter.Write(true);
                // The list writes itself directly to saveStream, so its bytes sit between this
                // flag and the value count.
                _properties.Save(saveStream,dver);
            }
            // The count written is the property list length, not _values.Length. Each slot then
            // holds a flag and, when set, a point count, followed by a flag and, when set, the saved value.
            if (_values == null) {
                binaryWriter.Write(0);
            } else {
                // Restore rejects a count larger than the length of the list it has just restored,
                // which ties this count to the list written above.
                binaryWriter.Write(_properties.Length);
                for (int i = 0; i < _properties.Length; i++) {
                    if (_dataPointCounts == null || i >= _dataPointCounts.Length) {
                        binaryWriter.Write(false);
                    } else {
                        binaryWriter.Write(true);
                        binaryWriter.Write(_dataPointCounts[i]);
                    }
                    if (_values[i] == null) {
                        binaryWriter.Write(false);
                    } else {
                        binaryWriter.Write(true);
                        binaryWriter.Flush();
                        // The value writes itself to the stream directly, straight after its true
                        // flag, and Restore creates and restores it for the property at the same
                        // index.
                        _values[i].Save(saveStream,dver);
                    }
                }
            }

            WriteValueOrBlank(binaryWriter, this._sourcereference);
            WriteValueOrBlank(binaryWriter, this._chemicalclass);
            // Sulfur and weight levels are stored as names; an unlisted sulfur level is written as
            // VeryLow and an unlisted weight level as Medium, the same defaults Restore gives to
            // unknown names.
            binaryWriter.Write(this._sulfurlevel == AfamAssaySulfurLevel.High ? "High" :
                                        this._sulfurlevel == AfamAssaySulfurLevel.Low ? "Low" :
                                        this._sulfurlevel == AfamAssaySulfurLevel.Medium ? "Medium" :
                                        this._sulfurlevel == AfamAssaySulfurLevel.VeryHigh ? "VeryHigh" :
                                        "VeryLow");

            binaryWriter.Flush();
            binaryWriter.Write(this._weightlevel == AfamAssayWeightLevel.ExtraHeavy ? "ExtraHeavy" :
                                        this._weightlevel == AfamAssayWeightLevel.ExtraLight ? "ExtraLight" :
                                        this._weightlevel == AfamAssayWeightLevel.Heavy ? "Heavy" :
                                        this._weightlevel == AfamAssayWeightLevel.Light ? "Light" :
                                        "Medium");
            binaryWriter.Flush();

            // Restore reads the assay date only for stored versions above 2, and the profile name
            // and characterized type only above 3.
            binaryWriter.Write(this._assayDate.ToString(InvC));
            binaryWriter.Flush();

            WriteValueOrBlank(binaryWriter, this._profilename);

            binaryWriter.Write(this._characterizedtype);

            // Restore reads these four strings only for stored versions above 5 and 6
            // respectively, and keeps them exactly as read.
            WriteValueOrBlank(binaryWriter, this._assayDateAsString);
            WriteValueOrBlank(binaryWriter, this._sampleDateAsString);
            WriteValueOrBlank(binaryWriter, this._characterizationDateAsString);
            WriteValueOrBlank(binaryWriter, this._fromSource);
        }

        /// <summary>
        /// Writes a length-prefixed string, replacing null with an empty string, and flushes after
        /// each field.
        /// </summary>
        protected void WriteValueOrBlank(System.IO.BinaryWriter w, string val) {
            if (val == null) {
                w.Write("");
            } else {
                w.Write(val);
            }
            w.Flush();
            return;
        }

        /// <summary>
        /// Reads fields in the order Save writes them and uses the stored version number to decide
        /// which fields exist. It replaces this description's state without marking the case dirty;
        /// fields that the stored version does not contain keep their current values unless a
        /// default is assigned below.
        /// </summary>
        public void Restore(System.IO.Stream saveStream) {
            BinaryReader binaryReader = new BinaryReader(saveStream);

            // Every version check below compares against this header; for example a stored 7 takes
            // every branch through version > 6 but still gets the version < 8 correction of the
            // molecular status.
            int version = binaryReader.ReadInt32();

            string s = binaryReader.ReadString();
            if (s.Length > 0) {
                _name = s;
            }
            else {
                _name = null;
            }

            s = binaryReader.ReadString();
            if (s.CompareTo("Successful") == 0) {
                _status = AfamAssayStatus.Successful;
            } else if (s.CompareTo("Failed") == 0) {
                _status = AfamAssayStatus.Failed;
            } else if (s.CompareTo("Issues") == 0) {
                _status = AfamAssayStatus.Issues;
            } else {
                _status = AfamAssayStatus.NotCharacterized;
            }

            // Versions 5 and later store the conventional and molecular characterization statuses
            // separately after the working status.
            if (version > 4) {
                s = binaryReader.ReadString();
                if (s.CompareTo("Successful") == 0) {
                    _ccstatus = AfamAssayStatus.Successful;
                }
                else if (s.CompareTo("Failed") == 0) {
                    _ccstatus = AfamAssayStatus.Failed;
                }
                else if (s.CompareTo("Issues") == 0) {
                    _ccstatus = AfamAssayStatus.Issues;
                }
                else {
                    _ccstatus = AfamAssayStatus.NotCharacterized;
                }
                s = binaryReader.ReadString();
                if (s.CompareTo("Successful") == 0) {
                    _mcstatus = AfamAssayStatus.Successful;
                }
                else if (s.CompareTo("Failed") == 0) {
                    _mcstatus = AfamAssayStatus.Failed;
                }
                else if (s.CompareTo("Issues") == 0) {
                    _mcstatus = AfamAssayStatus.Issues;
                }
                else {
                    _mcstatus = AfamAssayStatus.NotCharacterized;
                }
                // Autocorrect
                if (_mcstatus == AfamAssayStatus.Successful && version < 8) {
                    // A stored Successful molecular status from a version below 8 is read as
                    // Issues, so such files never restore a Successful molecular status.
                    _mcstatus = AfamAssayStatus.Issues;
                }
            } else {
                // Fill in out-of-band values.
                _ccstatus = _status;
                // Before version 5 only one status was stored; it becomes the conventional status
                // and the molecular status starts as NotCharacterized.
                _mcstatus = AfamAssayStatus.NotCharacterized;
            }

            // Text fields follow in Save's order; an empty string becomes null.
            s = binaryReader.ReadString();
            if (s.Length > 0) {
                _sampleid = s;
            }
            else {
                _sampleid = null;
            }

            s = binaryReader.ReadString();
            if (s.Length > 0) {
                _country = s;
            }
            else {
                _country = null;
            }

            s = binaryReader.ReadString();
            if (s.Length > 0) {
                _region = s;
            }
            else {
                _region = null;
            }

            s = binaryReader.ReadString();
            if (s.Length > 0) {
                _description = s;
            }
            else {
                _description = null;
            }

            s = binaryReader.ReadString();
            if (s.Length > 0) {
                _well = s;
            }
            else {
                _well = null;
            }

            s = binaryReader.ReadString();
            if (s.Length > 0) {
                _PIMSTag = s;
            }
            else {
                _PIMSTag = null;
            }

            s = binaryReader.ReadString();
            if (s.Length > 0) {
                _laboratoryName = s;
            }
            else {
                _laboratoryName = null;
            }

                                // Now consistent with the way it was saved.
            s = binaryReader.ReadString();
            if (s.Length > 0) {
                // Save writes DateTime.ToString with the invariant culture, so parsing with the
                // same culture restores the value; an empty string maps to DateTime.MinValue.
                _sampleDate = DateTime.Parse(s, InvC);
            } else {
                _sampleDate = DateTime.MinValue;
            }

            // Version 0 files hold three more strings here, read and discarded so that later reads
            // stay aligned with the stream.
            if (version < 1) {
                s = binaryReader.ReadString();
                s = binaryReader.ReadString();
                s = binaryReader.ReadString();
            }

            s = binaryReader.ReadString();
            if (s.Length > 0) {
                _blendDetails = s;
            }
            else {
                _blendDetails = null;
            }

            s = binaryReader.ReadString();
            if (s.Length > 0) {
                _characterizedBy = s;
            }
            else {
                _characterizedBy = null;
            }

                                // Now consistent with the way it was saved.
            s = binaryReader.ReadString();
            if (s.Length > 0) {
                _characterizationDate = DateTime.Parse(s, InvC );
            } else {
                _characterizationDate = DateTime.MinValue;
            }

            s = binaryReader.ReadString();
            if (s.Length > 0) {
                _characterizationNotes = s;
            }
            else {
                _characterizationNotes = null;
            }

            // Version 0 files hold three more strings here as well, which are read and dropped.
            if (version < 1) {
                s = binaryReader.ReadString();
                s = binaryReader.ReadString();
                s = binaryReader.ReadString();
            }

            // The list is restored before the handler is attached, so restoring it does not run
            // the ListChanged refresh.
            if (binaryReader.ReadBoolean()) {
                _properties = new AfamPropertyInstanceList(_case, null);
                _properties.Restore(saveStream);
                _properties.ListChanged += new PropertyInstanceListChangedEventHandler(_properties_ListChanged);
            }
            else {
                _properties = null;
            }

            int nvalues = binaryReader.ReadInt32();
            // A negative count, a positive count with no list, or a count above the list length
            // throws InvalidDataException; for example a list of 3 with a stored count of 5 fails
            // here. A smaller count is accepted and leaves the arrays shorter than the list.
            if (nvalues < 0 || (nvalues > 0 && (_properties == null || nvalues > _properties.Length))) {
                throw new InvalidDataException("Invalid bulk value count in assay description.");
            }
            if (nvalues == 0) {
                _values = null;
                _dataPointCounts = null;
            }
            else {
                // Value objects are created for the property at the same index of the restored
                // list, which is why the check above bounds nvalues by the list length.
                _values = new AfamPropertyValue[nvalues];
                _dataPointCounts = new int[nvalues];
                for (int i = 0; i < nvalues; i++) {
                    // Version 1 files store every point count without a presence flag; later
                    // versions store a flag and read a count only when it is set, using 0
                    // otherwise.
                    if (version < 2) {
                        _dataPointCounts[i] = binaryReader.ReadInt32();
                    } else {
                        Boolean flag = binaryReader.ReadBoolean();
                        _dataPointCounts[i] = flag ? binaryReader.ReadInt32() : 0;
                    }

                    if (binaryReader.ReadBoolean()) {
                        _values[i] = new AfamPropertyValue(_properties[i].Property, _case);
                        _values[i].Restore(saveStream);
                    }
                    else {
                        _values[i] = null;
                    }
                }
            }

            // The fields below exist only from version 1 on; for version 0 they keep whatever this
            // object held before Restore.
            if (version > 0) { // end of version 0
                s = binaryReader.ReadString();
                if (s.Length > 0) {
                    _sourcereference = s;
                }
                else {
                    _sourcereference = null;
                }
                // Two spellings of one source reference are replaced by SystemLibrary1 when read.
                if (_sourcereference == "Eni S.p.A.") {
                    _sourcereference = "SystemLibrary1";
                }
                if (_sourcereference == "Eni S.p.A") {
                    _sourcereference = "SystemLibrary1";
                }

                s = binaryReader.ReadString();
                if (s.Length > 0) {
                    _chemicalclass = s;
                }
                else {
                    _chemicalclass = null;
                }

                // Unknown names fall back to VeryLow for sulfur and Medium for weight, matching
                // the defaults Save writes for unlisted levels.
                s = binaryReader.ReadString();
                if (s.CompareTo("High") == 0) {
                    _sulfurlevel = AfamAssaySulfurLevel.High;
                }
                else if (s.CompareTo("Low") == 0) {
                    _sulfurlevel = AfamAssaySulfurLevel.Low;
                }
                else if (s.CompareTo("Medium") == 0) {
                    _sulfurlevel = AfamAssaySulfurLevel.Medium;
                }
                else if (s.CompareTo("VeryHigh") == 0) {
                    _sulfurlevel = AfamAssaySulfurLevel.VeryHigh;
                }
                else {
                    _sulfurlevel = AfamAssaySulfurLevel.VeryLow;
                }

                s = binaryReader.ReadString();
                if (s.CompareTo("ExtraHeavy") == 0) {
                    _weightlevel = AfamAssayWeightLevel.ExtraHeavy;
                }
                else if (s.CompareTo("ExtraLight") == 0) {
                    _weightlevel = AfamAssayWeightLevel.ExtraLight;
                }
                else if (s.CompareTo("Heavy") == 0) {
                    _weightlevel = AfamAssayWeightLevel.Heavy;
                }
                else if (s.CompareTo("Light") == 0) {
                    _weightlevel = AfamAssayWeightLevel.Light;
                }
                else {
                    _weightlevel = AfamAssayWeightLevel.Medium;
                }
            }

            if (version > 2) { // end of version 2
                s = binaryReader.ReadString();
                if (s.Length > 0) {
                    _assayDate = DateTime.Parse(s, InvC );
                }
                else {
                    _assayDate = DateTime.MinValue;
                }
            }
            // Unlike the other text fields, an empty profile name leaves the current value in
            // place instead of setting null.
            if (version > 3) { // end of version 3
                s = binaryReader.ReadString();
                if (s.Length > 0) {
                    _profilename = s;
                }

                _characterizedtype = binaryReader.ReadInt32();
            }

            // The three date strings are kept exactly as read, so an empty string stays empty
            // instead of becoming null.
            if (version > 5) { // end of version 5
                _assayDateAsString = binaryReader.ReadString();
                _sampleDateAsString = binaryReader.ReadString();
                _characterizationDateAsString = binaryReader.ReadString();
            }

            if (version > 6) { // end of version 6
                _fromSource = binaryReader.ReadString();
            }
        }

        /// <summary>
        /// With no region set, returns every table country in table order; otherwise returns only
        /// the countries whose entry names that region, so North Sea gives Denmark, Netherlands,
        /// Norway and United Kingdom. A region with no entries yields null, not an empty array.
        /// </summary>
        public string[] Countries {
            get {
                int regionListCount = _countryRegionList.Length;
                string[] list = null;
                if (_region == null || _region.Length == 0) {
                    list = new string[regionListCount];
                    for (int i = 0; i < regionListCount; i++) {
                        list[i] = _countryRegionList[i]._country;
                    }
                } else {
                    // A table-sized scratch array collects the matches, which are then copied into
                    // an array of exactly cnt entries.
                    string[] t = new string[regionListCount];
                    int cnt = 0;
                    for (int i = 0; i < regionListCount; i++) {
                        if (_region.CompareTo(_countryRegionList[i]._region) == 0) {
                            t[cnt++] = _countryRegionList[i]._country;
                        }
                    }
                    if (cnt > 0) {
                        list = new string[cnt];
                        for (int i = 0; i < cnt; i++) {
                            list[i] = t[i];
                        }
                        t = null;
                    }
                }
                return list;
            }
        }

        /// <summary>
        /// Returns the shared static array itself, so a caller writing into it changes the list for
        /// every instance and shifts the region codes that UpdateDescription produces.
        /// </summary>
        public string[] Regions {
            get {
                return _regionList;
            }
        }

        /// <summary>
        /// Creates an empty list on first access and subscribes the handler, so the parallel arrays
        /// stay aligned with edits made through the returned list; the result is never null.
        /// </summary>
        public IAfamPropertyInstanceList DetailProperties {
            get {
                if (_properties == null) {
                    _properties = new AfamPropertyInstanceList(_case, null);
                    _properties.ListChanged +=
                            new PropertyInstanceListChangedEventHandler(_properties_ListChanged);
                }
                return _properties;
            }
        }

        /// <summary>
        /// Returns null when there is no list, no value array, or the index is outside the list's
        /// range; a slot can also hold null when the status did not allow a bulk value.
        /// </summary>
        public IAfamPropertyValue DetailBulkValue(int index) {
            if (_properties == null) {
                return null;
            }
            if (_values == null) {
                return null;
            }
            int maxProps = _properties.Length;
            if (index > -1 && index < maxProps) {
                return _values[index];
            }
            return null;
        }

        // Do NOT just let this access the instance hash. Doing so will make for insane
        // behaviors due to the way the .NET collection is get/set, and the default property mechanism.
        public IAfamPropertyValue DetailBulkValue(IAfamPropertyInstance property) {
            if (_properties == null) {
                return null;
            }
            if (property == null) {
                return null;
            }
            if (_values == null) {
                return null;
            }
            // The slot is found by the instance's current position in the list, so the value
            // follows the instance as the handler swaps or shifts slots.
            int i = _properties.IndexOf(property);
            if (i > -1) {
                return _values[i];
            }
            return null;
        }
    
        /// <summary>
        /// Returns -1 when there is no list or the index is outside it, so callers can tell a
        /// missing entry from a real count of 0; a null count array is first replaced by zeros
        /// sized to the list.
        /// </summary>
        public int DetailNumberOfPoints(int index) {
            if (_properties == null) {
                return -1;
            }
            int maxProps = _properties.Length;
            if (_dataPointCounts == null) {
                _dataPointCounts = new int[maxProps];
            }
            if (index > -1 && index < maxProps) {
                return _dataPointCounts[index];
            }
            return -1;
        }

        // Do NOT just let this access the instance hash. Doing so will make for insane
        // behaviors due to the way the .NET collection is get/set, and the default property mechanism.
        public int DetailNumberOfPoints(IAfamPropertyInstance property) {
            if (_properties == null) {
                return -1;
            }
            if (property == null) {
                return -1;
            }
            // An instance that is not in the list gives index -1, and the method then returns -1.
            int i = _properties.IndexOf(property);
            if (_dataPointCounts == null) {
                _dataPointCounts = new int[_properties.Length];
            }
            if (i > -1) {
                return _dataPointCounts[i];
            }
            return -1;
        }

        // Called by the host app, or by the app-side raw data UI, after the assay is replaced.
        // Note that the assay will then need to do an UpdateFromOtherAssay.
        public void UpdateDetailNPoints(AfamAssay assay) {
            if (_properties == null)  {
                return;
            }
            if (_dataPointCounts == null) {
                _dataPointCounts = new int[_properties.Length];
            }
            // Each slot is recounted from raw data: back-blend assays use the heavy stream's raw
            // values, otherwise Characterized assays use their merged raw data, and any other
            // assay gives 0. Gap entries are not counted, and an instance without a property gets
            // 0.
            for (int i = 0; i < _properties.Length; i++) {
                IAfamPropertyInstance inst = _properties[i];
                IEnumerable<KeyValuePair<IAfamCutDescription, IAfamPropertyValue>> values = null;
                if (assay.IsBackBlend) {
                    values = assay.BackBlend.HeavyStreamRaw.ValuesForProperty(inst);
                } else if (assay.AssayType == AfamAssayType.Characterized) {
                    values = assay.MergedRawData.ValuesForProperty(inst);
                }
                if (values == null || inst.Property == null) {
                    _dataPointCounts[i] = 0;
                } else {
                    int cnt = 0;
                    foreach (var kv in values) {
                        if (kv.Value.VType != AfamValueType.Gap) {
                            cnt++;
                        }
                    }
                    _dataPointCounts[i] = cnt;
                }
            }
            // The case is marked dirty on every call that has a list, even when no count changed.
            SetDirty();
        }

        /// <summary>
        /// A null assay is ignored because casting null yields null; an assay of another
        /// implementing type makes the cast throw InvalidCastException.
        /// </summary>
        public void UpdateDetailNPoints(IAfamAssay assay) {
            AfamAssay a = (AfamAssay)assay;
            if (a != null) {
                UpdateDetailNPoints(a);
            }
        }

        // Call this and it will update the bulk properties with the current (presumed) know values.
        public void UpdateBulkDetails(AfamAssay assay) {
            // Refreshes every bulk slot from assay.BulkProperty only when the status for the
            // assay's characterization is Successful or Issues; otherwise the slots and the dirty
            // state are left alone, though _status is still updated.
            if (_properties == null) {
                return;
            }

            if (assay.MolecularCharacterization) {
                _status = _mcstatus;
            } else {
                _status = _ccstatus;
            }

            if (_status == AfamAssayStatus.Successful || _status == AfamAssayStatus.Issues) {
                if (_values == null) {
                    _values = new IAfamPropertyValue[_properties.Length];
                }
                for (int i = 0; i < _properties.Length; i++) {
                    IAfamPropertyInstance inst = _properties[i];
                    IAfamPropertyValue val = assay.BulkProperty(inst);
                    // A missing assay value clears the slot, an empty slot takes the assay's
                    // object, and an existing object is updated in place through ValueSI, so
                    // references held elsewhere, such as a copy made by the copy constructor, see
                    // the new number.
                    if (val == null) {
                        _values[i] = null;
                    }
                    else if (_values[i] == null) {
                        _values[i] = val;
                    }
                    else {
                        _values[i].ValueSI = val.ValueSI;
                    }
                }

                SetDirty();
            }
        }

        #endregion

        /// <summary>
        /// Builds a code from up to three leading characters of PIMSTag (or of the name when
        /// PIMSTag is empty), the region's one-based position in _regionList (0 when unset or not
        /// listed), and the year of the sample date (the current year when it is MinValue).
        /// Example: PIMSTag ABCDE and region Europe give ABC4 followed by the year. When PIMSTag is
        /// empty, _name must be non-null.
        /// </summary>
        private void UpdateDescription() {
            string s;
            if (_PIMSTag != null && _PIMSTag.Length > 0) {
                s = _PIMSTag.Substring(0, Math.Min(_PIMSTag.Length, 3));
            } else {
                s = _name.Substring(0, Math.Min(_name.Length, 3));
            }

            string r = "X";
            if (_region == null) {
                r = "0";
            } else {
                for (int i = 0; i < _regionList.Length; i++) {
                    if (_regionList[i] == _region) {
                        r = (i + 1).ToString();
                        break;
                    }
                }
                if (r.CompareTo("X") == 0) {
                    r = "0";
                }
            }

            string d;
            if (_sampleDate == DateTime.MinValue) {
                d = DateTime.Now.Year.ToString();
            }
            else {
                d = _sampleDate.Year.ToString();
            }

            string id = s + r + d;
            // A code equal to the current description leaves the description and the dirty state
            // untouched.
            if ( _description != null && id.CompareTo(_description) == 0) {
                return;
            }
            int postfix = 0;

            ASCIIEncoding enc = new ASCIIEncoding();
            // While another description in the case already has the code, two uppercase letters
            // derived from an increasing counter are appended to the base code and the search
            // repeats; counter 0 gives AA and counter 1 gives AB.
            while (true) {
                IAfamAssayDescription assay = _case.FindAssayWithDescription(id);
                
                if (assay == null) {
                    break;
                }
                
                int c = postfix;
                int c1 = c % 10;
                int c2 = (c - c1) / 26;
                
                Byte[] b = new Byte[2];
                c2 += 65;
                c1 += 65;
                b[0] = (Byte)c2;
                b[1] = (Byte)c1;
                id = s + r + d + enc.GetString(b);
                postfix++;
            }

            _description = id;
            SetDirty();
        }

        /// <summary>
        /// Forwards to the owning case; a description has no dirty flag of its own.
        /// </summary>
        public void SetDirty() {
            _case.SetDirty();
        }

        /// <summary>
        /// Marks each status that is not NotCharacterized as ChangedInputs, leaving
        /// NotCharacterized statuses as they are, then passes the change on to the assay found
        /// under this name and marks the case dirty.
        /// </summary>
        private void SetInputChanged() {
            if (_status != AfamAssayStatus.NotCharacterized) {
                _status = AfamAssayStatus.ChangedInputs;
            }
            if (_mcstatus != AfamAssayStatus.NotCharacterized) {
                _mcstatus = AfamAssayStatus.ChangedInputs;
            }
            if (_ccstatus != AfamAssayStatus.NotCharacterized) {
                _ccstatus = AfamAssayStatus.ChangedInputs;
            }
            if (_name != null) {
                IAfamAssay assay = _case.FindAssay(_name);
                if (assay != null) {
                    (assay as AfamAssay).SetInputChanged();
                }
            }
            _case.SetDirty();
        }
    }
}
