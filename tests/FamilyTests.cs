/*
 * Tests the media family manager through a TestHost. Families and their print modes are added,
 * edited, copied and deleted, each print mode's colour-management set is checked on the host's
 * colour server, and most tests restart the host to show that the state was kept. Print-mode ids
 * name their CM sets, so the tests look a CM set up by its id as a string. The default family is
 * read and set through a settings key, and the host starts with the factory family Plain, whose
 * one print mode, Default, has id 1. Detailed collects family and catalogue notifications under a
 * lock, and WaitFor polls for them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Ixvera.IFace.Colori;
using Ixvera.Ctlrsvc.Dril;
using Ixvera.IFace.Mcat;
using Xunit;
using FamilyResult = Ixvera.IFace.Mcat.MediaFamilyActionResult;
using ModeResult = Ixvera.IFace.Mcat.MediaPrintModeActionResult;
using ColourResult = Ixvera.IFace.Mcat.ColorManagementActionResult;

namespace Mcat2.Tests
{
    /// <summary>Media families, their print modes and CM sets, the colour restore and the print-mode exports.</summary>
    public class FamilyTests
    {
        /// <summary>
        /// Settings key that holds the default family's name.
        /// </summary>
        const string DefaultFamilyKey = "method:/mcat.defaults#defaultMediaFamilyName";

        /// <summary>Records what a detailed client hears.</summary>
        sealed class Detailed : IClientSessionDetailed
        {
            /// <summary>
            /// Callbacks may arrive on other threads, so both lists are filled and read under a
            /// lock on the Detailed object.
            /// </summary>
            public readonly List<MediaFamilyChanges> Families = new List<MediaFamilyChanges>();
            public readonly List<CatalogChanges> Catalog = new List<CatalogChanges>();
            public void MediaFamiliesChanged(MediaFamilyChanges changes, bool full) { lock (this) Families.Add(changes); }
            public void CatalogChanged(CatalogChanges changes, bool catalogFull) { lock (this) Catalog.Add(changes); }
            public void SpecialMediaChanged(SpecialMediaId id) { }
        }

        /// <summary>
        /// Polls up to 200 times at 20 ms, about four seconds, then asserts the condition once more
        /// so that a timeout fails as an assertion.
        /// </summary>
        static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(20);
            Assert.True(condition());
        }

        /// <summary>
        /// The calibration interval defaults to 7; the edit test passes 9 to see it change.
        /// </summary>
        internal static MediaFamilyDescriptor Family(string name, int interval = 7) =>
            new MediaFamilyDescriptor { Name = name, Description = name + " paper", CalibrationInterval = interval };

        /// <summary>A print mode with all nine print-mode parameters and a profile for each halftone.</summary>
        internal static MediaPrintModeDescriptor PrintMode(string name, bool isDefault = true, string speed = "speed_833") => new MediaPrintModeDescriptor
        {
            Name = name, Description = name + " mode", DefaultPrintMode = isDefault, Enabled = true,
            Parameters = ("print_speed=" + speed + ";ip_halftoning_type=ds4;max_number_of_stamps=2;fix_drum_temperature=170;ip_single_color_coverage_limitation=90;"
                + "ip_total_coverage_limitation=250;ip_primer_image=0;pu_printgap_min=1;pu_printgap_max=5").Split(';')
                .Select(p => new Parameter { Key = p.Split('=')[0], Value = p.Split('=')[1], IsDefined = true }).ToList(),
            HalftoneProfiles = new List<HalftoneProfile> { new() { Halftone = "Standard", Profile = name + "_std.icc" }, new() { Halftone = "Fine", Profile = name + "_fine.icc" } }
        };

        /// <summary>
        /// Sorted so that assertions do not depend on the order in which the server keeps families.
        /// </summary>
        static IEnumerable<string> Names(TestHost host) => host.Host.Server.MediaFamilyNames.OrderBy(n => n);

        /// <summary>
        /// Single fails the test unless the key gives exactly one item.
        /// </summary>
        internal static string DefaultFamily(TestHost host) => host.Host.Server.Settings.GetSetting(new List<string> { DefaultFamilyKey }).Single().Value;

        internal static void SetDefaultFamily(TestHost host, string name) =>
            host.Host.Server.Settings.SetSetting(new List<SettingItem> { new SettingItem { Key = DefaultFamilyKey, Value = name } });

        static ParameterDetail Stamps(List<ParameterDetail> details) => details.Single(d => d.Key == "max_number_of_stamps");

        /// <summary>
        /// Single fails if the print mode lacks the key or has it twice.
        /// </summary>
        static string Value(MediaPrintModeInfo mode, string key) => mode.Descriptor.Parameters.Single(p => p.Key == key).Value;

        /// <summary>
        /// An unknown name falls back to the default family (see the Nope check), so this returns a
        /// family even for a wrong name.
        /// </summary>
        static IMediaFamily FamilyOf(IMediaFamilyManager manager, string name) => manager.GetMediaFamilyInterface(name).MediaFamilyInterface;

        static MediaFamilyInfo Info(IMediaFamilyManager manager, string name) => FamilyOf(manager, name).GetMediaFamilyInfo();

        [Fact]
        public void FamiliesAreAddedEditedCopiedDeletedAndClientsHear()
        {
            using var host = new TestHost();
            var session = host.Register();
            var detailed = new Detailed();
            host.Host.Server.Register(detailed);
            var manager = session.GetMediaFamilyManager();

            // Adding a family needs a first print mode; a second Glossy is refused even with a
            // different print mode.
            Assert.Equal(FamilyResult.Ok, manager.AddMediaFamily(Family("Glossy"), PrintMode("Normal")));
            Assert.Equal(FamilyResult.Ok, manager.AddMediaFamily(Family("Matte"), PrintMode("Normal")));
            Assert.Equal(FamilyResult.MediaFamilyAlreadyExistsError, manager.AddMediaFamily(Family("Glossy"), PrintMode("Other")));
            var matte = Info(manager, "Matte").Id;
            // A copy of the default medium's max_number_of_stamps detail with default 3 is applied
            // to family 1, the factory Plain family, and to Matte; id 99 is unknown.
            var stamps = new ParameterDetail(Stamps(session.GetDefaultMedia().ParameterDetails)) { Defaultvalue = "3" };
            Assert.Equal(FamilyResult.Ok, manager.UpdateParameterDetailsForMediaFamily(1, new() { stamps }).Single().Result);
            Assert.Equal(FamilyResult.Ok, manager.UpdateParameterDetailsForMediaFamily(matte, new() { stamps }).Single().Result);
            Assert.Equal(FamilyResult.MediaFamilyUnknownError, manager.UpdateParameterDetailsForMediaFamily(99, new() { stamps }).Single().Result);
            // The edit gives Matte the name Silk, interval 9 and a slower print speed, and its id
            // stays matte.
            Assert.Equal(FamilyResult.Ok, manager.EditMediaFamily(matte, Family("Silk", 9), PrintMode("Normal", speed: "speed_625")));
            Assert.True(manager.Copy(Info(manager, "Glossy").Id, "Glossy copy"));
            // Copying onto an existing family name is refused.
            Assert.False(manager.Copy(Info(manager, "Glossy").Id, "Silk"));
            var copy = Info(manager, "Glossy copy").Id;
            Assert.Equal(FamilyResult.Ok, manager.DeleteMediaFamilies(new() { copy }).Single().Result);
            Assert.Equal(new[] { "Glossy", "Plain", "Silk" }, Names(host));

            var unknown = manager.GetMediaFamilyInterface("Nope");
            // An unknown family name gives the default family, flagged as overruled.
            Assert.Equal((true, "Plain"), (unknown.OverruledToDefault, unknown.MediaFamilyName));
            // The halftone names match those of the print modes added here, Standard and Fine.
            Assert.Equal(new[] { "Standard", "Fine" }, manager.GetHalftoneNames());
            Assert.Contains(manager.GetSystemLevelAdjustParameterDetails(), d => d.Key == "measured_x_sheet_size_delta_lef");
            // Updating Plain's details changes the three factory media, which all use Plain, in
            // one catalogue change that carries the new stamps default.
            WaitFor(() => { lock (detailed) return detailed.Catalog.Any(c => c.Changed.Count == 3 && Stamps(c.Changed[0].ParamDetails).Defaultvalue == "3"); });
            WaitFor(() => { lock (detailed) return detailed.Families.Any(c => c.Deleted.Contains(copy)); });
            WaitFor(() => { lock (host.Heard) return host.Heard.Contains("CatalogChanged"); });
            // Each family has details of its own: Matte's update did not reach Glossy (nor its copy).
            Assert.Equal("1", Stamps(detailed.Families.SelectMany(c => c.Added).Single(a => a.MediaFamily.Descriptor.Name == "Glossy copy").ParamDetails).Defaultvalue);

            // After the restart a new Detailed is registered, so the count below sees only what
            // happens from then on.
            host.Restart();
            host.Host.Server.Register(detailed = new Detailed());
            manager = host.Register().GetMediaFamilyManager();
            Assert.Equal(new[] { "Glossy", "Plain", "Silk" }, Names(host));
            var silk = Info(manager, "Silk");
            Assert.Equal(9, silk.Descriptor.CalibrationInterval);
            Assert.Equal("speed_625", Value(silk.MediaPrintModes.Single(), "print_speed"));
            // Editing family matte, now Silk, sends one family change whose stamps default is
            // still 3, so the earlier detail update survived the restart.
            manager.EditMediaFamily(matte, Family("Silk"), PrintMode("Normal"));
            WaitFor(() => { lock (detailed) return detailed.Families.Count == 1; });
            Assert.Equal("3", Stamps(detailed.Families[0].Changed.Single().ParamDetails).Defaultvalue);
        }

        [Fact]
        public void DefaultFamilyIsReadAndSetThroughSettingsAndTheDefaultCMSetFollows()
        {
            using var host = new TestHost();
            var manager = host.Register().GetMediaFamilyManager();
            Assert.Equal("Plain", DefaultFamily(host));
            manager.AddMediaFamily(Family("Glossy"), PrintMode("Normal"));
            var glossyMode = Info(manager, "Glossy").MediaPrintModes.Single().Id;

            SetDefaultFamily(host, "Glossy");
            // A name with no family is ignored, and Glossy stays the default.
            SetDefaultFamily(host, "Nope");
            Assert.Equal("Glossy", DefaultFamily(host));
            // The default CM set follows the default family: it is named by the id of Glossy's
            // default print mode.
            Assert.Equal(glossyMode.ToString(), host.Host.ColorServer.GetDefaultCMSet());

            host.Restart();
            Assert.Equal("Glossy", DefaultFamily(host));
            Assert.Equal(glossyMode.ToString(), host.Host.ColorServer.GetDefaultCMSet());
        }

        [Fact]
        public void PrintModesAndTheirCMSetsAreAddedEditedCalibratedAdjustedAndDeleted()
        {
            using var host = new TestHost();
            var manager = host.Register().GetMediaFamilyManager();
            manager.AddMediaFamily(Family("Glossy"), PrintMode("Normal"));
            var glossy = FamilyOf(manager, "Glossy");
            Assert.Equal(ModeResult.OK, glossy.AddMediaPrintMode(PrintMode("Fast", false, "speed_1250")));
            Assert.Equal(ModeResult.OK, glossy.AddMediaPrintMode(PrintMode("Draft", false)));
            // Print-mode names are unique within a family, so the second Fast is refused.
            Assert.Equal(ModeResult.PrintmodeNameAlreadyExists, glossy.AddMediaPrintMode(PrintMode("Fast", false)));
            var modes = glossy.GetMediaFamilyInfo().MediaPrintModes;
            // The print modes are listed in the order they were added.
            int normal = modes[0].Id, fast = modes[1].Id, draft = modes[2].Id;
            var edited = PrintMode("Fast", false, "speed_625");
            edited.HalftoneProfiles[0].Profile = "fast2_std.icc";
            // fast keeps its id while its speed and Standard profile change.
            Assert.Equal(ModeResult.OK, glossy.EditMediaPrintMode(fast, edited, false));
            Assert.Equal(ModeResult.OK, glossy.DeleteMediaPrintModes(new() { draft }).Single().Result);

            var cmSet = glossy.GetCmsetForMediaPrintMode("Fast");
            // A print mode's CM set is named by its id; an unknown name falls back to the default
            // mode, Normal, and is flagged as overruled.
            Assert.Equal((fast.ToString(), false), (cmSet.CmSetName, cmSet.OverruledToDefault));
            Assert.Equal("fast2_std.icc", cmSet.CMSet.GetProfile("Standard"));
            var unknown = glossy.GetCmsetForMediaPrintMode("Nope");
            Assert.Equal((normal.ToString(), true), (unknown.CmSetName, unknown.OverruledToDefault));

            var front = new HalftoneSheetSide { Halftone = "Standard", SheetSide = SheetSide.Front };
            var back = new HalftoneSheetSide { Halftone = "Fine", SheetSide = SheetSide.Back };
            Assert.Equal(ColourResult.OK, glossy.SetCalibration(fast, front, new CMYKCurves()));
            Assert.Equal(ColourResult.OK, glossy.SetCalibration(fast, back, new CMYKCurves()));
            // ClearCalibrationTarget keeps Standard Front in the list, while ClearCalibration
            // removes Fine Back.
            glossy.ClearCalibrationTarget(fast, front);
            glossy.ClearCalibration(fast, back);
            // A calibration set directly on the returned CM set object also shows up in the
            // family's info below, as Fine Front.
            cmSet.CMSet.SetCalibration(new HalftoneSheetSide { Halftone = "Fine", SheetSide = SheetSide.Front }, new CMYKCurves());
            glossy.CalibrationDone();
            // The interval and the calibration media set on the family reach the CM sets of its
            // print modes, as the colour-server checks below show.
            glossy.SetCalibrationInterval(14);
            var media = new MediaSpecification();
            glossy.SetMediaForCalibration(media);
            var adjustment = new CmykCurveSettings();
            // The adjustment for fast is kept as the same object; normal's is set, then cleared to
            // null.
            Assert.Equal(ColourResult.OK, glossy.SetAdjustment(fast, "Fine", adjustment));
            Assert.Equal(ColourResult.OK, glossy.SetAdjustment(normal, "Fine", new CmykCurveSettings()));
            Assert.Equal(ColourResult.OK, glossy.ClearAdjustment(normal, "Fine"));
            Assert.Same(adjustment, glossy.GetAdjustment(fast, "Fine").AdjustmentCurve);
            Assert.Null(glossy.GetAdjustment(normal, "Fine").AdjustmentCurve);

            var info = glossy.GetMediaFamilyInfo();
            Assert.Equal(new[] { "Normal", "Fast" }, info.MediaPrintModes.Select(m => m.Descriptor.Name));
            Assert.Equal(14, info.Descriptor.CalibrationInterval);
            Assert.Same(media, info.Descriptor.CalibrationMedia);
            var fastInfo = info.MediaPrintModes[1];
            Assert.Equal("speed_625", Value(fastInfo, "print_speed"));
            // Standard Front, with its target cleared, and Fine Front remain; Fine Back is gone.
            Assert.Equal(new[] { ("Standard", SheetSide.Front), ("Fine", SheetSide.Front) }, fastInfo.ColorCalibrationInfo.HalftoneSheetSideCalibrations.Select(c => (c.HalftoneSheetSide.Halftone, c.HalftoneSheetSide.SheetSide)));
            var colour = host.Host.ColorServer;
            // Deleting Draft removed its CM set from the colour server.
            Assert.False(colour.Contains(draft.ToString()));
            Assert.True(colour.Get(normal.ToString()).HasMediaForCalibration());
            Assert.Equal(14, colour.Get(fast.ToString()).GetCalibrationInterval());
            // Clearing the calibration media empties it both on the family and on the CM sets.
            glossy.ClearMediaForCalibration();
            Assert.Null(glossy.GetMediaFamilyInfo().Descriptor.CalibrationMedia);
            Assert.False(colour.Get(fast.ToString()).HasMediaForCalibration());

            // After a restart the interval, speed, profile, both calibrations and fast's
            // adjustment are read back; the adjustment is checked only for presence.
            host.Restart();
            glossy = FamilyOf(host.Register().GetMediaFamilyManager(), "Glossy");
            info = glossy.GetMediaFamilyInfo();
            Assert.Equal(14, info.Descriptor.CalibrationInterval);
            fastInfo = info.MediaPrintModes.Single(m => m.Id == fast);
            Assert.Equal("speed_625", Value(fastInfo, "print_speed"));
            Assert.Equal("fast2_std.icc", fastInfo.Descriptor.HalftoneProfiles[0].Profile);
            Assert.Equal(2, fastInfo.ColorCalibrationInfo.HalftoneSheetSideCalibrations.Count);
            Assert.NotNull(glossy.GetAdjustment(fast, "Fine").AdjustmentCurve);
        }

        [Fact]
        public void RestoringColourFactoryDefaultsLeavesTheFactoryFamilyAndCatalogue()
        {
            using var host = new TestHost();
            var session = host.Register();
            var detailed = new Detailed();
            host.Host.Server.Register(detailed);
            var manager = session.GetMediaFamilyManager();
            manager.AddMediaFamily(Family("Glossy"), PrintMode("Normal"));
            var plain = FamilyOf(manager, "Plain");
            // Extra becomes Plain's default print mode and Glossy the default family, so the
            // restore has these to undo besides the erased medium.
            plain.AddMediaPrintMode(PrintMode("Extra", true));
            var extra = plain.GetMediaFamilyInfo().MediaPrintModes.Single(m => m.Descriptor.Name == "Extra").Id;
            SetDefaultFamily(host, "Glossy");
            var it = session.OpenCatalog();
            it.NextMedia();
            it.EraseMedia();
            Assert.Equal(CommitResult.CR_SUCCESS_POST_INSTALLATION, it.Commit());
            Assert.Equal(2, host.Host.Server.NumberOfMedia);
            // Cleared so that the CatalogChanged awaited below can only come from the restore.
            lock (host.Heard) host.Heard.Clear();

            session.RestoreColorFactoryDefaults();
            // The restore brings back the erased factory medium, removes Glossy, resets the
            // default family and Plain's modes to the single Default, and removes Extra's CM set;
            // the default CM set is 1 again.
            Assert.Equal(3, host.Host.Server.NumberOfMedia);
            Assert.Equal(new[] { "Plain" }, Names(host));
            Assert.Equal("Plain", DefaultFamily(host));
            void AssertRestored(IMediaFamilyManager m) =>
                Assert.Equal(new[] { ("Default", true) }, Info(m, "Plain").MediaPrintModes.Select(p => (p.Descriptor.Name, p.Descriptor.DefaultPrintMode)));
            AssertRestored(manager);
            Assert.Equal("1", host.Host.ColorServer.GetDefaultCMSet());
            Assert.False(host.Host.ColorServer.Contains(extra.ToString()));
            WaitFor(() => { lock (host.Heard) return host.Heard.Contains("CatalogChanged"); });
            // One family deletion, for Glossy, is notified.
            WaitFor(() => { lock (detailed) return detailed.Families.Any(c => c.Deleted.Count == 1); });

            host.Restart();
            AssertRestored(host.Register().GetMediaFamilyManager());
            Assert.Equal(new[] { "Plain" }, Names(host));
            Assert.Equal(3, host.Host.Server.NumberOfMedia);
        }

        [Fact]
        public void PrintModesAreWrittenWithProfilesAndParametersAndTheColourReportListsTheirCMSets()
        {
            using var host = new TestHost();
            var session = host.Register();
            var manager = session.GetMediaFamilyManager();
            manager.AddMediaFamily(Family("Glossy"), PrintMode("Normal"));
            var glossy = FamilyOf(manager, "Glossy");
            glossy.AddMediaPrintMode(PrintMode("Fast", false, "speed_1250"));
            var standard = new HalftoneSheetSide { Halftone = "Standard", SheetSide = SheetSide.Front };
            // Print mode 3 is Fast: Plain's Default is 1, Glossy's Normal is 2 and the next mode
            // gets 3.
            glossy.SetCalibration(3, standard, new CMYKCurves());
            glossy.ClearCalibrationTarget(3, standard);

            var file = Path.Combine(host.DataFolder, "printmodes.xml");
            Assert.True(session.WriteCatalogPrintmodes(file));
            // Families are written as MediaFamilyItem elements in the order Plain, Glossy, each
            // holding its print modes with their profiles and parameters.
            var families = System.Xml.Linq.XDocument.Load(file).Root.Elements().Where(e => e.Name.LocalName == "MediaFamilyItem").ToList();
            Assert.Equal(new[] { "Plain", "Glossy" }, families.Select(f => (string)f.Attribute("MediaFamilyName")));
            var fast = families[1].Elements().Single(e => (string)e.Attribute("Name") == "Fast");
            Assert.Equal("False", (string)fast.Attribute("IsDefault"));
            Assert.Contains(fast.Descendants(), e => (string)e.Attribute("Halftone") == "Fine" && (string)e.Attribute("Name") == "Fast_fine.icc");
            // print_speed is written under the key PrintSpeed.
            Assert.Contains(fast.Descendants(), e => e.Name.LocalName == "Parameter" && (string)e.Attribute("Key") == "PrintSpeed" && (string)e.Attribute("Value") == "speed_1250");

            var report = Path.Combine(host.DataFolder, "report.txt");
            session.CreateColorConfigurationReport(report);
            // Skip(2) drops the text before the first marker and the first marker's block, leaving
            // one block per print mode, each starting with a family|mode line.
            var blocks = File.ReadAllText(report).Split("CM set: ").Skip(2).ToList();
            Assert.Equal(new[] { "Plain|Default", "Glossy|Normal", "Glossy|Fast" }, blocks.Select(b => b.Split('\n')[0].Trim()));
            Assert.Contains("Default: yes", blocks[0]);
            // The Fast block gives its CM set's internal name 3, lists its profiles, and shows
            // Standard Front with its target cleared.
            Assert.Contains("Internal name: 3", blocks[2]);
            Assert.Contains("Fine: Fast_fine.icc", blocks[2]);
            Assert.Contains("Standard Front: ", blocks[2]);
            Assert.Contains("target cleared", blocks[2]);
        }

        [Fact]
        public void FamilyDeletesAreRefusedForUnknownInUseDefaultAndFactoryFamilies()
        {
            using var host = new TestHost();
            var session = host.Register();
            var manager = session.GetMediaFamilyManager();
            // Of the three families Glossy becomes the default, Matte is given to every catalogue
            // medium and Silk stays unused.
            foreach (var name in new[] { "Glossy", "Matte", "Silk" }) manager.AddMediaFamily(Family(name), PrintMode("Normal"));
            SetDefaultFamily(host, "Glossy");
            var it = session.OpenCatalog();
            while (it.NextMedia())
            {
                var medium = it.GetMedia();
                // Both the product-specific family and the media_family parameter are set so that
                // the media use Matte.
                medium.ProductSpecificParameters.MediaFamily = "Matte";
                medium.MediaParameters.Single(p => p.Key == "media_family").Value = "Matte";
                it.UpdateMedia(medium);
            }
            Assert.Equal(CommitResult.CR_SUCCESS_POST_INSTALLATION, it.Commit());
            int Id(string name) => Info(manager, name).Id;

            // Results come one per id in request order: Plain is a factory family and Glossy the
            // default, so neither can be deleted, Matte is in use, 99 is unknown, and only Silk
            // goes.
            var results = manager.DeleteMediaFamilies(new() { Id("Plain"), Id("Glossy"), Id("Matte"), 99, Id("Silk") });
            Assert.Equal(new[] { FamilyResult.MediaFamilyNotDeletable, FamilyResult.MediaFamilyNotDeletable,
                FamilyResult.MediaFamilyInUse, FamilyResult.MediaFamilyUnknownError, FamilyResult.Ok }, results.Select(r => r.Result));
            Assert.Equal(new[] { "Glossy", "Matte", "Plain" }, Names(host));
            Assert.ThrowsAny<Exception>(() => manager.CreateFromGeneric("Plain", "Generic"));
        }

        [Fact]
        public void FamilyAndPrintModeIdsFollowTheHighestAndPrintModeIdsNameTheirCMSets()
        {
            using var host = new TestHost();
            var manager = host.Register().GetMediaFamilyManager();
            // A family whose first print mode is not a default one is refused with an exception
            // rather than a result code.
            Assert.ThrowsAny<Exception>(() => manager.AddMediaFamily(Family("Glossy"), PrintMode("Normal", false)));
            Assert.Equal(FamilyResult.Ok, manager.AddMediaFamily(Family("Glossy"), PrintMode("Normal")));
            manager.AddMediaFamily(Family("Matte"), PrintMode("Normal"));
            FamilyOf(manager, "Glossy").AddMediaPrintMode(PrintMode("Fast", false));
            // Glossy is family 2 with modes 2 and, later, Fast 4; Matte was family 3 with mode 3
            // and is deleted here.
            manager.DeleteMediaFamilies(new() { Info(manager, "Matte").Id });
            // The copy takes family id 3, one above the highest left (2), so a freed family id
            // comes back; its modes take 5 and 6, after the highest mode id 4, not the freed 3.
            // Extra then gets 7.
            manager.Copy(Info(manager, "Glossy").Id, "Copy");
            FamilyOf(manager, "Plain").AddMediaPrintMode(PrintMode("Extra", false));

            Assert.Equal(new[] { 2, 4 }, Info(manager, "Glossy").MediaPrintModes.Select(m => m.Id));
            var copy = Info(manager, "Copy");
            Assert.Equal(3, copy.Id);
            Assert.Equal(new[] { 5, 6 }, copy.MediaPrintModes.Select(m => m.Id));
            Assert.Equal(new[] { 1, 7 }, Info(manager, "Plain").MediaPrintModes.Select(m => m.Id));
            // CM set 6, the copy of Fast, keeps Fast's profile file names.
            Assert.Equal("Fast_fine.icc", host.Host.ColorServer.Get("6").GetProfile("Fine"));
            // Only CM set 3, that of Matte's Normal mode, is gone.
            Assert.Equal(new[] { true, true, false, true, true, true, true }, Enumerable.Range(1, 7).Select(id => host.Host.ColorServer.Contains(id.ToString())));
        }

        [Fact]
        public void OneDefaultPrintModeStaysAndFactoryPrintModesKeepTheirNames()
        {
            using var host = new TestHost();
            var manager = host.Register().GetMediaFamilyManager();
            var plain = FamilyOf(manager, "Plain");
            var factory = plain.GetMediaFamilyInfo().MediaPrintModes.Single();
            // Adding a default mode takes the default flag from the old one, leaving Extra as the
            // only default.
            Assert.Equal(ModeResult.OK, plain.AddMediaPrintMode(PrintMode("Extra", true)));
            var extra = plain.GetMediaFamilyInfo().MediaPrintModes.Single(m => m.Descriptor.Name == "Extra").Id;
            Assert.Equal(new[] { extra }, plain.GetMediaFamilyInfo().MediaPrintModes.Where(m => m.Descriptor.DefaultPrintMode).Select(m => m.Id));
            // The default print mode can neither be made non-default by an edit nor be deleted.
            Assert.Equal(ModeResult.InvalidParameter, plain.EditMediaPrintMode(extra, PrintMode("Extra", false), false));
            Assert.Equal(ModeResult.InvalidParameter, plain.DeleteMediaPrintModes(new() { extra }).Single().Result);

            // factory's descriptor was read while that mode was still the default, so editing with
            // it makes the mode the default again.
            var renamed = factory.Descriptor;
            renamed.Name = "Renamed";
            // A factory print mode can be renamed only when the last argument is true.
            Assert.Equal(ModeResult.InvalidParameter, plain.EditMediaPrintMode(factory.Id, renamed, false));
            Assert.Equal(ModeResult.OK, plain.EditMediaPrintMode(factory.Id, renamed, true));
            Assert.Equal(new[] { factory.Id }, plain.GetMediaFamilyInfo().MediaPrintModes.Where(m => m.Descriptor.DefaultPrintMode).Select(m => m.Id));
            // The factory mode, default again, cannot be deleted, while Extra, no longer the
            // default, can.
            Assert.Equal(ModeResult.InvalidParameter, plain.DeleteMediaPrintModes(new() { factory.Id }).Single().Result);
            Assert.Equal(ModeResult.OK, plain.DeleteMediaPrintModes(new() { extra }).Single().Result);

            host.Restart();
            var modes = Info(host.Register().GetMediaFamilyManager(), "Plain").MediaPrintModes;
            Assert.Equal(new[] { ("Renamed", true) }, modes.Select(m => (m.Descriptor.Name, m.Descriptor.DefaultPrintMode)));
        }

        [Fact]
        public void UnknownAndDisabledPrintModesAndUnknownHalftonesAreRefusedOrFallBack()
        {
            using var host = new TestHost();
            var manager = host.Register().GetMediaFamilyManager();
            var plain = FamilyOf(manager, "Plain");
            var disabled = PrintMode("Off", false);
            disabled.Enabled = false;
            plain.AddMediaPrintMode(disabled);
            var off = plain.GetMediaFamilyInfo().MediaPrintModes.Single(m => m.Descriptor.Name == "Off").Id;
            var result = plain.GetCmsetForMediaPrintMode("Off");
            // A disabled print mode falls back to the default mode's CM set 1, named Default.
            Assert.Equal(("1", "Default", true), (result.CmSetName, result.MediaPrintModeName, result.OverruledToDefault));
            plain.SetAdjustment(1, "Fine", new CmykCurveSettings());
            // An unknown print mode id gives the default mode's adjustment, the one just set on
            // mode 1, flagged as DefaultMpm.
            Assert.True(plain.GetAdjustment(99, "Fine").DefaultMpm);
            Assert.NotNull(plain.GetAdjustment(99, "Fine").AdjustmentCurve);

            var side = new HalftoneSheetSide { Halftone = "Coarse", SheetSide = SheetSide.Front };
            // A known mode with an unknown halftone gives UnknownHalftone; with id 99 the unknown
            // mode is reported even though the halftone is unknown too.
            Assert.Equal(ColourResult.UnknownHalftone, plain.SetCalibration(off, side, new CMYKCurves()));
            Assert.Equal(ColourResult.UnknownPrintMode, plain.SetCalibration(99, side, new CMYKCurves()));
            Assert.Equal(ColourResult.UnknownHalftone, plain.SetAdjustment(off, "Coarse", new CmykCurveSettings()));
            Assert.Equal(ColourResult.UnknownPrintMode, plain.ClearAdjustment(99, "Fine"));

            var missing = PrintMode("Missing", false);
            // Removing the first parameter, print_speed, makes the mode incomplete, and both add
            // and edit are refused.
            missing.Parameters.RemoveAt(0);
            Assert.Equal(ModeResult.InvalidParameter, plain.AddMediaPrintMode(missing));
            Assert.Equal(ModeResult.InvalidParameter, plain.EditMediaPrintMode(off, missing, false));
            var oneHalftone = PrintMode("Off", false);
            // A print mode must have a profile for each halftone; with Fine's removed, the edit is
            // refused.
            oneHalftone.HalftoneProfiles.RemoveAt(1);
            Assert.Equal(ModeResult.InvalidParameter, plain.EditMediaPrintMode(off, oneHalftone, false));
            Assert.Equal(new[] { "Default", "Off" }, plain.GetMediaFamilyInfo().MediaPrintModes.Select(m => m.Descriptor.Name));
        }

        [Fact]
        public void ARestoreThatCannotRunIsFlaggedAndDoneAtTheNextStart()
        {
            using var host = new TestHost();
            var session = host.Register();
            var manager = session.GetMediaFamilyManager();
            manager.AddMediaFamily(Family("Glossy"), PrintMode("Normal"));
            var plain = FamilyOf(manager, "Plain");
            var factory = plain.GetMediaFamilyInfo().MediaPrintModes.Single();
            // Clearing FactoryInstalled on Plain's factory mode leaves the restore unable to run.
            factory.Descriptor.FactoryInstalled = false;
            plain.EditMediaPrintMode(factory.Id, factory.Descriptor, true);
            var it = session.OpenCatalog();
            it.NextMedia();
            it.EraseMedia();
            it.Commit();

            session.RestoreColorFactoryDefaults();
            // The refused restore changes nothing (two media, Glossy kept) but sets a flag to
            // restore at the next start.
            Assert.Equal(2, host.Host.Server.NumberOfMedia);
            Assert.Equal(new[] { "Glossy", "Plain" }, Names(host));
            Assert.True(host.Host.Persist.ShouldRestoreColorFactoryDefaultsAfterRestart());
            // With the factory mode marked again, the restart runs the pending restore, clears the
            // flag and frees the name Glossy.
            factory.Descriptor.FactoryInstalled = true;
            plain.EditMediaPrintMode(factory.Id, factory.Descriptor, true);

            host.Restart();
            Assert.Equal(new[] { "Plain" }, Names(host));
            Assert.Equal(3, host.Host.Server.NumberOfMedia);
            Assert.False(host.Host.Persist.ShouldRestoreColorFactoryDefaultsAfterRestart());
            Assert.Equal(FamilyResult.Ok, host.Register().GetMediaFamilyManager().AddMediaFamily(Family("Glossy"), PrintMode("Normal")));
        }
    }
}
