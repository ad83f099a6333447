/*
 * Declares the library's enumerations, most numbered implicitly from zero in declaration order. An
 * alias takes the value of the member it is set to, so it compares equal to that member, and
 * turning such a value into a name may give either spelling. Only AfamValueType starts below zero,
 * and only CAP starts at one.
 */
namespace BelneLia.TorroRex.Infrastructure
{
    // Where the files spell one member in several ways, the fullest file's name is the member and
    // the other spellings are aliases of the member their callers mean.

    public enum AfamAssayStatus
    {
        NotCharacterized,
        Successful,
        Issues,
        Failed,
        ChangedInputs,
        Processing,
        /// <summary>
        /// Dirty and NotValidated equal Failed, which is 3, and AFAM_ASSAYSTATUS_REGRESSION equals
        /// NotCharacterized, which is 0. Processing, which is 5, has no alias.
        /// </summary>
        AFAM_ASSAYSTATUS_REGRESSION = NotCharacterized,
        AFAM_ASSAYSTATUS_UPTODATE = Successful,
        AFAM_ASSAYSTATUS_OUTDATE = Failed,
        AFAM_ASSAYSTATUS_DELTA = ChangedInputs,
        Ok = Successful,
        Calculated = Successful,
        Characterized = Successful,
        Dirty = Failed,
        NotValidated = Failed,
        DataChanged = ChangedInputs
    }

    public enum AfamAssaySulfurLevel
    {
        VeryLow,
        Low,
        Medium,
        High,
        VeryHigh
    }

    public enum AfamAssayType
    {
        Assay,
        Blend,
        AFAM_ASSAYTYPE_UNKNOWN = Assay,
        /// <summary>
        /// This Characterized is 0, while AfamAssayStatus.Characterized is 1, so the two differ
        /// once converted to int.
        /// </summary>
        Characterized = Assay
    }

    public enum AfamAssayWeightLevel
    {
        ExtraLight,
        Light,
        Medium,
        Heavy,
        ExtraHeavy
    }

    public enum AfamComponentSource
    {
        Built_in,
        Modified,
        User,
        /// <summary>
        /// Assay equals User, which is 2, so an assay-sourced component cannot be told apart from a
        /// user one.
        /// </summary>
        Assay = User
    }

    public enum AFAMCutCrudesPropertyCutMapMode
    {
        PropertyCutMapModeAll,
        PropertyCutMapModeParticular
    }

    public enum AFAMCutCrudesPropertyExcelFormulaUseType
    {
        /// <summary>
        /// Nuetral, spelled as declared, is 0 and so is the default of an unassigned field of this
        /// type.
        /// </summary>
        Nuetral,
        Include,
        Exclude
    }

    public enum AFAMCutCrudesTowerCutType
    {
        None,
        Feed,
        Loss,
        Product,
        Ignore,
        Swing,
        ProductAssay,
        /// <summary>
        /// FeedStreamCut is 1 like Feed, and ActivityModel is 3 like Product.
        /// </summary>
        FeedStreamCut = Feed,
        ActivityModel = Product
    }

    public enum AfamDescriptionItemType
    {
        Unknown,
        TBPStream1,
        TBPStream2,
        TBPCut,
        Density,
        LightCut,
        LightStream1,
        LightStream2,
        MolecularWeight,
        ReducedCrudeOilCut,
        SulfurWeightPercent,
        IP,
        Miscellaneous,
        WindowCut,
        /// <summary>
        /// These descriptive names reuse the item slots above: AssayDate is 1 like TBPStream1, and
        /// Well is 13 like WindowCut. A stored value cannot show which of the two meanings was
        /// meant.
        /// </summary>
        AssayDate = TBPStream1,
        CharacterizationDate = LightStream2,
        CharacterizationNotes = LightStream1,
        CharacterizedBy = TBPStream2,
        Country = TBPCut,
        Description = Density,
        LabName = LightCut,
        PIMSTag = MolecularWeight,
        Region = ReducedCrudeOilCut,
        SampleDate = SulfurWeightPercent,
        SampleID = IP,
        SourceReference = Miscellaneous,
        Well = WindowCut,
        NotItem = Unknown
    }

    public enum AfamDisplayContext
    {
        None,
        Input,
        Output,
        All
    }

    public enum AfamGradientType
    {
        None,
        Increasing,
        Decreasing
    }

    public enum AfamGuidePointTableColumns
    {
        Input,
        Ignore,
        GuidePoint,
        GuidePointIgnore,
        PredictedValue,
        AdjustedPredictedValue
    }

    public enum AfamPropertyClass
    {
        Internal,
        Component,
        Distillation,
        OutputOnly,
        ComponentClass = Component
    }

    public enum AfamPropertyRange
    {
        Whole,
        Range,
        NO_RANGE = Whole
    }

    public enum AfamRelative
    {
        Equal,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual,
        EqualOrAbove,
        EqualOrBelow,
        /// <summary>
        /// Max is 5 and Min is 6, the same as EqualOrAbove and EqualOrBelow, not GreaterThan or
        /// LessThan.
        /// </summary>
        Max = EqualOrAbove,
        Min = EqualOrBelow
    }

    /// <summary>
    /// With no members, its default value 0 has no name, and any other value can only come from a
    /// cast.
    /// </summary>
    public enum AfamStreamType
    {
    }

    public enum AfamValueState
    {
        Normal,
        Maximum,
        Minimum,
        Invalid
    }

    public enum AfamValueType
    {
        /// <summary>
        /// Because this member is -1, the next one, None, is 0, then Real is 1, String 3, DateTime
        /// 6 and VTYPE_IDVALUE 7. The aliases below fold onto seven of these nine values.
        /// </summary>
        AFAM_VALTYPE_npos = -1,
        None,
        Real,
        Relative,
        String,
        Integer,
        Boolean,
        DateTime,
        VTYPE_IDVALUE,
        AFAM_UNDEF = None,
        AFAM_VALTYPE_None = None,
        NO_VALUE_TYPE = None,
        NOVALUE = None,
        NoValue = None,
        Empty = None,
        Gap = None,
        Missing = None,
        NotSet = None,
        Unknown = None,
        AFAM_DOUBLE = Real,
        AFAM_VALTYPE_Real = Real,
        DOUBLE = Real,
        SIValue = Real,
        Defined = Real,
        VTYPE_REALVALUE = Real,
        /// <summary>
        /// RelativeValue and ConstantValue both read as Relative, which is 2.
        /// </summary>
        RelativeValue = Relative,
        ConstantValue = Relative,
        AFAM_STRING = String,
        AFAM_VALTYPE_String = String,
        STRING = String,
        Text = String,
        VTYPE_STRVALUE = String,
        AFAM_INT = Integer,
        AFAM_VALTYPE_Integer = Integer,
        INTEGER = Integer,
        IntegerValue = Integer,
        VTYPE_INTVALUE = Integer,
        BooleanValue = Boolean,
        VTYPE_BOOLVALUE = Boolean,
        AFAM_DATE = DateTime
    }

    public enum AssayChangeType
    {
        InputChanged,
        Characterized,
        ResultChanged,
        Deleting,
        Renaming,
        Modifying = InputChanged
    }

    public enum BulkOption
    {
        ByCut,
        ByWholeCrude,
        ByCutAndWhole
    }

    /// <summary>
    /// Numbering starts at 1, so default(CAP), which is 0, matches no member.
    /// </summary>
    public enum CAP
    {
        SpceWithPenn = 1,
        SpceWithSpgrav = 2,
        SpceWithDHC = 3,
        SpceApp = 4
    }

    public enum CutSetChangeType
    {
        /// <summary>
        /// Numbered the same as PropertyInstanceListChangeType: Add is 0 and Merge is 3, with
        /// Insert equal to Add.
        /// </summary>
        Add,
        Remove,
        Change,
        Merge,
        Insert = Add
    }

    public enum PropertyInstanceListChangeType
    {
        Add,
        Remove,
        Change,
        Merge,
        Insert = Add,
        PropertiesItemAdded = Add
    }

    // A run mode is the int that the host hands to AfamCaseManager.SetAFAMRunMode.
    public enum RunMode
    {
        /// <summary>
        /// The host example casts member 1 to int; RUNMODE_XML is 13, and RUNMODE_UNDEFINED is 0
        /// like Unknown.
        /// </summary>
        Unknown,
        PIMS,
        HYSYS,
        RefSYS,
        AdvOPT,
        ControlPanel,
        Online,
        Capping,
        AMXL,
        XLBuilder,
        RunPimsOnly,
        RunPowerRunOnly,
        RUNMODE_AAMDLL,
        RUNMODE_XML,
        RUNMODE_UNDEFINED = Unknown
    }

    public enum ViscosityFitOption
    {
        /// <summary>
        /// LogLog, the only member, is 0 and so also the default.
        /// </summary>
        LogLog
    }
}
