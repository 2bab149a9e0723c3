// Stand-in for the MCat interface library (Ixvera.IFace.Mcat), written from its callers.
// Enums. Names are stored and written by name (persist, XmlSerializer, exports), so each value
// has exactly one name.

namespace Ixvera.IFace.Mcat
{
    public enum ParameterType
    {
        Integer,
        Enum,
        String,
        Boolean
    }

    /// <summary>System is the zero value: it is also the default of the parameter definition file.</summary>
    public enum ScopeType
    {
        System,
        Media,
        PrintMode
    }

    /// <summary>None marks a detail without a unit (see ParameterDetail.HasUnit).</summary>
    public enum Unit
    {
        None = 0,
        MICRON
    }

    public enum SpecialMediaId
    {
        AutoGradAdjustHeavy1,
        AutoGradAdjustHeavy2,
        AutoGradAdjustPlain,
        Banner,
        FrontCover,
        RearCover,
        SlipSheet,
        WhiteSheetTest,
        QA
    }

    public enum FormatId
    {
        // Names used by Settings.GetFormatString, in its order.
        A3,
        A4,
        A5,
        Commercial,
        Folio,
        FoolscapFolio,
        Government,
        GovernmentUS,
        Letter,
        Legal,
        LegalStandard,
        LegalGovernment,
        Letter_L,
        Ledger,
        Standard,
        Custom,
        B4,
        B5,
        Unknown,
        LedgerPlus,
        RA4,
        SRA4,
        RA3,
        SRA3,
        Nine_x_Twelve,
        TabloidExtra,
        ISOB4,
        PlacardA,
        PlacardB,
        PlacardStandard,
        A6,
        B6,
        _8K,
        _16K,
        _13X19_0,
        _13X19_2,
        ISOB5,
        ISOB6,
        A4TAB,
        LetterTab,
        Letter825x10,
        // Formats that only the persist paper-format table (Mcat2Persist) maps to.
        SizeVar_Width_50x157,
        SizeVar_Width_40x157,
        SizeVar_Width_30x157,
        SizeB0,
        SizeB0P,
        SizeB0L,
        SizeB1HOR,
        SizeBBGX1,
        SizeA0,
        SizeA1,
        SizeCustom1,
        SizeA2,
        SizeA2HOR,
        SizeA3HOR,
        SizeANSI_arch_C,
        SizeANSI_arch_D,
        SizeA4P,
        SizeGerberBenchdrawing_nr_609,
        SizeA4L,
        SizeA4HOR,
        SizeGerberLine_drawing_nr_622,
        SizeGerberNewsprint_nr_386_2,
        SizeGerberNewsprint_nr_386C,
        SizeGerberNewsprint_nr_386,
        SizeGerberTracing_nr_609,
        SizeGerberYellow_tracing_nr_622X2,
        SizeGerberYellow_tracing_nr_622,
        SizeARCH_A,
        SizeARCH_B,
        SizeARCH_C,
        SizeARCH_D,
        SizeARCH_E,
        SizeARCH_E1,
        SizeB1LAND,
        SizeB2LAND,
        SizeB3LAND,
        SizeB4LAND
    }

    public enum InsertType
    {
        None = 0,
        AnyPosition
    }

    public enum Direction
    {
        BEFORE,
        AFTER
    }

    public enum CommitResult
    {
        FAIL,
        CR_SUCCESS_IMMEDIATE,
        CR_SUCCESS_POST_INSTALLATION
    }

    public enum ReadError
    {
        Fatal,
        Error,
        Warning,
        TooManyMedia
    }

    public enum ReadMpackResultCode
    {
        ReadSuccessfulReadMpackResult,
        ReadFailedDueToNoMediaFoundReadMpackResult,
        SomeErrorForReadMpackResult,
        InternalReadErrorForReadMpackResult,
        MediaFamilyNameTooLongWithArgsForReadMpackResult,
        UnableToLoadFileWithArgsForReadMpackResult,
        ProfileParseExceptionForReadMpackResult,
        MissingHalftonesWithArgsForReadMpackResult,
        UnknownHalftonesWithArgsForReadMpackResult,
        MissingProfilesWithArgsForReadMpackResult,
        MediaFamilyNameMismatchWithArgsForReadMpackResult,
        MediaFamilyAlreadyExistsWithArgsForReadMpackResult,
        MediaPackVersionIncompatibleWithArgsForReadMpackResult,
        MediaCompatibilityVersionIncompatibleWithArgsForReadMpackResult
    }

    public enum MediaFamilyActionResult
    {
        Ok,
        MediaFamilyAlreadyExistsError,
        MediaFamilyUnknownError,
        MediaFamilyInUse,
        MediaFamilyNotDeletable
    }

    public enum MediaPrintModeActionResult
    {
        OK,
        PrintmodeNameAlreadyExists,
        InvalidParameter,
        PrintModeNotFound
    }

    public enum ColorManagementActionResult
    {
        OK,
        UnknownPrintMode,
        UnknownHalftone
    }
}
