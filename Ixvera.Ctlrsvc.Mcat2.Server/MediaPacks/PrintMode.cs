/*
 * XML model of one print mode in a media family. Its identity, default, enabled and G7 flags are
 * attributes. The halftone-to-profile entries and the print mode's parameter values are serialized
 * as nested HalftoneProfiles and Parameters arrays.
 */
using Ixvera.IFace.Mcat;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Ixvera.Ctlrsvc.MCat2.MediaPacks
{
    public class PrintMode
    {
        [XmlAttribute("id")]
        public int Id { get; set; }
        [XmlAttribute("name")]
        public string Name { get; set; }
        [XmlAttribute("description")]
        public string Description { get; set; }
        [XmlAttribute("defaultPrintMode")]
        public bool DefaultPrintMode { get; set; }

        [XmlAttribute("enabled")]
        public bool Enabled { get; set; }

        [XmlAttribute("g7")]
        public bool G7 { get; set; }

        [XmlArray("HalftoneProfiles")]
        [XmlArrayItem("HalftoneProfile")]
        public List<HalftoneProfile> HalftoneProfiles { get; set; }

        [XmlArray("Parameters")]
        [XmlArrayItem("Parameter")]
        public List<Parameter> Parameters { get; set; }
    }
}
