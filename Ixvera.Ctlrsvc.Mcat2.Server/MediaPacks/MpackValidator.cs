namespace Ixvera.Ctlrsvc.Mcat2
{
    /// <summary>
    /// The media pack versions that the converters tell apart: the legacy packs and the modern ones.
    /// </summary>
    internal static class MpackValidator
    {
        internal const int FIRST_MPACK_VERSION = Constants.LegacyMediaPackVersion;
        internal const int SECOND_MPACK_VERSION = Constants.MediaPackVersion;
    }
}
