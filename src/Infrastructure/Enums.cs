namespace BelneLia.TorroRex.Infrastructure
{
    public enum AfamAssayStatus
    {
        Ok,
        AFAM_ASSAYSTATUS_DELTA,
        AFAM_ASSAYSTATUS_OUTDATE,
        AFAM_ASSAYSTATUS_REGRESSION,
        AFAM_ASSAYSTATUS_UPTODATE,
        ChangedInputs,
        Failed,
        Issues,
        NotCharacterized,
        Successful,
        DataChanged,
        Processing,
        Calculated,
        Dirty,
        NotValidated,
        Characterized
    }

    public enum AfamAssaySulfurLevel
    {
        High,
        Low,
        Medium,
        VeryHigh,
        VeryLow
    }

    public enum AfamAssayType
    {
        AFAM_ASSAYTYPE_UNKNOWN,
        Characterized,
        Assay,
        Blend
    }

    public enum AfamAssayWeightLevel
    {
        ExtraHeavy,
        ExtraLight,
        Heavy,
        Light,
        Medium
    }

    public enum AfamComponentSource
    {
        Built_in,
        Modified,
        User,
        Assay
    }

    public enum AFAMCutCrudesPropertyCutMapMode
    {
        PropertyCutMapModeAll,
        PropertyCutMapModeParticular
    }

    public enum AFAMCutCrudesPropertyExcelFormulaUseType
    {
        Exclude,
        Include,
        Nuetral
    }

    public enum AFAMCutCrudesTowerCutType
    {
        Feed,
        Ignore,
        Loss,
        None,
        Product,
        Swing,
        ActivityModel,
        ProductAssay,
        FeedStreamCut
    }

    public enum AfamDescriptionItemType
    {
        Density,
        IP,
        LightCut,
        LightStream1,
        LightStream2,
        Miscellaneous,
        MolecularWeight,
        ReducedCrudeOilCut,
        SulfurWeightPercent,
        TBPCut,
        TBPStream1,
        TBPStream2,
        Unknown,
        WindowCut,
        AssayDate,
        CharacterizationDate,
        CharacterizationNotes,
        CharacterizedBy,
        Country,
        Description,
        LabName,
        NotItem,
        PIMSTag,
        Region,
        SampleDate,
        SampleID,
        SourceReference,
        Well
    }

    public enum AfamDisplayContext
    {
        All,
        Input,
        None,
        Output
    }

    public enum AfamGradientType
    {
        Decreasing,
        Increasing,
        None
    }

    public enum AfamGuidePointTableColumns
    {
        AdjustedPredictedValue,
        GuidePoint,
        GuidePointIgnore,
        Ignore,
        Input,
        PredictedValue
    }

    public enum AfamPropertyClass
    {
        ComponentClass,
        Component,
        Distillation,
        Internal,
        OutputOnly
    }

    public enum AfamPropertyRange
    {
        Range,
        Whole,
        NO_RANGE
    }

    public enum AfamRelative
    {
        Max,
        Min,
        Equal,
        EqualOrAbove,
        EqualOrBelow,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual
    }

    public enum AfamValueState
    {
        Invalid,
        Maximum,
        Minimum,
        Normal
    }

    public enum AfamValueType
    {
        AFAM_DATE,
        AFAM_DOUBLE,
        AFAM_INT,
        AFAM_STRING,
        AFAM_UNDEF,
        Gap,
        Defined,
        BooleanValue,
        IntegerValue,
        NOVALUE,
        RelativeValue,
        SIValue,
        Text,
        VTYPE_BOOLVALUE,
        VTYPE_IDVALUE,
        VTYPE_INTVALUE,
        VTYPE_REALVALUE,
        VTYPE_STRVALUE,
        ConstantValue,
        NoValue,
        Boolean,
        Empty,
        Missing,
        AFAM_VALTYPE_Integer,
        AFAM_VALTYPE_None,
        AFAM_VALTYPE_Real,
        AFAM_VALTYPE_String,
        AFAM_VALTYPE_npos,
        DOUBLE,
        INTEGER,
        NO_VALUE_TYPE,
        STRING,
        DateTime,
        Integer,
        None,
        Real,
        Relative,
        String,
        Unknown,
        NotSet
    }

    public enum AssayChangeType
    {
        Characterized,
        Deleting,
        InputChanged,
        ResultChanged,
        Modifying,
        Renaming
    }

    public enum BulkOption
    {
        ByCut,
        ByCutAndWhole,
        ByWholeCrude
    }

    public enum CAP
    {
        SpceApp,
        SpceWithDHC,
        SpceWithPenn,
        SpceWithSpgrav
    }

    public enum CutSetChangeType
    {
        Add,
        Change,
        Remove,
        Merge,
        Insert
    }

    public enum PropertyInstanceListChangeType
    {
        Add,
        Change,
        Remove,
        Merge,
        PropertiesItemAdded,
        Insert
    }

    public enum RunMode
    {
        RUNMODE_AAMDLL,
        RUNMODE_UNDEFINED,
        RUNMODE_XML,
        Capping,
        Online,
        AMXL,
        XLBuilder,
        RunPimsOnly,
        RunPowerRunOnly,
        AdvOPT,
        ControlPanel,
        Unknown,
        HYSYS,
        PIMS,
        RefSYS
    }

    public enum ViscosityFitOption
    {
        LogLog
    }

    public enum AfamStreamType
    {

    }

}
