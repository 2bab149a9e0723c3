using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Ixvera.IFace.Mcat;
using Ixvera.Ctlrsvc.Dril;
using Xunit;

namespace Mcat2.Tests
{
    /// <summary>The catalogue jobs, each through the program as started, then the rules they rest on.</summary>
    public class CatalogTests
    {
        /// <summary>A detailed client: keeps what it hears, in order.</summary>
        sealed class Detailed : IClientSessionDetailed, IEngineMediaListClient
        {
            public readonly BlockingCollection<CatalogChanges> Changes = new BlockingCollection<CatalogChanges>();
            public readonly BlockingCollection<SpecialMediaId> Special = new BlockingCollection<SpecialMediaId>();
            public readonly BlockingCollection<List<Media>> Engine = new BlockingCollection<List<Media>>();
            public void MediaFamiliesChanged(MediaFamilyChanges changes, bool full) { }
            public void CatalogChanged(CatalogChanges changes, bool catalogFull) => Changes.Add(changes);
            public void SpecialMediaChanged(SpecialMediaId id) => Special.Add(id);
            public void EngineMediaListChanged(List<Media> engineMediaList, List<Media> genericMediaList) => Engine.Add(engineMediaList);
        }

        static T Next<T>(BlockingCollection<T> heard)
        {
            Assert.True(heard.TryTake(out var item, 5000), "nothing heard");
            return item;
        }

        static void WaitHeard(TestHost host, string what)
        {
            Assert.True(SpinWait.SpinUntil(() => { lock (host.Heard) return host.Heard.Contains(what); }, 5000), "not heard: " + what);
            lock (host.Heard) host.Heard.Clear();
        }

        /// <summary>A media given by its typed fields only, as a client makes one by hand.</summary>
        static Media Sheet(string name, int width = 2100, int length = 2970, int weight = 90) => new Media
        {
            Name = name, Type = "Plain", ColorName = "White", Width = width, Length = length, Weight = weight,
            CycleLength = 1, RgbValue = -1, Thickness = 110
        };

        static string Value(Media m, string key) =>
            m.GenericParameters.Concat(m.MediaParameters).Concat(m.AdjustmentParameters).First(p => p.Key == key).Value;

        static List<Media> Catalog(IServerSession session)
        {
            var it = session.OpenCatalog();
            var all = new List<Media>();
            while (it.GetNextMedia(out var m)) all.Add(m);
            return all;
        }

        static string Names(IServerSession session) => string.Join(",", Catalog(session).Select(m => m.Name));

        /// <summary>The parameters of every media, in catalogue order; ids left out.</summary>
        static List<string> Content(IServerSession session) => Catalog(session).Select(m => string.Join(";",
            m.GenericParameters.Concat(m.MediaParameters).Concat(m.AdjustmentParameters).Select(p => $"{p.Key}={p.Value}/{p.IsDefined}"))).ToList();

        [Fact]
        public void DefaultMediaWithDetailsNoCriticalParametersAndNotFull()
        {
            using var host = new TestHost();
            var session = host.Register();
            var defaultMedia = session.GetDefaultMedia();
            Assert.Equal(("Plain", 2100, 2970, 80), (defaultMedia.Media.Name, defaultMedia.Media.Width, defaultMedia.Media.Length, defaultMedia.Media.Weight));
            Assert.Equal("2100", Value(defaultMedia.Media, "measured_x_sheet_size_lef"));
            Assert.Equal("2970", Value(defaultMedia.Media, "measured_x_sheet_size_sef"));
            var lef = defaultMedia.ParameterDetails.Single(d => d.Key == "measured_x_sheet_size_lef");
            Assert.Equal((0, 10000), (lef.Range.Min, lef.Range.Max));
            Assert.Contains(defaultMedia.ParameterDetails, d => d.Key == "fix_speed" && d.Defaultvalue == "50");
            Assert.False(session.HasCriticalParameters());
            Assert.False(session.IsMediacatalogFull());

            // Changing what was handed out changes nothing in the server.
            defaultMedia.Media.GenericParameters.ForEach(p => p.Value = "9");
            Assert.Equal("Plain", Value(session.GetDefaultMedia().Media, "name"));
        }

        [Fact]
        public void MediaFormatsWithinInclusiveBounds()
        {
            using var host = new TestHost();
            var session = host.Register();
            Assert.Equal(new[] { FormatId.A4, FormatId.A3 }, session.GetMediaFormats(2100, 2970, 2970, 4200).Select(f => f.Id));
            Assert.Equal(new[] { FormatId.A5 }, session.GetMediaFormats(1480, 1480, 2100, 2100).Select(f => f.Id));
            Assert.Empty(session.GetMediaFormats(2101, 2969, 0, 10000));
        }

        [Fact]
        public void OpenCatalogEditsAndEveryClientIsTold()
        {
            using var host = new TestHost();
            var session = host.Register();
            var client = new Detailed();
            host.Host.Server.Register(client);

            var it = session.OpenCatalog();
            it.SetMediaQuery(new MediaQuery { Name = "Plain 100" });
            Assert.True(it.NextMedia());
            var plain100 = it.GetMedia();
            plain100.AdjustmentParameters.Single(p => p.Key == "fix_speed").Value = "70";
            it.UpdateMedia(plain100);
            it.SetMediaQuery(new MediaQuery { Name = "Coated 120" });
            Assert.True(it.NextMedia());
            it.EraseMedia();
            it.AddMedia(Sheet("Hand 90"));
            it.AddMedia(Sheet("Hand 200", weight: 200));
            Assert.Equal(CommitResult.CR_SUCCESS_POST_INSTALLATION, it.Commit());

            WaitHeard(host, "CatalogChanged");
            var changes = Next(client.Changes);
            Assert.Equal(new[] { "Hand 90", "Hand 200" }, changes.Added.Select(a => a.Media.Name));
            Assert.Equal(new[] { 4, 5 }, changes.Added.Select(a => a.Media.Id));
            Assert.All(changes.Added, a => Assert.Contains(a.ParamDetails, d => d.Key == "measured_x_sheet_size_lef"));
            Assert.Equal("70", Value(changes.Changed.Single().Media, "fix_speed"));
            Assert.Contains(changes.Changed.Single().ParamDetails, d => d.Key == "measured_x_sheet_size_sef");
            Assert.Equal(new[] { 3 }, changes.Deleted);
            Assert.Equal("Plain 80,Plain 100,Hand 90,Hand 200", Names(session));

            it = session.OpenCatalog();
            Assert.True(it.GetNextMedia(out var first));
            it.MoveMedia(Direction.AFTER);
            Assert.Equal(CommitResult.CR_SUCCESS_POST_INSTALLATION, it.Commit());
            WaitHeard(host, "CatalogChanged");
            var moved = Next(client.Changes).Moved.Single();
            Assert.Equal((first.Id, 1), (moved.MovedMediaId, moved.NewPosition));
            Assert.Equal("Plain 100,Plain 80,Hand 90,Hand 200", Names(session));

            it = session.OpenCatalog();
            it.Clear();
            it.AddMedia(Sheet("Only"));
            Assert.Equal(CommitResult.CR_SUCCESS_POST_INSTALLATION, it.Commit());
            changes = Next(client.Changes);
            Assert.Equal(4, changes.Deleted.Count);
            Assert.Equal("Only", Names(session));
        }
        const string Ns = "http://www.ixvera.com/MediaCatalog.xsd";

        static string Item(string name, int width, int length, int weight, string productDependent = "", string tab = "No") =>
            $"<MediaItem><MediaIdentification><MediaName>{name}</MediaName><MediaType><StandardMediaType>Plain</StandardMediaType></MediaType>" +
            $"<MediaSize><MediaWidth>{width}</MediaWidth><MediaHeight>{length}</MediaHeight></MediaSize><MediaWeight><Weight>{weight}</Weight></MediaWeight>" +
            $"<MediaColor><StandardColor>White</StandardColor></MediaColor><PrePunchedMedia>0</PrePunchedMedia><TabMedia>{tab}</TabMedia>" +
            "<Insert>No</Insert><CycleLength>1</CycleLength></MediaIdentification>" +
            "<MediaDescription><MediaThickness>105</MediaThickness><MediaDisplayColor R=\"1\" G=\"2\" B=\"3\"/></MediaDescription>" +
            $"<ProductDependentList><ProductDependent DeviceType=\"STANDARD\">{productDependent}</ProductDependent></ProductDependentList></MediaItem>\n";

        static string File(TestHost host, string name, string root, string items, string version = "1.1")
        {
            var path = Path.Combine(host.DataFolder, name);
            System.IO.File.WriteAllText(path, $"<{root} xmlns=\"{Ns}\" version=\"{version}\">\n{items}</{root}>");
            return path;
        }

        [Fact]
        public void ReadCatalogMergesOrReplacesAndWhatIsWrittenReadsBack()
        {
            using var host = new TestHost();
            var session = host.Register();
            var file = File(host, "catalog.xml", "MediaCatalog",
                Item("Read 90", 2100, 2970, 90, "<Coated>Coated</Coated><FixSpeed>60</FixSpeed><MediaFamily>Nowhere</MediaFamily>") +
                Item("Read 160", 4200, 2970, 160) +
                Item("Bad tab", 2100, 2970, 90, tab: "Maybe"));
            var results = session.ReadCatalog(file, true);
            Assert.Equal("Media #3: Error parsing [TabMedia] value: Maybe", results.Single().Message);
            Assert.Equal("Plain 80,Plain 100,Coated 120,Read 90,Read 160", Names(session));
            var read = Catalog(session).Skip(3).ToList();
            Assert.Equal(("coated", "60", "Plain", "66051", "105"), (Value(read[0], "coated"), Value(read[0], "fix_speed"),
                Value(read[0], "media_family"), Value(read[0], "rgb_value"), Value(read[0], "thickness")));
            Assert.Equal((2970, 4200, "50"), (read[1].Width, read[1].Length, Value(read[1], "fix_speed")));

            var before = Content(session);
            foreach (var write in new Func<string, bool>[] { session.WriteCatalog, session.WriteCatalogInPreOtsFormat })
            {
                var written = Path.Combine(host.DataFolder, "written.xml");
                Assert.True(write(written));
                Assert.Empty(session.ReadCatalog(written, false));
                Assert.Equal(before, Content(session));
            }

            Assert.Empty(session.ReadCatalog(File(host, "one.xml", "MediaCatalog", Item("Alone", 2100, 2970, 80)), false));
            Assert.Equal("Alone", Names(session));
        }

        [Fact]
        public void SpecialMediaAreReadSetWrittenAndToldToClients()
        {
            using var host = new TestHost();
            var session = host.Register();
            var client = new Detailed();
            host.Host.Server.Register(client);
            Assert.Equal(9, session.GetAvailableSpecialMedia().Count);
            Assert.Equal("Slip sheet", session.GetSpecialMedia(SpecialMediaId.SlipSheet).Name);

            var slip = session.GetSpecialMedia(SpecialMediaId.SlipSheet);
            slip.GenericParameters.Single(p => p.Key == "name").Value = "Slip blue";
            slip.GenericParameters.Single(p => p.Key == "color_name").Value = "Blue";
            session.SetSpecialMedia(SpecialMediaId.SlipSheet, slip);
            Assert.Equal(SpecialMediaId.SlipSheet, Next(client.Special));
            WaitHeard(host, "SpecialMediaChanged SlipSheet");
            Assert.Equal(("Slip blue", "Blue"), (session.GetSpecialMedia(SpecialMediaId.SlipSheet).Name, session.GetSpecialMedia(SpecialMediaId.SlipSheet).ColorName));

            var usage = "<UseOfMedia><UsageItem>DefaultFrontCover</UsageItem>" + Item("Cover 200", 2100, 2970, 200).Replace("<MediaItem>", "").Replace("</MediaItem>\n", "") + "</UseOfMedia>" +
                "<UseOfMedia><UsageItem>DefaultNothing</UsageItem></UseOfMedia><Other/>";
            var results = session.ReadSpecialMedia(File(host, "special.xml", "MediaUsage", usage));
            Assert.Equal("Invalid media usage item: Other", results.Single().Message);
            Assert.Equal(("Cover 200", 200), (session.GetSpecialMedia(SpecialMediaId.FrontCover).Name, session.GetSpecialMedia(SpecialMediaId.FrontCover).Weight));

            var before = session.GetAvailableSpecialMedia().Select(id => session.GetSpecialMedia(id).Name).ToList();
            var written = Path.Combine(host.DataFolder, "written.xml");
            Assert.True(session.WriteSpecialMedia(written));
            using (var second = new TestHost())
            {
                var other = second.Register();
                Assert.Empty(other.ReadSpecialMedia(written));
                Assert.Equal(before, other.GetAvailableSpecialMedia().Select(id => other.GetSpecialMedia(id).Name));
            }
        }

        [Fact]
        public void SpecialMediumThroughTheSettings()
        {
            using var host = new TestHost();
            var session = host.Register();
            var settings = host.Host.Server.Settings;
            const string key = "method:/mcat.specialmedium.SLIP_SHEET#";
            var fields = new[] { "name", "typeName", "color", "width", "height", "weight", "insert", "tab", "punchCount", "paperFormat" };
            string Read() => string.Join("|", settings.GetSetting(fields.Select(f => key + f).ToList()).Select(i => i.Value));
            Assert.Equal("Slip sheet|Plain|White|2100|2970|80|false|false|0|FORMATID_FORMAT_A4", Read());

            var values = new[] { "Slip A3", "Coated", "Red", "2970", "4200", "120", "false", "false", "0", "ignored" };
            settings.SetSetting(fields.Select((f, i) => new SettingItem { Key = key + f, Value = values[i] }).ToList());
            WaitHeard(host, "SpecialMediaChanged SlipSheet");
            Assert.Equal("Slip A3|Coated|Red|2970|4200|120|false|false|0|FORMATID_FORMAT_A3", Read());
            Assert.Equal("Slip A3", session.GetSpecialMedia(SpecialMediaId.SlipSheet).Name);
        }
        [Fact]
        public void EngineMediaListIsCompletedKeptAndToldToItsSubscriber()
        {
            using var host = new TestHost();
            var session = host.Register();
            var client = new Detailed();
            session.SubscribeEngineMediaList(client);
            session.SetEngineMediaList(new List<Media> { Sheet("Tray 1"), Sheet("Tray 2", 2970, 4200) });
            var told = Next(client.Engine);
            var kept = session.GetEngineMediaList();
            Assert.Equal(new[] { "Tray 1", "Tray 2" }, kept.Select(m => m.Name));
            Assert.Same(told, kept);
            Assert.Equal(("4200", "50", "Plain"), (Value(kept[1], "length"), Value(kept[1], "fix_speed"), Value(kept[1], "media_family")));
            Assert.NotEqual(kept[0].Id, kept[1].Id);
        }

        [Fact]
        public void RevertToDefaultBringsBackTheFactoryCatalogue()
        {
            using var host = new TestHost();
            var session = host.Register();
            var client = new Detailed();
            host.Host.Server.Register(client);
            var it = session.OpenCatalog();
            it.Clear();
            it.AddMedia(Sheet("Only"));
            it.Commit();
            Next(client.Changes);
            WaitHeard(host, "CatalogChanged");

            session.RevertToDefault(true);
            var changes = Next(client.Changes);
            WaitHeard(host, "CatalogChanged");
            Assert.Equal(new[] { 4 }, changes.Deleted);
            Assert.Equal(new[] { "Plain 80", "Plain 100", "Coated 120" }, changes.Added.Select(a => a.Media.Name));
            Assert.Equal(new[] { 5, 6, 7 }, Catalog(session).Select(m => m.Id));
            Assert.Equal("Plain 80,Plain 100,Coated 120", Names(session));
        }

        // The rules the jobs rest on.

        [Fact]
        public void DuplicateKeyFailsTheCommitAndChangesNothing()
        {
            using var host = new TestHost();
            var session = host.Register();
            var before = Content(session);

            var it = session.OpenCatalog();
            var plain80 = Catalog(session)[0];
            it.AddMedia(new Media { Name = plain80.Name, Type = plain80.Type, ColorName = plain80.ColorName, Width = plain80.Width,
                Length = plain80.Length, Weight = plain80.Weight, CycleLength = 1, RgbValue = -1 });
            Assert.Equal(CommitResult.FAIL, it.Commit());

            it = session.OpenCatalog();
            it.SetMediaQuery(new MediaQuery { Name = "Coated 120" });
            Assert.True(it.NextMedia());
            var coated = it.GetMedia();
            foreach (var key in new[] { "name", "type", "weight" })
                coated.GenericParameters.Single(p => p.Key == key).Value = Value(plain80, key);
            it.UpdateMedia(coated);
            Assert.Equal(CommitResult.FAIL, it.Commit());
            Assert.Equal(before, Content(session));
        }

        [Fact]
        public void CommitPastThreeHundredMediaFailsAndChangesNothing()
        {
            using var host = new TestHost();
            var session = host.Register();
            IMediaIterator Adding(int count, bool eraseFirst)
            {
                var it = session.OpenCatalog();
                if (eraseFirst) { it.NextMedia(); it.EraseMedia(); }
                for (int i = 0; i < count; i++) it.AddMedia(Sheet("Bulk " + i, 2100, 2970, 100 + i % 200));
                return it;
            }
            Assert.Equal(CommitResult.FAIL, Adding(298, false).Commit());
            Assert.Equal(CommitResult.FAIL, Adding(299, true).Commit());
            Assert.Equal(3, host.Host.Server.NumberOfMedia);

            Assert.Equal(CommitResult.CR_SUCCESS_POST_INSTALLATION, Adding(298, true).Commit());
            Assert.Equal(300, host.Host.Server.NumberOfMedia);
            Assert.True(session.IsMediacatalogFull());
        }

        [Fact]
        public void MovesCountPlacesInCatalogueOrderAndCancelOut()
        {
            using var host = new TestHost();
            var session = host.Register();
            var client = new Detailed();
            host.Host.Server.Register(client);
            void Move(string name, params Direction[] directions)
            {
                var it = session.OpenCatalog();
                it.SetMediaQuery(new MediaQuery { Name = name });
                Assert.True(it.NextMedia());
                foreach (var direction in directions) it.MoveMedia(direction);
                it.Commit();
            }
            Move("Plain 100", Direction.BEFORE);
            Assert.Equal(0, Next(client.Changes).Moved.Single().NewPosition);
            Assert.Equal("Plain 100,Plain 80,Coated 120", Names(session));
            Move("Plain 100", Direction.AFTER, Direction.AFTER);
            Assert.Equal(2, Next(client.Changes).Moved.Single().NewPosition);
            Assert.Equal("Plain 80,Coated 120,Plain 100", Names(session));
            Move("Coated 120", Direction.AFTER, Direction.BEFORE);
            Assert.False(client.Changes.TryTake(out _, 300));
            Assert.Equal("Plain 80,Coated 120,Plain 100", Names(session));
        }

        [Fact]
        public void EditWithMoveOrEraseInOneCommitAndNothingLeftByAnUncommittedIterator()
        {
            using var host = new TestHost();
            var session = host.Register();
            IMediaIterator At(string name)
            {
                var it = session.OpenCatalog();
                it.SetMediaQuery(new MediaQuery { Name = name });
                Assert.True(it.NextMedia());
                return it;
            }
            void Edit(IMediaIterator it, string fixSpeed)
            {
                var m = it.GetMedia();
                m.AdjustmentParameters.Single(p => p.Key == "fix_speed").Value = fixSpeed;
                it.UpdateMedia(m);
            }
            At("Plain 80").MoveMedia(Direction.AFTER);
            var it = At("Coated 120");
            Edit(it, "70");
            it.MoveMedia(Direction.BEFORE);
            it.Commit();
            Assert.Equal("Plain 80,Coated 120,Plain 100", Names(session));
            it = At("Plain 80");
            it.MoveMedia(Direction.AFTER);
            Edit(it, "71");
            it.Commit();
            Assert.Equal(new[] { "70", "71", "50" }, Catalog(session).Select(m => Value(m, "fix_speed")));
            it = At("Plain 100");
            Edit(it, "72");
            it.EraseMedia();
            it.Commit();
            Assert.Equal("Coated 120,Plain 80", Names(session));
            Assert.Equal(2, host.Host.Server.NumberOfMedia);
        }

        [Fact]
        public void ReadResultsTellTheLineOfEachBadInput()
        {
            using var host = new TestHost();
            var session = host.Register();
            var file = File(host, "bad.xml", "MediaCatalog",
                Item("Too wide", 9000, 9000, 80) +
                Item("Bad count", 2100, 2970, 80).Replace("<PrePunchedMedia>0<", "<PrePunchedMedia>x<") +
                "<Other/>\n" +
                Item("Good", 2100, 2970, 80));
            var results = session.ReadCatalog(file, true);
            Assert.Equal(new[] { "3 Error Media #2: Error parsing [PrePunchedMedia] value: x", "4 Error Invalid media item: Other" },
                results.Select(r => $"{r.Line} {r.Error} {r.Message}"));
            Assert.Equal("Plain 80,Plain 100,Coated 120,Good", Names(session));

            var missing = session.ReadCatalog(Path.Combine(host.DataFolder, "none.xml"), true).Single();
            Assert.Equal(ReadError.Fatal, missing.Error);
            Assert.Equal(ReadError.Error, session.ReadCatalog(File(host, "old.xml", "MediaCatalog", "", "1.0"), true).Single().Error);
        }

        [Fact]
        public void SettingsPaperFormatIsTheFormatOfExactlyTheSizeElseCustom()
        {
            using var host = new TestHost();
            var settings = host.Host.Server.Settings;
            const string key = "method:/mcat.specialmedium.FRONT_COVER#";
            string FormatOf(string width, string height)
            {
                var values = new[] { ("name", "Cover"), ("typeName", "Plain"), ("color", "White"), ("width", width), ("height", height),
                    ("weight", "200"), ("insert", "false"), ("tab", "false"), ("punchCount", "0") };
                settings.SetSetting(values.Select(v => new SettingItem { Key = key + v.Item1, Value = v.Item2 }).ToList());
                return settings.GetSetting(new List<string> { key + "paperFormat" }).Single().Value;
            }
            Assert.Equal("FORMATID_FORMAT_A4L", FormatOf("2970", "2100"));
            Assert.Equal("FORMATID_FORMAT_CUSTOM", FormatOf("2100", "2971"));
        }
    }
}
