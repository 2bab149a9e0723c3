/*
 * XML model of a modern media pack family, holding its versions, parameter details and print
 * modes. FromXmlFile reads mediapackfamily.xml from the given directory. If opening or
 * deserializing fails for any reason, it traces the failure and loads the directory as a legacy
 * family instead, converting it with ToMediaFamily. An error from the legacy path is not caught
 * here and reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Ixvera.IFace.Mcat;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.MCat2.MediaPacks
{
    [XmlRoot("MediaPackFamily")]
    public class MediaFamily
    {
        [XmlAttribute("name")]
        public string Name { get; set; }
        [XmlAttribute("description")]
        public string Description { get; set; }
        [XmlAttribute("version")]//category version
        public string Version { get; set; }
        [XmlAttribute("mediaPackVersion")] // organization of the mediapack
        public int MediaPackVersion { get; set; }
        [XmlAttribute("mediaCompatibilityVersion")] // used to differentiate legacy and migrated media families
        public int MediaCompatibilityVersion { get; set; }

        [XmlArray("ParameterDetails")]
        [XmlArrayItem("ParameterDetail")]
        public List<ParameterDetail> Parameterdetails { get; set; }

        [XmlArray("PrintModes")]
        [XmlArrayItem("PrintMode")]
        public List<PrintMode> PrintModes { get; set; }

        internal static MediaFamily FromXmlFile(string path)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(MediaFamily));
                // FileMode.Open throws when the file is absent, which sends such directories to
                // the legacy loader.
                using (var fstream = File.Open(Path.Combine(path, "mediapackfamily.xml"), FileMode.Open))
                {
                    return (MediaFamily)serializer.Deserialize(fstream);
                }
            }
            catch(Exception)
            {
                Dus.Trace2("Unable to load mpack, falling back to legacy mpack");
                return LegacyMediaFamily.FromXmlFile(path).ToMediaFamily();
            }
        }
    }
}
