/// <summary>
/// Holds the module name constant used to identify this module.
/// </summary>
internal struct Defines
{
	public const string ModuleName = "MCAT2";
}
