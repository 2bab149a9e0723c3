/*
 * Reads a media pack's mediapackfamily.xml into an XmlSerializer object model and converts it into
 * a MediaFamily. The file maps name, version and two integer version attributes onto the root, and
 * a halftone2profiles list of ht2p entries onto LegacyHalftoneProfile. FromXmlFile loads and
 * parses the file; ToMediaFamily then builds a family with one default print mode that carries
 * every halftone profile, plus empty parameter lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Ixvera.Proglibs.Dus;
using Ixvera.IFace.Mcat;
using Ixvera.Ctlrsvc.MCat2.Exceptions;

namespace Ixvera.Ctlrsvc.MCat2.MediaPacks  
{
    /// <summary>
    /// Object model to represent the HalftoneProfile elements in an MPack mediapackfamily.xml
    /// </summary>
    public class LegacyHalftoneProfile
    {
        [XmlAttribute("htn")]
        public string Halftone { get; set; }

        [XmlAttribute("prn")]
        public string Profile { get; set; }

        [XmlAttribute("path")]
        public string Path { get; set; }

        internal HalftoneProfile ToHalftoneProfile()
        {
            return new HalftoneProfile
            {
                Halftone = Halftone,
                Profile = Profile,
                Path = Path
            };
        }
    }

    /// <summary>
    /// Object model to represent the mediapackfamily element in an MPack mediapackfamily.xml
    /// </summary>
    [XmlRoot("mediapackfamily")]
    public class LegacyMediaFamily
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("version")]
        public string Version { get; set; }
        
        [XmlAttribute("Mpv")]
        public int MediaPackVersion { get; set; }

        [XmlAttribute("Mcv")]
        public int MediaCompatibilityVersion { get; set; }

        [XmlArray("halftone2profiles")]
        [XmlArrayItem("ht2p")]
        public List<LegacyHalftoneProfile> HalftoneProfiles { get; set; }

        /// <summary>
        ///     Deserializes a mediapackfamily obect model from xml in the given path
        /// </summary>
        internal static LegacyMediaFamily FromXmlFile(string path)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(LegacyMediaFamily));

                // The file name is fixed, and path names the directory that holds it;
                // FileMode.Open throws if the file is missing. The reader prohibits DTD processing
                // and has no resolver, so a document with a DTD fails to parse and no external
                // resources are fetched.
                using (var fs = File.Open(Path.Combine(path, "mediapackfamily.xml"), FileMode.Open))
                using (var reader = XmlReader.Create(fs, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    return (LegacyMediaFamily)serializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether from constructing the serializer, opening the file or
                // parsing it, is traced with the exception details. It is then rethrown as
                // UnableToLoadFileException, with the original exception as the inner one.
                Dus.Trace2("Unable to load legacy mpack");
                Dus.Trace2(string.Format("[{0}][{1}]", ex, ex.Message));
                throw new UnableToLoadFileException("mediapackfamily.xml", ex);
            }
        }

        internal MediaFamily ToMediaFamily()
        {
            MediaFamily mediaFamily = new MediaFamily
            {
                Name = Name,
                Description = "",
                Version = Version,
                MediaPackVersion = MediaPackVersion,
                MediaCompatibilityVersion = MediaCompatibilityVersion,
                Parameterdetails = new List<ParameterDetail>(),
                PrintModes = new List<PrintMode>()
            };

            // The single print mode gets id 1 and is marked default, which satisfies
            // InternalMediaFamily's default-print-mode requirement; it has G7 off and no
            // parameters.
            PrintMode defaultPrintMode = new PrintMode
            {
                Id = 1,
                Name = "Default",
                Description = "",
                DefaultPrintMode = true,
                G7 = false,
                HalftoneProfiles = HalftoneProfiles.Select(hp=>hp.ToHalftoneProfile()).ToList(),
                Parameters = new List<Parameter>()
            };

            mediaFamily.PrintModes.Add(defaultPrintMode);
            return mediaFamily;
        }
    }
}
