using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// SelectedCaseMCLibraryVersions
    /// This encapsulates the library versions to use in the MC assay calculations.
    /// 
    /// It is meant to be part of the SelectedCase class.  Each case may have a set of
    /// library versions that can be altered to study / compare different results.  This
    /// class is separated out to simplify the save / restore of data in the .afam file.
    /// </summary>
    class SelectedCaseMCLibraryVersions : ISelectedCaseMCLibraryVersions
    {
        /// <summary>
        /// These distillation fields are not read or written by any member of this class.
        /// </summary>
        private int _intervalVersion;
        private double _ibp;
        private double _fbp;
        private int _D2887option;
        private int _curveFitOption;
        private int _D86method;

        public string MCAssayVersion
        {
            get
            {
                return _mCAssayVersion;
            }
            set
            {
                _mCAssayVersion = value;
            }
        }

        public string MolClassVersion
        {
            get
            {
                return _molClassVersion;
            }
            set
            {
                _molClassVersion = value;
            }
        }

        public string MolModelPureVersion
        {
            get
            {
                return _molModelPureVersion;
            }
            set
            {
                _molModelPureVersion = value;
            }
        }

        public string MolModelGenVersion
        {
            get
            {
                return _molModelGenVersion;
            }
            set
            {
                _molModelGenVersion = value;
            }
        }

        public string MolecularBasedLibraryVersion
        {
            get
            {
                return _molecularBasedLibraryVersion;
            }
            set
            {
                _molecularBasedLibraryVersion = value;
            }
        }

        /// <summary>
        /// Starting as empty strings keeps the getters from returning null before a constructor
        /// assigns them.
        /// </summary>
        private string _mCAssayVersion = "";
        private string _molClassVersion = "";
        private string _molModelPureVersion = "";
        private string _molModelGenVersion = "";
        private string _molecularBasedLibraryVersion = "";

        //Default constructor initializer
        public SelectedCaseMCLibraryVersions()
        {
            // Used when a case gives no version; all five libraries get the same default.
            MCAssayVersion = "V12.0.0.CustomLib";
            MolClassVersion = "V12.0.0.CustomLib";
            MolModelPureVersion = "V12.0.0.CustomLib";
            MolModelGenVersion = "V12.0.0.CustomLib";
            MolecularBasedLibraryVersion = "V12.0.0.CustomLib";
        }

        //constructor
        public SelectedCaseMCLibraryVersions(string selectVersion)
        {
            MCAssayVersion = selectVersion;
            MolClassVersion = selectVersion;
            MolModelPureVersion = selectVersion;
            MolModelGenVersion = selectVersion;
            MolecularBasedLibraryVersion = selectVersion;
        }
    }
}
