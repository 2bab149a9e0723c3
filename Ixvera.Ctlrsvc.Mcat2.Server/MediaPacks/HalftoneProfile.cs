/*
 * XML-mapped entry of a print mode that links a halftone name to a profile name and its path.
 */
using System.Xml.Serialization;

namespace Ixvera.Ctlrsvc.MCat2.MediaPacks
{
    public class HalftoneProfile
    {
        [XmlAttribute("halftone")]
        public string Halftone { get; set; }
        [XmlAttribute("profile")]
        public string Profile { get; set; }
        [XmlAttribute("path")]
        public string Path { get; set; }
    }
}
