/*
 * Tests the media catalogue's persistence layer. Each test builds an OwnPersist, which starts and
 * initialises a Mcat2Persist over its own temporary XML file, then changes families, print modes,
 * media or special media and checks the result. Most checks run both before and after Restart,
 * which stops the persist and starts a new one on the same file, so passing after it shows the
 * change reached the file and not only memory. The parameter details and default media that
 * InitPersist needs are taken once, lazily, from a TestHost that starts the whole program and is
 * disposed straight after.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixvera.Ctlrsvc.Mcat2;
using Ixvera.Ctlrsvc.Mcat2.Mcat2PersistData;
using Ixvera.IFace.Mcat;
using Ixvera.IFace.Persisti;
using Xunit;
using MediaFamilyDescriptor = Ixvera.Ctlrsvc.Mcat2.Mcat2PersistData.MediaFamilyDescriptor;
using MediaPrintModeDescriptor = Ixvera.Ctlrsvc.Mcat2.Mcat2PersistData.MediaPrintModeDescriptor;
using Range = Ixvera.IFace.Mcat.Range;

namespace Mcat2.Tests
{
    /// <summary>
    /// A Mcat2Persist of its own over a fresh persist file from the seed, given the parameter
    /// details and default media that the program joins (taken once from a started program).
    /// </summary>
    public sealed class OwnPersist : IDisposable
    {
        /// <summary>
        /// The factory runs at most once per test run, so the full program starts only once however
        /// many OwnPersist instances exist; the default Lazy mode also lets only one thread run it.
        /// Disposing the host deletes its data folder, but the four values it returns stay in the
        /// tuple.
        /// </summary>
        private static readonly Lazy<(InternalParameterDetails all, InternalParameterDetails media, InternalParameterDetails printMode, Media defaultMedia)> Program = new(() => {
            using var host = new TestHost();
            var s = host.Host.Server;
            return (s.AllInternalParameterDetails, s.MediaInternalParameterDetails, s.PrintModeInternalParameterDetails, s.DefaultMedia);
        });

        public static InternalParameterDetails All => Program.Value.all;
        /// <summary>
        /// A new GUID in each name gives every instance its own file in the temp folder, so tests
        /// do not share stored state; Dispose deletes the file.
        /// </summary>
        public string DataFile { get; } = Path.Combine(Path.GetTempPath(), "mcat2-persist-" + Guid.NewGuid().ToString("N") + ".xml");
        public Mcat2Persist Persist { get; private set; }

        public OwnPersist() => Start();

        /// <summary>A new Mcat2Persist on the same file, initialised as the server does at its start.</summary>
        public void Restart()
        {
            Persist.Stop();
            Start();
        }

        /// <summary>
        /// Runs for the constructor and for every Restart, so a new persist always goes through the
        /// same steps as the first.
        /// </summary>
        private void Start()
        {
            var p = Program.Value;
            // The file is assigned through the PersistConnector type before the persist is created
            // and started, and again on each Restart, so the new persist opens this instance's
            // file.
            PersistConnector.DataFile = DataFile;
            Persist = new Mcat2Persist();
            Persist.Start();
            // The tests on InitPersist show the default media's family, Plain, gaining every
            // detail in All; passing a new Media built from the default keeps the shared tuple
            // value out of the call.
            Persist.InitPersist(p.all, p.media, p.printMode, new Media(p.defaultMedia));
        }

        public void Dispose()
        {
            Persist.Stop();
            File.Delete(DataFile);
        }

        /// <summary>
        /// Starts from the program's default media and overwrites only its "name" generic
        /// parameter; First throws InvalidOperationException if no such parameter exists.
        /// </summary>
        public static Media NewMedia(string name)
        {
            var media = new Media(Program.Value.defaultMedia);
            media.GenericParameters.First(p => p.Key == "name").Value = name;
            return media;
        }

        /// <summary>
        /// Reads the same "name" parameter that NewMedia sets, so a media's name round-trips
        /// through these two helpers.
        /// </summary>
        public static string Name(Media media) => media.GenericParameters.First(p => p.Key == "name").Value;

        /// <summary>
        /// Mode(2, "Fast", false, ("print_speed", "speed_1250")) gives id 2, description "Fast
        /// mode", not default, enabled, and one parameter print_speed = speed_1250 marked defined.
        /// </summary>
        public static MediaPrintModeDescriptor Mode(int id, string name, bool isDefault, params (string key, string value)[] values) => new MediaPrintModeDescriptor {
            Id = id, Name = name, Description = name + " mode", DefaultPrintMode = isDefault, Enabled = true,
            Parameters = values.Select(v => new Parameter { Key = v.key, Value = v.value, IsDefined = true }).ToList()
        };

        /// <summary>
        /// Family(2, "Glossy", false, details, mode) gives description "Glossy paper", not factory
        /// installed, the given details list as is, and the modes copied into a new list.
        /// </summary>
        public static MediaFamilyDescriptor Family(int id, string name, bool factory, List<ParameterDetail> details, params MediaPrintModeDescriptor[] modes) => new MediaFamilyDescriptor {
            Id = id, Name = name, Description = name + " paper", FactoryInstalled = factory, ParameterDetails = details, Printmodes = modes.ToList()
        };
    }

    public class PersistTests
    {
        /// <summary>
        /// Each helper calls GetMediaFamilies again, so it reads the persist's current state rather
        /// than an earlier result.
        /// </summary>
        private static List<string> FamilyNames(IMcat2Persist p) => p.GetMediaFamilies().Select(f => f.Name).ToList();
        /// <summary>
        /// Single throws unless exactly one family has the id, so a wrong id fails the test instead
        /// of returning nothing.
        /// </summary>
        private static List<string> ModeNames(IMcat2Persist p, int fid) => p.GetMediaFamilies().Single(f => f.Id == fid).Printmodes.Select(m => m.Name).ToList();
        /// <summary>
        /// Single also fails when the key is missing or appears twice, so a passing check shows the
        /// key is present exactly once.
        /// </summary>
        private static string Value(MediaPrintModeDescriptor mode, string key) => mode.Parameters.Single(x => x.Key == key).Value;
        private static ParameterDetail Detail(MediaFamilyDescriptor family, string key) => family.ParameterDetails.Single(d => d.Key == key);

        [Fact]
        public void ConnectorHandsBackThePersistTheProgramStarted()
        {
            using var host = new TestHost();
            // Both the connector and the static Instance must return the very object the started
            // host holds.
            Assert.Same(host.Host.Persist, Mcat2Connector.GetPersist());
            Assert.Same(host.Host.Persist, Mcat2Persist.Instance);
        }

        [Fact]
        public void InitPersistWritesSystemPrintModeDetailsAndDefaultsIntoTheDefaultMediasFamily()
        {
            using var own = new OwnPersist();
            // Single fails unless the fresh file yields exactly one family.
            var plain = own.Persist.GetMediaFamilies().Single();
            Assert.Equal("Plain", plain.Name);
            // Both sides are sorted by key, so only the set of details and their contents are
            // compared, not their order.
            Assert.Equal(OwnPersist.All.Values.Select(d => d.ParameterDetail).OrderBy(d => d.Key), plain.ParameterDetails.OrderBy(d => d.Key));

            var edited = OwnPersist.Mode(1, "Default", true, ("fix_drum_temperature", "200"), ("print_speed", "speed_833"));
            edited.FactoryInstalled = true;
            own.Persist.EditMediaPrintMode(1, edited);
            // The edit is visible in memory straight away.
            Assert.Equal("200", Value(own.Persist.GetMediaFamilies()[0].Printmodes[0], "fix_drum_temperature"));

            // Restart runs InitPersist again on the file that holds the edit.
            own.Restart();
            var mode = own.Persist.GetMediaFamilies()[0].Printmodes[0];
            // After re-initialisation the first mode's parameters must equal, in All's order, the
            // key and default value of each detail whose scope is PrintMode, regardless of the 200
            // written by the edit.
            Assert.Equal(OwnPersist.All.Values.Where(d => d.ParameterDetail.Scope == ScopeType.PrintMode).Select(d => (d.ParameterDetail.Key, d.ParameterDetail.Defaultvalue)),
                mode.Parameters.Select(x => (x.Key, x.Value)));
        }

        [Fact]
        public void ReadsCatalogueFactoryCatalogueAndPaperFormats()
        {
            using var own = new OwnPersist();
            // The seed catalogue holds media ids 1, 2 and 3, listed in that order.
            Assert.Equal(new[] { 1, 2, 3 }, own.Persist.GetMedia().Select(m => m.Id));
            Assert.Equal(new[] { "Plain 80", "Plain 100", "Coated 120" }, own.Persist.GetFactoryDefaultMedia().Select(OwnPersist.Name));
            var formats = own.Persist.GetPaperFormats();
            Assert.Equal(new[] { FormatId.A4, FormatId.A3, FormatId.A5, FormatId.A6, FormatId.SizeA4L }, formats.Select(f => f.Id));
            Assert.Equal(("A4", "A4", 2100, 2970), (formats[0].Name, formats[0].ImperialName, formats[0].Width, formats[0].Length));
        }

        [Fact]
        public void SpecialMediaAreListedReadAndSet()
        {
            using var own = new OwnPersist();
            // Every SpecialMediaId value must be listed, in the order Enum.GetValues returns them.
            Assert.Equal(Enum.GetValues<SpecialMediaId>(), own.Persist.GetAllSpecialMediaIds());
            Assert.Equal("Banner sheet", OwnPersist.Name(own.Persist.GetSpecialMedia(SpecialMediaId.Banner)));

            own.Persist.SetSpecialMedia(SpecialMediaId.Banner, OwnPersist.NewMedia("Long banner"));
            Assert.Equal("Long banner", OwnPersist.Name(own.Persist.GetSpecialMedia(SpecialMediaId.Banner)));
            own.Restart();
            Assert.Equal("Long banner", OwnPersist.Name(own.Persist.GetSpecialMedia(SpecialMediaId.Banner)));
            Assert.Equal("Gradation plain", OwnPersist.Name(own.Persist.GetSpecialMedia(SpecialMediaId.AutoGradAdjustPlain)));
            // Setting one special media after a Restart neither adds nor drops ids: still 9.
            Assert.Equal(9, own.Persist.GetAllSpecialMediaIds().Count);
        }

        [Fact]
        public void MediaAreAddedUpdatedRemovedAndCleared()
        {
            using var own = new OwnPersist();
            // Adds id 4, replaces id 2 and removes id 1, so the listing comes back sorted by id as
            // 2, 3, 4.
            own.Persist.AddMedia(4, OwnPersist.NewMedia("Heavy 200"));
            own.Persist.UpdateMedia(2, OwnPersist.NewMedia("Plain 90"));
            own.Persist.RemoveMedia(1);
            var expected = new[] { (2, "Plain 90"), (3, "Coated 120"), (4, "Heavy 200") };
            Assert.Equal(expected, own.Persist.GetMedia().Select(m => (m.Id, OwnPersist.Name(m))));
            own.Restart();
            Assert.Equal(expected, own.Persist.GetMedia().Select(m => (m.Id, OwnPersist.Name(m))));

            // Clear empties the catalogue, and that survives a Restart.
            own.Persist.Clear();
            Assert.Empty(own.Persist.GetMedia());
            own.Restart();
            Assert.Empty(own.Persist.GetMedia());
            // The factory default list keeps its 3 entries, so Clear does not touch it.
            Assert.Equal(3, own.Persist.GetFactoryDefaultMedia().Count);
        }

        [Fact]
        public void MediaFamiliesAreAddedEditedAndDeleted()
        {
            using var own = new OwnPersist();
            // The glossy object is kept so that it can be changed and passed to EditMediaFamily
            // below.
            var glossy = OwnPersist.Family(2, "Glossy", false, new List<ParameterDetail>(), OwnPersist.Mode(1, "Default", true));
            own.Persist.AddMediaFamily(glossy);
            own.Persist.AddMediaFamily(OwnPersist.Family(3, "Matt", false, new List<ParameterDetail>(), OwnPersist.Mode(1, "Default", true)));
            own.Persist.AddMediaFamily(OwnPersist.Family(4, "Thin", false, new List<ParameterDetail>(), OwnPersist.Mode(1, "Default", true)));
            glossy.Description = "Glossy coated";
            own.Persist.EditMediaFamily(glossy);
            own.Persist.DeleteMediaFamily(3);
            // Families keep their insertion order with Matt removed, before and after Restart.
            Assert.Equal(new[] { "Plain", "Glossy", "Thin" }, FamilyNames(own.Persist));
            own.Restart();
            var families = own.Persist.GetMediaFamilies();
            Assert.Equal(new[] { "Plain", "Glossy", "Thin" }, families.Select(f => f.Name));
            // Only Plain is the default family, and Glossy keeps both the edited description and
            // FactoryInstalled false.
            Assert.Equal(("Glossy coated", false, true, false), (families[1].Description, families[1].FactoryInstalled, families[0].DefaultMediaFamily, families[1].DefaultMediaFamily));

            // Both ids are deleted in one call, leaving only Plain.
            own.Persist.DeleteMediaFamilies(new List<int> { 2, 4 });
            Assert.Equal(new[] { "Plain" }, FamilyNames(own.Persist));
            own.Restart();
            Assert.Equal(new[] { "Plain" }, FamilyNames(own.Persist));
        }

        [Fact]
        public void PrintModesAreAddedEditedAndDeleted()
        {
            using var own = new OwnPersist();
            // Adds Fast and Slow to family 1, renames Fast to Faster with a new speed, then
            // deletes Slow by id.
            own.Persist.AddMediaPrintMode(1, OwnPersist.Mode(2, "Fast", false, ("print_speed", "speed_1250")));
            own.Persist.AddMediaPrintMode(1, OwnPersist.Mode(3, "Slow", false, ("print_speed", "speed_625")));
            own.Persist.EditMediaPrintMode(1, OwnPersist.Mode(2, "Faster", false, ("print_speed", "speed_833")));
            own.Persist.DeleteMediaPrintModes(1, new List<int> { 3 });
            Assert.Equal(new[] { "Default", "Faster" }, ModeNames(own.Persist, 1));
            own.Restart();
            var modes = own.Persist.GetMediaFamilies()[0].Printmodes;
            Assert.Equal(new[] { "Default", "Faster" }, modes.Select(m => m.Name));
            // The edited mode keeps the new speed and stays non-default and enabled after Restart.
            Assert.Equal(("speed_833", false, true), (Value(modes[1], "print_speed"), modes[1].DefaultPrintMode, modes[1].Enabled));
        }

        [Fact]
        public void RestoreColorFactoryDefaultsKeepsFactoryFamiliesAndModesAndFlagsAFailedRestore()
        {
            using var own = new OwnPersist();
            // Builds a state for the restore to undo: an extra family, a second default mode, the
            // Default mode demoted and disabled, media 1 removed and media 7 added.
            own.Persist.AddMediaFamily(OwnPersist.Family(2, "Glossy", false, new List<ParameterDetail>(), OwnPersist.Mode(1, "Default", true)));
            own.Persist.AddMediaPrintMode(1, OwnPersist.Mode(2, "Fast", true));
            var demoted = own.Persist.GetMediaFamilies()[0].Printmodes[0];
            demoted.DefaultPrintMode = demoted.Enabled = false;
            own.Persist.EditMediaPrintMode(1, demoted);
            own.Persist.RemoveMedia(1);
            own.Persist.AddMedia(7, OwnPersist.NewMedia("Own"));

            // The family name given here selects the family to keep.
            own.Persist.RestoreColorFactoryDefaults("Plain");
            // Run once in memory and once after Restart: catalogue back to 1, 2, 3, only Plain
            // left as default family, and only its Default mode, again default and enabled.
            void AssertRestored()
            {
                Assert.Equal(new[] { 1, 2, 3 }, own.Persist.GetMedia().Select(m => m.Id));
                var plain = own.Persist.GetMediaFamilies().Single();
                Assert.Equal(("Plain", true), (plain.Name, plain.DefaultMediaFamily));
                Assert.Equal(("Default", true, true), (plain.Printmodes.Single().Name, plain.Printmodes[0].DefaultPrintMode, plain.Printmodes[0].Enabled));
            }
            AssertRestored();
            own.Restart();
            AssertRestored();
            // A successful restore leaves the restore-after-restart flag cleared.
            Assert.False(own.Persist.ShouldRestoreColorFactoryDefaultsAfterRestart());

            // An unknown family name sets the flag, and it stays set across Restart until
            // SetRestoreColorFactoryDefaultsAfterRestart(false) clears it.
            own.Persist.RestoreColorFactoryDefaults("No such family");
            Assert.True(own.Persist.ShouldRestoreColorFactoryDefaultsAfterRestart());
            own.Restart();
            Assert.True(own.Persist.ShouldRestoreColorFactoryDefaultsAfterRestart());
            own.Persist.SetRestoreColorFactoryDefaultsAfterRestart(false);
            own.Restart();
            Assert.False(own.Persist.ShouldRestoreColorFactoryDefaultsAfterRestart());
        }

        [Fact]
        public void RestoreColorConfigurationReplacesFamiliesCatalogueAndSpecialMedia()
        {
            using var own = new OwnPersist();
            var plain = own.Persist.GetMediaFamilies().Single();
            // The export holds the existing Plain family, a new family 5 reusing Plain's details,
            // one catalogue media and a special media only for SlipSheet.
            var export = new ColorConfigurationExport {
                Product = "STANDARD",
                MediaFamilies = new List<MediaFamilyDescriptor> { plain, OwnPersist.Family(5, "Restored", false, plain.ParameterDetails, OwnPersist.Mode(1, "Default", true)) },
                MediaCatalog = new List<Media> { OwnPersist.NewMedia("Restored 90") },
                SpecialMediaCatalog = new List<SpecialMediaDescriptor> { new SpecialMediaDescriptor { Id = SpecialMediaId.SlipSheet, Media = OwnPersist.NewMedia("Restored slip") } }
            };
            // NewMedia carries the default media's Id, so the id is set after building the export.
            export.MediaCatalog[0].Id = 7;
            own.Persist.RestoreColorConfiguration(export);
            // The body runs twice, first on the restored persist and then after a Restart; the
            // increment restarts after each pass.
            for (int start = 0; start < 2; start++, own.Restart()) {
                Assert.Equal(new[] { "Plain", "Restored" }, FamilyNames(own.Persist));
                Assert.Equal(new[] { (7, "Restored 90") }, own.Persist.GetMedia().Select(m => (m.Id, OwnPersist.Name(m))));
                Assert.Equal("Restored slip", OwnPersist.Name(own.Persist.GetSpecialMedia(SpecialMediaId.SlipSheet)));
                // Banner is absent from the export and keeps its seed name, so only the special
                // media given are replaced.
                Assert.Equal("Banner sheet", OwnPersist.Name(own.Persist.GetSpecialMedia(SpecialMediaId.Banner)));
            }
        }

        [Fact]
        public void LoadingMediaDropsUnknownOrMisplacedKeysAndCompletesMissingOnes()
        {
            using var own = new OwnPersist();
            // The media gets an unknown generic key, a "width" media parameter beside "coated",
            // and loses its fix_speed adjustment.
            var media = OwnPersist.NewMedia("Odd");
            media.GenericParameters.Add(new Parameter { Key = "bogus_key", Value = "1", IsDefined = true });
            media.MediaParameters = new List<Parameter> { new Parameter { Key = "width", Value = "1", IsDefined = true }, new Parameter { Key = "coated", Value = "coated", IsDefined = true } };
            media.AdjustmentParameters.RemoveAll(p => p.Key == "fix_speed");
            own.Persist.AddMedia(4, media);
            // A read that is not of the media leaves the stored media as added, so bogus_key is
            // still in the file.
            own.Persist.GetPaperFormats();
            Assert.Contains("bogus_key", File.ReadAllText(own.DataFile));

            // Checked on the first media read and again after Restart.
            for (int start = 0; start < 2; start++, own.Restart()) {
                var loaded = own.Persist.GetMedia().Single(m => m.Id == 4);
                // The unknown key is dropped, so the generic parameters match a fresh media of the
                // same name.
                Assert.Equal(OwnPersist.NewMedia("Odd").GenericParameters, loaded.GenericParameters);
                // "width" is dropped while media_family = Plain and oriented = false are added
                // beside "coated".
                Assert.Equal(new[] { ("coated", "coated"), ("media_family", "Plain"), ("oriented", "false") }, loaded.MediaParameters.Select(p => (p.Key, p.Value)));
                // The missing fix_speed comes back last, with value 50 and marked defined.
                Assert.Equal(("fix_speed", "50", true), loaded.AdjustmentParameters.Select(p => (p.Key, p.Value, p.IsDefined)).Last());
                // The read writes the cleaned media back, so bogus_key is gone from the file.
                Assert.DoesNotContain("bogus_key", File.ReadAllText(own.DataFile));
            }
        }

        [Fact]
        public void FirstFamilyReadCorrectsStoredDetailsAndPrintModeParametersOnce()
        {
            // Stored details that differ from the program's: a 50 to 300 range with default 90, an
            // enum with an unknown value, and an extra key; the mode holds 300, speed_625 and 5
            // stamps.
            static MediaFamilyDescriptor Odd(int id) => OwnPersist.Family(id, "Odd" + id, false, new List<ParameterDetail> {
                    new ParameterDetail { Key = "fix_drum_temperature", ParameterType = ParameterType.Integer, Range = new Range { Min = 50, Max = 300 }, Defaultvalue = "90" },
                    new ParameterDetail { Key = "print_speed", ParameterType = ParameterType.Enum, EnumValues = new List<string> { "speed_833", "speed_fast" }, Defaultvalue = "speed_fast" },
                    new ParameterDetail { Key = "obsolete_key", ParameterType = ParameterType.String, Defaultvalue = "x" } },
                OwnPersist.Mode(1, "Default", true, ("fix_drum_temperature", "300"), ("print_speed", "speed_625"), ("max_number_of_stamps", "5")));
            using var own = new OwnPersist();
            own.Persist.AddMediaFamily(Odd(2));

            // After correction the keys match All exactly; 300 becomes 250, the corrected Max;
            // speed_625 becomes speed_833, the only allowed value; ip_halftoning_type is added as
            // ds3, for 9 parameters in all.
            void AssertCorrected(MediaFamilyDescriptor family)
            {
                Assert.Equal(OwnPersist.All.Keys.OrderBy(k => k), family.ParameterDetails.Select(d => d.Key).OrderBy(k => k));
                Assert.Equal((new Range { Min = 100, Max = 250 }, "100"), (Detail(family, "fix_drum_temperature").Range, Detail(family, "fix_drum_temperature").Defaultvalue));
                Assert.Equal(new[] { "speed_833" }, Detail(family, "print_speed").EnumValues);
                Assert.Equal("speed_833", Detail(family, "print_speed").Defaultvalue);
                Assert.Equal((new Range { Min = 5, Max = 5 }, "5"), (Detail(family, "max_number_of_stamps").Range, Detail(family, "max_number_of_stamps").Defaultvalue));
                Assert.Equal(new[] { "ds3", "ds4" }, Detail(family, "ip_halftoning_type").EnumValues);
                var mode = family.Printmodes[0];
                Assert.Equal(("250", "speed_833", "5", "ds3"), (Value(mode, "fix_drum_temperature"), Value(mode, "print_speed"), Value(mode, "max_number_of_stamps"), Value(mode, "ip_halftoning_type")));
                Assert.Equal(9, mode.Parameters.Count);
            }
            // The first family read corrects family 2 and writes it back, so obsolete_key is gone
            // from the file.
            AssertCorrected(own.Persist.GetMediaFamilies()[1]);
            Assert.DoesNotContain("obsolete_key", File.ReadAllText(own.DataFile));

            // A family added after that first read stays as stored in memory, 50 to 300 and 300,
            // so the correction runs once per persist.
            own.Persist.AddMediaFamily(Odd(3));
            var uncorrected = own.Persist.GetMediaFamilies()[2];
            Assert.Equal(new Range { Min = 50, Max = 300 }, Detail(uncorrected, "fix_drum_temperature").Range);
            Assert.Equal("300", Value(uncorrected.Printmodes[0], "fix_drum_temperature"));

            // The new persist's first read corrects both stored families.
            own.Restart();
            var families = own.Persist.GetMediaFamilies();
            AssertCorrected(families[1]);
            AssertCorrected(families[2]);
        }
    }
}
