namespace Ixvera.Ctlrsvc.Mcat2
{
    /// <summary>
    /// Keys of the parameters that the server itself reads.
    /// </summary>
    internal static class ParameterKeys
    {
        internal const string MEDIA_FAMILY = "media_family";
    }

    /// <summary>
    /// The usage attribute of a parameter in the product parameter file.
    /// </summary>
    internal enum UsageType
    {
        Regular,
        Licensed,
        ReadOnly,
        Hidden
    }
}
