/*
 * Builds media packs as XML strings, zips them with Ionic.Zip and feeds them to a session's
 * ReadMediaPack. The tests then check families, print modes, colour-management sets and catalogue
 * media. Item, Description, Mode and Family compose the XML. Pack lays it out as a version-3
 * archive under 3/2/ with a hashed folder, and LegacyPack as a version-1 archive under 1/1/.
 * Round-trip tests write a pack or a colour configuration from one TestHost to a temp zip, read it
 * on a second fresh host, and delete the zip at the end. Refusals are compared as the result code
 * joined with its translation arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Ionic.Zip;
using Ixvera.IFace.Mcat;
using Xunit;

namespace Mcat2.Tests
{
    public class MediaPackTests
    {
        /// <summary>
        /// Namespace declared on every MediaCatalog that Description builds.
        /// </summary>
        const string Ns = "http://www.ixvera.com/MediaCatalog.xsd";

        /// <summary>
        /// Gives the MD5 of the name's bytes under Encoding.Default as uppercase hex. Version-3
        /// packs use it as their folder name, and the MissingHalftones and UnknownHalftones
        /// refusals report this hash rather than the family name.
        /// </summary>
        static string Hex(string name) => Convert.ToHexString(MD5.HashData(Encoding.Default.GetBytes(name)));

        /// <summary>
        /// Holds height 2970, weight 120, thickness 150 and FixSpeed 60 fixed, while name, family
        /// and width vary. The productDependent text is appended inside ProductDependent after
        /// FixSpeed, which is how the measured sheet size deltas are injected.
        /// </summary>
        static string Item(string name, string family, int width = 2100, string productDependent = "") =>
            $"<MediaItem><MediaIdentification><MediaName>{name}</MediaName><MediaType><StandardMediaType>Gloss</StandardMediaType></MediaType>" +
            $"<MediaSize><MediaWidth>{width}</MediaWidth><MediaHeight>2970</MediaHeight></MediaSize><MediaWeight><Weight>120</Weight></MediaWeight>" +
            "<MediaColor><StandardColor>White</StandardColor></MediaColor><PrePunchedMedia>0</PrePunchedMedia><TabMedia>No</TabMedia><Insert>No</Insert><CycleLength>1</CycleLength></MediaIdentification>" +
            "<MediaDescription><MediaThickness>150</MediaThickness></MediaDescription>" +
            $"<ProductDependentList><ProductDependent DeviceType=\"STANDARD\"><MediaFamily>{family}</MediaFamily><Coated>Coated</Coated><FixSpeed>60</FixSpeed>{productDependent}</ProductDependent></ProductDependentList></MediaItem>";

        /// <summary>
        /// Inserts PrintSpeed and SheetThickness just before FixSpeed, giving the older item layout
        /// in which print speed sits on each medium. The legacy test expects SheetThickness to
        /// appear as the thickness generic parameter (180 and 200).
        /// </summary>
        static string Legacy(string item, string speed, int sheetThickness) =>
            item.Replace("<FixSpeed>", $"<PrintSpeed>{speed}</PrintSpeed><SheetThickness>{sheetThickness}</SheetThickness><FixSpeed>");

        /// <summary>
        /// Declares version 1.1, which a reader accepts, while 1.0 reads no media. With no items it
        /// yields an empty catalogue, which is refused as ReadFailedDueToNoMediaFound.
        /// </summary>
        static string Description(params string[] items) => $"<MediaCatalog xmlns=\"{Ns}\" version=\"1.1\">{string.Concat(items)}</MediaCatalog>";

        /// <summary>
        /// Gives each halftone a profile named mode_halftone.icc at path halftone.icc, plus one
        /// PrintSpeed parameter. For example, Mode(2, "Fast", …, "Fine") produces Fast_Fine.icc,
        /// which is the profile the tests later expect from the Fast CM set.
        /// </summary>
        static string Mode(int id, string name, bool isDefault, string speed, params string[] halftones) =>
            $"<PrintMode id=\"{id}\" name=\"{name}\" description=\"\" defaultPrintMode=\"{(isDefault ? "true" : "false")}\" enabled=\"true\" g7=\"false\"><HalftoneProfiles>" +
            string.Concat(halftones.Select(h => $"<HalftoneProfile halftone=\"{h}\" profile=\"{name}_{h}.icc\" path=\"{h}.icc\"/>")) +
            $"</HalftoneProfiles><Parameters><Parameter><Key>PrintSpeed</Key><Value>{speed}</Value><IsDefined>true</IsDefined></Parameter></Parameters></PrintMode>";

        /// <summary>
        /// mediaPackVersion defaults to 3 and mediaCompatibilityVersion to 2. The refusal test
        /// lowers each one in turn to see the reported pair of numbers.
        /// </summary>
        static string Family(string name, string modes, int version = 3, int compatibility = 2) =>
            $"<MediaPackFamily name=\"{name}\" description=\"From a pack\" version=\"1.0\" mediaPackVersion=\"{version}\" mediaCompatibilityVersion=\"{compatibility}\">" +
            $"<ParameterDetails/><PrintModes>{modes}</PrintModes></MediaPackFamily>";

        /// <summary>
        /// A GUID file name keeps several packs written into the same folder within one test from
        /// overwriting each other. Disposing the ZipFile after Save comes before the path is
        /// returned.
        /// </summary>
        static string Zip(string dir, IEnumerable<(string Name, string Content)> entries)
        {
            string zip = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".zip");
            using (var z = new ZipFile())
            {
                foreach (var entry in entries) z.AddEntry(entry.Name, entry.Content);
                z.Save(zip);
            }
            return zip;
        }

        /// <summary>A version-3 pack: family XML, media description and one profile per halftone of each print mode id.</summary>
        static string Pack(string dir, string name, string familyXml, string descriptionXml, params int[] modeIds)
        {
            // The 3/2/ prefix matches the default pack and compatibility versions. Only the mode
            // ids passed in get a profiles/<id>/ folder with Standard.icc and Fine.icc, so a
            // family with a mode whose id is left out is refused with MissingProfiles.
            string folder = $"3/2/{Hex(name)}/";
            return Zip(dir, new[] { (folder + "mediapackfamily.xml", familyXml), (folder + "mediadescription.xml", descriptionXml) }
                .Concat(modeIds.SelectMany(id => new[] { ($"{folder}profiles/{id}/Standard.icc", "icc"), ($"{folder}profiles/{id}/Fine.icc", "icc") })));
        }

        /// <summary>A legacy version-1 pack: folder named after the family, profiles in one folder.</summary>
        static string LegacyPack(string dir, string name, string descriptionXml)
        {
            // The legacy folder uses the plain family name, and its halftone2profiles map Standard
            // and Fine to name_S.icc and name_F.icc. With the name Old this gives Old_F.icc, which
            // the legacy test expects for Fine.
            string folder = $"1/1/{name}/";
            return Zip(dir, new[]
            {
                (folder + "mediapackfamily.xml", $"<mediapackfamily name=\"{name}\" version=\"1.0\" Mpv=\"1\" Mcv=\"1\"><halftone2profiles>" +
                    $"<ht2p htn=\"Standard\" prn=\"{name}_S.icc\" path=\"s.icc\"/><ht2p htn=\"Fine\" prn=\"{name}_F.icc\" path=\"f.icc\"/></halftone2profiles></mediapackfamily>"),
                (folder + "mediadescription.xml", descriptionXml), (folder + "profiles/s.icc", "icc"), (folder + "profiles/f.icc", "icc")
            });
        }

        /// <summary>
        /// Gives Normal (the default, speed_833) and Fast (speed_1250), and passes ids 1 and 2 so
        /// both modes have profiles. The two items are "name 120" at width 2100 and "name 120 A3"
        /// at width 2970. The name parameter lets several such packs sit on one host.
        /// </summary>
        static string GlossPack(string dir, string name = "Gloss") => Pack(dir, name,
            Family(name, Mode(1, "Normal", true, "speed_833", "Standard", "Fine") + Mode(2, "Fast", false, "speed_1250", "Standard", "Fine")),
            Description(Item(name + " 120", name), Item(name + " 120 A3", name, 2970)), 1, 2);

        /// <summary>
        /// Drains the catalogue iterator until GetNextMedia returns false, collecting every medium
        /// regardless of family.
        /// </summary>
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
            // Passing false reads the pack as one family. SplitGivesOneFamilyPerPrintMode passes
            // true instead.
            var result = session.ReadMediaPack(GlossPack(host.DataFolder), false);

            Assert.Equal(ReadMpackResultCode.ReadSuccessfulReadMpackResult, result.ResultCode);
            Assert.Contains("Gloss", host.Host.Server.MediaFamilyNames);
            var family = session.GetMediaFamilyManager().GetMediaFamilyInterface("Gloss").MediaFamilyInterface;
            var info = family.GetMediaFamilyInfo();
            Assert.Equal(new[] { "Normal", "Fast" }, info.MediaPrintModes.Select(m => m.Descriptor.Name));
            // The pack's PrintSpeed parameter is expected back under the key print_speed.
            Assert.Equal("speed_833", info.MediaPrintModes[0].Descriptor.Parameters.Single(p => p.Key == "print_speed").Value);
            var cmSet = family.GetCmsetForMediaPrintMode("Fast");
            Assert.False(cmSet.OverruledToDefault);
            Assert.Equal("Fast_Fine.icc", cmSet.CMSet.GetProfile("Fine"));
            // Profiles from the pack are expected among the colour server's output profiles, not
            // only inside the family's CM sets.
            Assert.True(host.Host.ColorServer.GetOutputProfiles().Contains("Normal_Standard.icc"));
            var media = Catalogue(session).Where(m => m.ProductSpecificParameters.MediaFamily == "Gloss").ToList();
            Assert.Equal(new[] { "Gloss 120", "Gloss 120 A3" }, media.Select(m => m.Name).OrderBy(n => n));
            // FixSpeed 60 from ProductDependent becomes the fix_speed adjustment parameter of each
            // medium.
            Assert.All(media, m => Assert.Equal("60", m.AdjustmentParameters.Single(p => p.Key == "fix_speed").Value));
            // CatalogChanged may be heard asynchronously, so the test polls under the Heard lock
            // for up to 5000 ms instead of checking once.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => { lock (host.Heard) return host.Heard.Contains("CatalogChanged"); }, 5000));
        }

        [Fact]
        public void ReadsALegacyPackAsOneFamilyPerSetOfPrintModeValues()
        {
            using var host = new TestHost();
            var session = host.Register();
            // The two legacy items carry different print speeds, so each gets its own family named
            // after the medium, with one print mode. Only Old 1 carries a SEF delta of -5.
            var zip = LegacyPack(host.DataFolder, "Old", Description(Legacy(Item("Old 1", "Old", 2100, "<MeasuredXSheetSizeDeltaSef>-5</MeasuredXSheetSizeDeltaSef>"), "Speed625", 180), Legacy(Item("Old 2", "Old", 2970), "Speed833", 200)));
            var result = session.ReadMediaPack(zip, false);

            Assert.Equal(ReadMpackResultCode.ReadSuccessfulReadMpackResult, result.ResultCode);
            var manager = session.GetMediaFamilyManager();
            var speeds = new[] { "Old 1", "Old 2" }.Select(f => manager.GetMediaFamilyInterface(f).MediaFamilyInterface.GetMediaFamilyInfo().MediaPrintModes.Single())
                .Select(pm => pm.Descriptor.Name + " " + pm.Descriptor.Parameters.Single(p => p.Key == "print_speed").Value);
            // Each legacy family's single mode is called Default, and the speed values are
            // expected back as speed_625 and speed_833.
            Assert.Equal(new[] { "Default speed_625", "Default speed_833" }, speeds);
            Assert.Equal("Old_F.icc", manager.GetMediaFamilyInterface("Old 2").MediaFamilyInterface.GetCmsetForMediaPrintMode("Default").CMSet.GetProfile("Fine"));
            var media = Catalogue(session).Where(m => m.ProductSpecificParameters.MediaFamily.StartsWith("Old")).OrderBy(m => m.Name).ToList();
            // The SEF size is the media height plus any delta. Old 1 gives 2970 + (-5) = 2965, and
            // Old 2, without a delta, stays at 2970. Searching both adjustment and media
            // parameters keeps the check independent of which list holds the key.
            Assert.Equal(new[] { "Old 1:Old 1:180:2965", "Old 2:Old 2:200:2970" }, media.Select(m => $"{m.Name}:{m.ProductSpecificParameters.MediaFamily}:" +
                $"{m.GenericParameters.Single(p => p.Key == "thickness").Value}:{m.AdjustmentParameters.Concat(m.MediaParameters).Single(p => p.Key == "measured_x_sheet_size_sef").Value}"));
        }

        [Fact]
        public void SplitGivesOneFamilyPerPrintMode()
        {
            using var host = new TestHost();
            var session = host.Register();
            // Passing true splits the pack by print mode.
            Assert.Equal(ReadMpackResultCode.ReadSuccessfulReadMpackResult, session.ReadMediaPack(GlossPack(host.DataFolder), true).ResultCode);

            var manager = session.GetMediaFamilyManager();
            var modes = new[] { "Gloss 1", "Gloss 2" }.Select(f => manager.GetMediaFamilyInterface(f).MediaFamilyInterface.GetMediaFamilyInfo().MediaPrintModes.Single())
                .Select(pm => $"{pm.Descriptor.Name} {pm.Descriptor.Description} {pm.Descriptor.Parameters.Single(p => p.Key == "print_speed").Value}");
            // Gloss 1 carries Normal and Gloss 2 carries Fast. Each is renamed Default and keeps
            // its original mode name as its description.
            Assert.Equal(new[] { "Default Normal speed_833", "Default Fast speed_1250" }, modes);
            Assert.Equal("Fast_Standard.icc", manager.GetMediaFamilyInterface("Gloss 2").MediaFamilyInterface.GetCmsetForMediaPrintMode("Default").CMSet.GetProfile("Standard"));
            var media = Catalogue(session).Where(m => m.ProductSpecificParameters.MediaFamily.StartsWith("Gloss")).Select(m => $"{m.ProductSpecificParameters.MediaFamily}/{m.Name}/{m.Type}");
            // Every item is repeated in each split family, with its type formed as "<mode>:
            // <StandardMediaType>", so two items and two modes give four media.
            Assert.Equal(new[] { "Gloss 1/Gloss 120 A3/Normal: Gloss", "Gloss 1/Gloss 120/Normal: Gloss", "Gloss 2/Gloss 120 A3/Fast: Gloss", "Gloss 2/Gloss 120/Fast: Gloss" }, media.OrderBy(m => m));
        }

        [Fact]
        public void RefusalsComeBackAsTheirResultCodes()
        {
            using var host = new TestHost();
            var session = host.Register();
            // A mode with exactly the Standard and Fine halftones, which the refusal cases vary
            // one thing away from.
            string dir = host.DataFolder, both = Mode(1, "Normal", true, "speed_833", "Standard", "Fine");
            string Read(string zip)
            {
                var result = session.ReadMediaPack(zip, false);
                return string.Join(" ", new[] { result.ResultCode.ToString() }.Concat(result.TranslationArguments));
            }
            string Simple(string name, string modes, int version = 3, int compatibility = 2) =>
                Pack(dir, name, Family(name, modes, version, compatibility), Description(Item("M", name)), 1);
            // One character over the limit of 40 that the refusal reports back.
            string tooLong = new string('L', 41);

            Assert.Equal($"MediaFamilyNameTooLongWithArgsForReadMpackResult {tooLong} 40", Read(Simple(tooLong, both)));
            // Plain already exists on a fresh host, so a pack reusing its name is refused.
            Assert.Equal("MediaFamilyAlreadyExistsWithArgsForReadMpackResult Plain", Read(Simple("Plain", both)));
            Assert.Equal("MediaCompatibilityVersionIncompatibleWithArgsForReadMpackResult 1 2", Read(Simple("C", both, 3, 1)));
            Assert.Equal("MediaPackVersionIncompatibleWithArgsForReadMpackResult 2 3", Read(Simple("V", both, 2)));
            Assert.Equal($"MissingHalftonesWithArgsForReadMpackResult {Hex("H")} Normal Fine", Read(Simple("H", Mode(1, "Normal", true, "speed_833", "Standard"))));
            Assert.Equal($"UnknownHalftonesWithArgsForReadMpackResult {Hex("U")} Normal Coarse", Read(Simple("U", Mode(1, "Normal", true, "speed_833", "Standard", "Fine", "Coarse"))));
            // Pack receives only id 1, so Fast has no profiles. This refusal names the family P
            // rather than its hash.
            Assert.Equal("MissingProfilesWithArgsForReadMpackResult P Fast", Read(Simple("P", both + Mode(2, "Fast", false, "speed_1250", "Standard", "Fine"))));
            Assert.Equal("ReadFailedDueToNoMediaFoundReadMpackResult", Read(Pack(dir, "E", Family("E", both), Description(), 1)));
            // Every refusal above must leave the three starting media untouched.
            Assert.Equal(3, host.Host.Server.NumberOfMedia);

            var gloss = GlossPack(dir);
            Assert.Equal("ReadSuccessfulReadMpackResult", Read(gloss));
            // Reading the same pack twice is refused because Gloss now exists. Five media means
            // the three starting media plus the two Gloss items, with nothing added a second time.
            Assert.Equal("MediaFamilyAlreadyExistsWithArgsForReadMpackResult Gloss", Read(gloss));
            Assert.Equal(5, host.Host.Server.NumberOfMedia);
        }

        [Fact]
        public void ABadItemInAPackIsSkippedAndAWrongDescriptionVersionReadsNoMedia()
        {
            using var host = new TestHost();
            var session = host.Register();
            var modes = Mode(1, "Normal", true, "speed_833", "Standard", "Fine");
            // A CycleLength of x9 makes B 2 unreadable. The read still succeeds, and only that
            // item is dropped.
            var items = new[] { Item("B 1", "B"), Item("B 2", "B").Replace("<CycleLength>1<", "<CycleLength>x9<"), Item("B 3", "B") };
            Assert.Equal(ReadMpackResultCode.ReadSuccessfulReadMpackResult, session.ReadMediaPack(Pack(host.DataFolder, "B", Family("B", modes), Description(items), 1), false).ResultCode);
            Assert.Equal(new[] { "B 1", "B 3" }, Catalogue(session).Where(m => m.ProductSpecificParameters.MediaFamily == "B").Select(m => m.Name).OrderBy(n => n));

            // Changing only the description version makes the pack read no media at all.
            var oldVersion = Description(Item("W 1", "W")).Replace("version=\"1.1\"", "version=\"1.0\"");
            Assert.Equal(ReadMpackResultCode.ReadFailedDueToNoMediaFoundReadMpackResult, session.ReadMediaPack(Pack(host.DataFolder, "W", Family("W", modes), oldVersion, 1), false).ResultCode);
        }

        [Fact]
        public void WritesAPackThatReadsBackOnAFreshDataFolder()
        {
            // The zip goes to the temp folder rather than a host's DataFolder because a second
            // host, with its own data folder, reads it.
            string zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            using (var host = new TestHost())
            {
                var session = host.Register();
                session.ReadMediaPack(GlossPack(host.DataFolder), false);
                var ids = Catalogue(session).Where(m => m.ProductSpecificParameters.MediaFamily == "Gloss").Select(m => m.Id).ToList();
                Assert.True(session.WriteMediaPack(zip, ids, "1.2.3.4"));
            }
            using (var host = new TestHost())
            {
                var session = host.Register();
                Assert.Equal(ReadMpackResultCode.ReadSuccessfulReadMpackResult, session.ReadMediaPack(zip, false).ResultCode);
                var info = session.GetMediaFamilyManager().GetMediaFamilyInterface("Gloss").MediaFamilyInterface.GetMediaFamilyInfo();
                // Write and read must keep each mode's speed and its Fine profile.
                Assert.Equal(new[] { "Normal speed_833 Normal_Fine.icc", "Fast speed_1250 Fast_Fine.icc" }, info.MediaPrintModes.Select(pm =>
                    $"{pm.Descriptor.Name} {pm.Descriptor.Parameters.Single(p => p.Key == "print_speed").Value} {pm.Descriptor.HalftoneProfiles.Single(h => h.Halftone == "Fine").Profile}"));
                var media = Catalogue(session).Where(m => m.ProductSpecificParameters.MediaFamily == "Gloss").OrderBy(m => m.Name).ToList();
                // The Coated element is expected back as the coated media parameter with the
                // lowercase value coated.
                Assert.Equal(new[] { "Gloss 120 60 coated", "Gloss 120 A3 60 coated" }, media.Select(m =>
                    $"{m.Name} {m.AdjustmentParameters.Single(p => p.Key == "fix_speed").Value} {m.MediaParameters.Single(p => p.Key == "coated").Value}"));
            }
            File.Delete(zip);
        }

        [Fact]
        public void PackMediaKeepTheirMeasuredSheetSizeDeltasWhenReadAndWritten()
        {
            string zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            // Collects every measured_x_sheet_size_* key from both parameter lists, sorted, so the
            // expected string does not depend on where the reader stores them.
            string Sizes(IServerSession session) => string.Join(" ", Catalogue(session).Where(m => m.Name == "D").SelectMany(m => m.AdjustmentParameters.Concat(m.MediaParameters))
                .Where(p => p.Key.StartsWith("measured_x_sheet_size_")).Select(p => p.Key + "=" + p.Value).OrderBy(p => p));
            // LEF 2104 is width 2100 plus delta 4, and SEF 2965 is height 2970 plus delta -5.
            const string expected = "measured_x_sheet_size_lef=2104 measured_x_sheet_size_sef=2965";
            using (var host = new TestHost())
            {
                var session = host.Register();
                var pack = Pack(host.DataFolder, "D", Family("D", Mode(1, "Normal", true, "speed_833", "Standard", "Fine")),
                    Description(Item("D", "D", 2100, "<MeasuredXSheetSizeDeltaLef>4</MeasuredXSheetSizeDeltaLef><MeasuredXSheetSizeDeltaSef>-5</MeasuredXSheetSizeDeltaSef>")), 1);
                Assert.Equal(ReadMpackResultCode.ReadSuccessfulReadMpackResult, session.ReadMediaPack(pack, false).ResultCode);
                Assert.Equal(expected, Sizes(session));
                Assert.True(session.WriteMediaPack(zip, Catalogue(session).Where(m => m.Name == "D").Select(m => m.Id).ToList(), "1.2.3.4"));
            }
            using (var host = new TestHost())
            {
                var session = host.Register();
                Assert.Equal(ReadMpackResultCode.ReadSuccessfulReadMpackResult, session.ReadMediaPack(zip, false).ResultCode);
                Assert.Equal(expected, Sizes(session));
            }
            File.Delete(zip);
        }

        [Fact]
        public async Task AColourConfigurationLeavesExactlyItsCmSetsAndItsDefaultCmSet()
        {
            string zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            using (var host = new TestHost())
            {
                host.Register().ReadMediaPack(GlossPack(host.DataFolder), false);
                // Making Gloss the default family lets the second host check that the default
                // comes back with the configuration.
                FamilyTests.SetDefaultFamily(host, "Gloss");
                Assert.True(await host.Register().WriteColorConfiguration(zip));
            }
            using (var host = new TestHost())
            {
                var session = host.Register();
                session.ReadMediaPack(GlossPack(host.DataFolder, "Other"), false);
                session.ReadMediaPack(GlossPack(host.DataFolder, "More"), false);
                // Sets added by the Other and More packs exist before the import, so their absence
                // afterwards shows the configuration replaced them.
                Assert.True(host.Host.ColorServer.Contains("5"));
                // A plain media pack is not a colour configuration and is refused. The import
                // folder must not be left behind.
                Assert.False(await session.ReadColorConfiguration(GlossPack(host.DataFolder, "Wrong")));
                Assert.False(Directory.Exists(Ixvera.Ctlrsvc.Mcat2.Constants.ColorConfigurationImportPath));
                Assert.True(await session.ReadColorConfiguration(zip));
                host.Restart();
                // After the restart, the default family, the default CM set and the removal of the
                // extra sets are checked together.
                Assert.Equal(("Gloss", "2", false, false), (FamilyTests.DefaultFamily(host), host.Host.ColorServer.GetDefaultCMSet(), host.Host.ColorServer.Contains("4"), host.Host.ColorServer.Contains("5")));
                var manager = host.Register().GetMediaFamilyManager();
                // Adding a family and a second print mode after the import must still succeed.
                Assert.Equal(MediaFamilyActionResult.Ok, manager.AddMediaFamily(FamilyTests.Family("Silk"), FamilyTests.PrintMode("Normal")));
                Assert.Equal(MediaPrintModeActionResult.OK, manager.GetMediaFamilyInterface("Silk").MediaFamilyInterface.AddMediaPrintMode(FamilyTests.PrintMode("Fast", false)));
            }
            File.Delete(zip);
        }

        [Fact]
        public async Task WritesAColourConfigurationThatReadsBackOnAFreshDataFolder()
        {
            string zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            using (var host = new TestHost())
            {
                var session = host.Register();
                session.ReadMediaPack(GlossPack(host.DataFolder), false);
                // The front cover setting must survive the round trip along with the families.
                session.SetSpecialMedia(SpecialMediaId.FrontCover, Catalogue(session).Single(m => m.Name == "Gloss 120"));
                Assert.True(await session.WriteColorConfiguration(zip));
            }
            using (var host = new TestHost())
            {
                // A file that is not a zip is refused before the real configuration is read.
                File.WriteAllText(Path.Combine(host.DataFolder, "bad.zip"), "not a zip");
                Assert.False(await host.Register().ReadColorConfiguration(Path.Combine(host.DataFolder, "bad.zip")));
                Assert.True(await host.Register().ReadColorConfiguration(zip));
                host.Restart();
                var session = host.Register();
                Assert.Equal(new[] { "Gloss", "Plain" }, host.Host.Server.MediaFamilyNames.OrderBy(n => n));
                var gloss = session.GetMediaFamilyManager().GetMediaFamilyInterface("Gloss").MediaFamilyInterface;
                Assert.Equal(new[] { "Normal speed_833", "Fast speed_1250" }, gloss.GetMediaFamilyInfo().MediaPrintModes.Select(pm =>
                    $"{pm.Descriptor.Name} {pm.Descriptor.Parameters.Single(p => p.Key == "print_speed").Value}"));
                Assert.Equal("Fast_Fine.icc", gloss.GetCmsetForMediaPrintMode("Fast").CMSet.GetProfile("Fine"));
                // The host's three starting media are expected alongside the two Gloss items.
                Assert.Equal(new[] { "Coated 120", "Gloss 120", "Gloss 120 A3", "Plain 100", "Plain 80" }, Catalogue(session).Select(m => m.Name).OrderBy(n => n));
                Assert.Equal("Gloss 120", session.GetSpecialMedia(SpecialMediaId.FrontCover).Name);
            }
            File.Delete(zip);
        }
    }
}
