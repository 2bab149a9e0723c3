// Stand-in for the persistence server's interface library (Ixvera.IFace.Pri2): the enums that
// MCat2 uses, written from its callers only.
namespace Ixvera.IFace.Pri2
{
    /// <summary>Booleans are stored as the decimal value: "0" or "1".</summary>
    public enum RemBoolEnum { REMBOOL_FALSE = 0, REMBOOL_TRUE = 1 }

    /// <summary>Stored in RA_REMPAPI_PAPER_FORMAT as the decimal value.</summary>
    public enum RemPaperFormatEnum
    {
        Var_Width_50x157 = 0,
        Var_Width_40x157 = 1,
        Var_Width_30x157 = 2,
        B0 = 3,
        B0P = 4,
        B0L = 5,
        B1HOR = 6,
        B2HOR = 7,
        A0 = 8,
        A1 = 9,
        Blue_Print_Quality = 10,
        A2 = 11,
        A2HOR = 12,
        A3HOR = 13,
        A4 = 14,
        A3 = 15,
        ANSI_arch_C = 16,
        ANSI_arch_D = 17,
        A4P = 18,
        Benchdrawing_nr_609 = 19,
        A4L = 20,
        A5 = 21,
        A6 = 22,
        A4HOR = 23,
        Line_drawing_nr_622 = 24,
        Newsprint_nr_386_2 = 25,
        Newsprint_nr_386C = 26,
        Newsprint_nr_386 = 27,
        Tracing_nr_609 = 28,
        Yellow_tracing_nr_622X2 = 29,
        Yellow_tracing_nr_622 = 30,
        ARCH_A = 31,
        ARCH_B = 32,
        ARCH_C = 33,
        ARCH_D = 34,
        ARCH_E = 35,
        ARCH_E1 = 36,
        B1LAND = 37,
        B2LAND = 38,
        B3LAND = 39,
        B4LAND = 40
    }
}
