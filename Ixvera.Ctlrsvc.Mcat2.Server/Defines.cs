/// <summary>
/// Holds one compile-time constant, the module name string "MCAT2".
/// </summary>
internal struct Defines
{
    public const string ModuleName = "MCAT2";
}
