
namespace Ixvera.Ctlrsvc.MCat2.MediaPacks
{
    /// <summary>
    /// One family plus where it is stored. Converters copy PackSegment and OriginalName into every
    /// family they produce.
    /// </summary>
    class MediaPackFamilyDescriptor
    {
        /// <summary>
        /// We save the media pack file with the media family's name
        /// </summary>
        public string PackSegment { get; set; }
        public string OriginalName { get; set; }
        public MediaFamily MediaFamily { get; set; }
    }
}
