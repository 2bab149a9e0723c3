using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Ionic.Zip;
using Ixvera.IFace.Mcat;
using Xunit;

namespace Mcat2.Tests
{
    public class MediaPackTests
    {
        const string Ns = "http://www.ixvera.com/MediaCatalog.xsd";

        static string Hex(string name) => Convert.ToHexString(MD5.HashData(Encoding.Default.GetBytes(name)));

        static string Item(string name, string family, int width = 2100) =>
            $"<MediaItem><MediaIdentification><MediaName>{name}</MediaName><MediaType><StandardMediaType>Gloss</StandardMediaType></MediaType>" +
            $"<MediaSize><MediaWidth>{width}</MediaWidth><MediaHeight>2970</MediaHeight></MediaSize><MediaWeight><Weight>120</Weight></MediaWeight>" +
            "<MediaColor><StandardColor>White</StandardColor></MediaColor><PrePunchedMedia>0</PrePunchedMedia><TabMedia>No</TabMedia><Insert>No</Insert><CycleLength>1</CycleLength></MediaIdentification>" +
            "<MediaDescription><MediaThickness>150</MediaThickness></MediaDescription>" +
            $"<ProductDependentList><ProductDependent DeviceType=\"STANDARD\"><MediaFamily>{family}</MediaFamily><Coated>Coated</Coated><FixSpeed>60</FixSpeed></ProductDependent></ProductDependentList></MediaItem>";

        static string Description(params string[] items) => $"<MediaCatalog xmlns=\"{Ns}\" version=\"1.1\">{string.Concat(items)}</MediaCatalog>";

        static string Mode(int id, string name, bool isDefault, string speed, params string[] halftones) =>
            $"<PrintMode id=\"{id}\" name=\"{name}\" description=\"\" defaultPrintMode=\"{(isDefault ? "true" : "false")}\" enabled=\"true\" g7=\"false\"><HalftoneProfiles>" +
            string.Concat(halftones.Select(h => $"<HalftoneProfile halftone=\"{h}\" profile=\"{name}_{h}.icc\" path=\"{h}.icc\"/>")) +
            $"</HalftoneProfiles><Parameters><Parameter><Key>PrintSpeed</Key><Value>{speed}</Value><IsDefined>true</IsDefined></Parameter></Parameters></PrintMode>";

        static string Family(string name, string modes, int version = 3, int compatibility = 2) =>
            $"<MediaPackFamily name=\"{name}\" description=\"From a pack\" version=\"1.0\" mediaPackVersion=\"{version}\" mediaCompatibilityVersion=\"{compatibility}\">" +
            $"<ParameterDetails/><PrintModes>{modes}</PrintModes></MediaPackFamily>";

        /// <summary>A version-3 pack: family XML, media description and one profile per halftone of each print mode id.</summary>
        static string Pack(string dir, string name, string familyXml, string descriptionXml, params int[] modeIds)
        {
            string folder = $"3/2/{Hex(name)}/";
            string zip = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".zip");
            using (var z = new ZipFile())
            {
                z.AddEntry(folder + "mediapackfamily.xml", familyXml);
                z.AddEntry(folder + "mediadescription.xml", descriptionXml);
                foreach (var id in modeIds)
                {
                    z.AddEntry($"{folder}profiles/{id}/Standard.icc", "icc");
                    z.AddEntry($"{folder}profiles/{id}/Fine.icc", "icc");
                }
                z.Save(zip);
            }
            return zip;
        }

        static string GlossPack(string dir, string name = "Gloss") => Pack(dir, name,
            Family(name, Mode(1, "Normal", true, "speed_833", "Standard", "Fine") + Mode(2, "Fast", false, "speed_1250", "Standard", "Fine")),
            Description(Item(name + " 120", name), Item(name + " 120 A3", name, 2970)), 1, 2);

        static List<Media> Catalogue(IServerSession session)
        {
            var list = new List<Media>();
            var it = session.OpenCatalog();
            while (it.GetNextMedia(out var m)) list.Add(m);
            return list;
        }

        [Fact]
        public void ReadsAVersion3PackIntoTheCatalogue()
        {
            using var host = new TestHost();
            var session = host.Register();
            var result = session.ReadMediaPack(GlossPack(host.DataFolder), false);

            Assert.Equal(ReadMpackResultCode.ReadSuccessfulReadMpackResult, result.ResultCode);
            Assert.Contains("Gloss", host.Host.Server.MediaFamilyNames);
            var info = session.GetMediaFamilyManager().GetMediaFamilyInterface("Gloss").MediaFamilyInterface.GetMediaFamilyInfo();
            Assert.Equal(new[] { "Normal", "Fast" }, info.MediaPrintModes.Select(m => m.Descriptor.Name));
            Assert.Equal("speed_833", info.MediaPrintModes[0].Descriptor.Parameters.Single(p => p.Key == "print_speed").Value);
            var family = session.GetMediaFamilyManager().GetMediaFamilyInterface("Gloss").MediaFamilyInterface;
            var cmSet = family.GetCmsetForMediaPrintMode("Fast");
            Assert.False(cmSet.OverruledToDefault);
            Assert.Equal("Fast_Fine.icc", cmSet.CMSet.GetProfile("Fine"));
            Assert.True(host.Host.ColorServer.GetOutputProfiles().Contains("Normal_Standard.icc"));
            var media = Catalogue(session).Where(m => m.ProductSpecificParameters.MediaFamily == "Gloss").ToList();
            Assert.Equal(new[] { "Gloss 120", "Gloss 120 A3" }, media.Select(m => m.Name).OrderBy(n => n));
            Assert.All(media, m => Assert.Equal("60", m.AdjustmentParameters.Single(p => p.Key == "fix_speed").Value));
            Assert.Contains("CatalogChanged", host.Heard);
        }
    }
}
