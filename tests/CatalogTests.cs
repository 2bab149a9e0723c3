/*
 * Drives the media catalogue server through a TestHost. Each test registers a session, works
 * through it with catalogue iterators, file reads and writes, special media, settings keys or the
 * engine media list, then checks the returned values and the notifications. Detailed puts
 * callbacks into blocking collections and the host keeps a Heard list; Next and WaitHeard wait up
 * to five seconds for either. Helpers build media by hand (Sheet) or as catalogue XML (Item,
 * File), and flatten the catalogue into names or parameter strings for comparison. The tests rely
 * on the factory catalogue Plain 80, Plain 100 and Coated 120, in which Coated 120 has id 3 and
 * the next new id is 4.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Ixvera.Ctlrsvc.Dril;
using Ixvera.IFace.Mcat;
using Xunit;

namespace Mcat2.Tests
{
    /// <summary>The catalogue jobs, each through the program as started, then the rules they rest on.</summary>
    public class CatalogTests
    {
        /// <summary>A detailed client that keeps what it hears, in order.</summary>
        sealed class Detailed : IClientSessionDetailed, IEngineMediaListClient
        {
            /// <summary>
            /// Callbacks may arrive on another thread, so each one lands in a blocking collection
            /// that Next can wait on, kept in arrival order.
            /// </summary>
            public readonly BlockingCollection<CatalogChanges> Changes = new BlockingCollection<CatalogChanges>();
            public readonly BlockingCollection<SpecialMediaId> Special = new BlockingCollection<SpecialMediaId>();
            /// <summary>
            /// Only the engine list is kept; the generic list passed with it is dropped.
            /// </summary>
            public readonly BlockingCollection<List<Media>> Engine = new BlockingCollection<List<Media>>();
            /// <summary>
            /// Family changes are ignored here.
            /// </summary>
            public void MediaFamiliesChanged(MediaFamilyChanges changes, bool full) { }
            public void CatalogChanged(CatalogChanges changes, bool catalogFull) => Changes.Add(changes);
            public void SpecialMediaChanged(SpecialMediaId id) => Special.Add(id);
            public void EngineMediaListChanged(List<Media> engineMediaList, List<Media> genericMediaList) => Engine.Add(engineMediaList);
        }

        /// <summary>
        /// Registers with the server itself rather than through host.Register, so this client gets
        /// the detailed callbacks alongside the test's own session.
        /// </summary>
        static Detailed RegisterDetailed(TestHost host)
        {
            var client = new Detailed();
            host.Host.Server.Register(client);
            return client;
        }

        /// <summary>
        /// Takes the oldest item and waits at most 5000 ms; a timeout fails the test with "nothing
        /// heard". Each call consumes one notification, so earlier ones must be taken before a test
        /// asserts on a later one.
        /// </summary>
        static T Next<T>(BlockingCollection<T> heard)
        {
            Assert.True(heard.TryTake(out var item, 5000), "nothing heard");
            return item;
        }

        /// <summary>
        /// Polls host.Heard under its lock for up to 5000 ms and removes one matching entry, so a
        /// second wait for the same text needs a second notification.
        /// </summary>
        static void WaitHeard(TestHost host, string what)
        {
            Assert.True(SpinWait.SpinUntil(() => { lock (host.Heard) return host.Heard.Remove(what); }, 5000), "not heard: " + what);
        }

        /// <summary>A media given by its typed fields only, as a client makes one by hand.</summary>
        static Media Sheet(string name, int width = 2100, int length = 2970, int weight = 90) => new Media
        {
            Name = name, Type = "Plain", ColorName = "White", Width = width, Length = length, Weight = weight,
            CycleLength = 1, RgbValue = -1, Thickness = 110
        };

        /// <summary>
        /// Concatenates generic, media and adjustment parameters in that order; Value takes the
        /// first match, so a key present in two lists is read from the earlier one.
        /// </summary>
        static IEnumerable<Parameter> All(Media m) => m.GenericParameters.Concat(m.MediaParameters).Concat(m.AdjustmentParameters);

        /// <summary>
        /// First throws when no parameter has the key, so a missing key fails the test with an
        /// exception rather than an assertion.
        /// </summary>
        static string Value(Media m, string key) => All(m).First(p => p.Key == key).Value;

        /// <summary>
        /// Drains a fresh iterator with GetNextMedia until it returns false, which gives the
        /// committed catalogue in its stored order.
        /// </summary>
        static List<Media> Catalog(IServerSession session)
        {
            var it = session.OpenCatalog();
            var all = new List<Media>();
            while (it.GetNextMedia(out var m)) all.Add(m);
            return all;
        }

        static string Names(IServerSession session) => string.Join(",", Catalog(session).Select(m => m.Name));

        /// <summary>The parameters of every media in catalogue order, ids left out.</summary>
        static List<string> Content(IServerSession session) =>
            Catalog(session).Select(m => string.Join(";", All(m).Select(p => $"{p.Key}={p.Value}/{p.IsDefined}"))).ToList();

        /// <summary>
        /// Opens a new iterator, filters it to one name and steps onto the first match; the test
        /// fails if nothing matches. Changes made through the returned iterator stay pending until
        /// its Commit.
        /// </summary>
        static IMediaIterator At(IServerSession session, string name)
        {
            var it = session.OpenCatalog();
            it.SetMediaQuery(new MediaQuery { Name = name });
            Assert.True(it.NextMedia());
            return it;
        }

        /// <summary>
        /// Single fails if the key is missing or occurs in two parameter lists. UpdateMedia only
        /// stages the change in the iterator; nothing reaches the catalogue before Commit.
        /// </summary>
        static void Edit(IMediaIterator it, string key, string value)
        {
            var m = it.GetMedia();
            All(m).Single(p => p.Key == key).Value = value;
            it.UpdateMedia(m);
        }

        /// <summary>
        /// Builds one MediaItem of catalogue XML. productDependent is inserted unescaped into the
        /// STANDARD ProductDependent element, and tab lets a test give an invalid TabMedia value.
        /// Thickness 105 and display colour R=1, G=2, B=3 are fixed, so reads can be checked
        /// against them. The trailing newline puts each item on its own file line, and the line
        /// numbers in read results depend on that.
        /// </summary>
        static string Item(string name, int width, int length, int weight, string productDependent = "", string tab = "No") =>
            $"<MediaItem><MediaIdentification><MediaName>{name}</MediaName><MediaType><StandardMediaType>Plain</StandardMediaType></MediaType>" +
            $"<MediaSize><MediaWidth>{width}</MediaWidth><MediaHeight>{length}</MediaHeight></MediaSize><MediaWeight><Weight>{weight}</Weight></MediaWeight>" +
            $"<MediaColor><StandardColor>White</StandardColor></MediaColor><PrePunchedMedia>0</PrePunchedMedia><TabMedia>{tab}</TabMedia>" +
            "<Insert>No</Insert><CycleLength>1</CycleLength></MediaIdentification>" +
            "<MediaDescription><MediaThickness>105</MediaThickness><MediaDisplayColor R=\"1\" G=\"2\" B=\"3\"/></MediaDescription>" +
            $"<ProductDependentList><ProductDependent DeviceType=\"STANDARD\">{productDependent}</ProductDependent></ProductDependentList></MediaItem>\n";

        /// <summary>
        /// Wraps the items in a root element that carries the catalogue namespace and a version
        /// attribute, with the root tag alone on the first file line, and writes the result into
        /// the host's data folder. Version 1.1 reads normally; a 1.0 file is expected to give an
        /// Error.
        /// </summary>
        static string File(TestHost host, string name, string root, string items, string version = "1.1")
        {
            var path = Path.Combine(host.DataFolder, name);
            System.IO.File.WriteAllText(path, $"<{root} xmlns=\"http://www.ixvera.com/MediaCatalog.xsd\" version=\"{version}\">\n{items}</{root}>");
            return path;
        }

        [Fact]
        public void DefaultMediaWithDetailsNoCriticalParametersAndNotFull()
        {
            using var host = new TestHost();
            var session = host.Register();
            var defaultMedia = session.GetDefaultMedia();
            var media = defaultMedia.Media;
            // Besides the typed size, the default medium carries measured_x_sheet_size_lef and
            // _sef as strings equal to its width and length.
            Assert.Equal(("Plain", 2100, 2970, 80, "2100", "2970"), (media.Name, media.Width, media.Length, media.Weight,
                Value(media, "measured_x_sheet_size_lef"), Value(media, "measured_x_sheet_size_sef")));
            var lef = defaultMedia.ParameterDetails.Single(d => d.Key == "measured_x_sheet_size_lef");
            // The lef detail allows 0 to 10000, and fix_speed defaults to 50, the value that other
            // tests see in media that omit it.
            Assert.Equal((0, 10000), (lef.Range.Min, lef.Range.Max));
            Assert.Contains(defaultMedia.ParameterDetails, d => d.Key == "fix_speed" && d.Defaultvalue == "50");
            Assert.False(session.HasCriticalParameters());
            Assert.False(session.IsMediacatalogFull());

            // Changing the returned media must not reach the server: a fresh GetDefaultMedia still
            // names Plain.
            media.GenericParameters.ForEach(p => p.Value = "9");
            Assert.Equal("Plain", Value(session.GetDefaultMedia().Media, "name"));
        }

        [Fact]
        public void MediaFormatsWithinInclusiveBounds()
        {
            using var host = new TestHost();
            var session = host.Register();
            // The bounds are met exactly by 2100×2970 and 2970×4200, the sizes that the settings
            // test maps to A4 and A3, so the ends must count as inside. Narrowing the first pair
            // to 2101–2969 leaves out both 2100 and 2970, and the result is empty.
            Assert.Equal(new[] { FormatId.A4, FormatId.A3 }, session.GetMediaFormats(2100, 2970, 2970, 4200).Select(f => f.Id));
            Assert.Empty(session.GetMediaFormats(2101, 2969, 0, 10000));
        }

        [Fact]
        public void OpenCatalogEditsAndEveryClientIsTold()
        {
            using var host = new TestHost();
            var session = host.Register();
            var client = RegisterDetailed(host);

            // Several edits on one iterator are committed together and must arrive as one
            // CatalogChanges with added, changed and deleted parts.
            var it = At(session, "Plain 100");
            Edit(it, "fix_speed", "70");
            // Re-querying the same iterator moves it to another medium; the staged fix_speed edit
            // of Plain 100 is kept and committed with the rest.
            it.SetMediaQuery(new MediaQuery { Name = "Coated 120" });
            Assert.True(it.NextMedia());
            it.EraseMedia();
            it.AddMedia(Sheet("Hand 90"));
            it.AddMedia(Sheet("Hand 200", weight: 200));
            Assert.Equal(CommitResult.CR_SUCCESS_POST_INSTALLATION, it.Commit());
            WaitHeard(host, "CatalogChanged");
            var changes = Next(client.Changes);
            // New media take the ids after the highest in use: Coated 120 was 3, so the hand-made
            // media become 4 and 5 even though id 3 is freed in the same commit.
            Assert.Equal(new[] { (4, "Hand 90"), (5, "Hand 200") }, changes.Added.Select(a => (a.Media.Id, a.Media.Name)));
            Assert.All(changes.Added, a => Assert.Contains(a.ParamDetails, d => d.Key == "measured_x_sheet_size_lef"));
            // The changed medium comes back with no undefined parameters, and, like the added
            // ones, it carries its parameter details.
            Assert.Equal(("70", false), (Value(changes.Changed.Single().Media, "fix_speed"), changes.Changed.Single().Media.HasUndefinedParameters));
            Assert.Contains(changes.Changed.Single().ParamDetails, d => d.Key == "measured_x_sheet_size_sef");
            Assert.Equal(new[] { 3 }, changes.Deleted);
            Assert.Equal("Plain 80,Plain 100,Hand 90,Hand 200", Names(session));

            it = session.OpenCatalog();
            Assert.True(it.GetNextMedia(out var first));
            // GetNextMedia steps onto the first medium; one AFTER puts it at zero-based position
            // 1, behind Plain 100.
            it.MoveMedia(Direction.AFTER);
            it.Commit();
            WaitHeard(host, "CatalogChanged");
            var moved = Next(client.Changes).Moved.Single();
            Assert.Equal((first.Id, 1), (moved.MovedMediaId, moved.NewPosition));
            Assert.Equal("Plain 100,Plain 80,Hand 90,Hand 200", Names(session));

            it = session.OpenCatalog();
            // Clear and one add in a single commit remove all four media, so the notification
            // lists four deletions.
            it.Clear();
            it.AddMedia(Sheet("Only"));
            Assert.Equal(CommitResult.CR_SUCCESS_POST_INSTALLATION, it.Commit());
            Assert.Equal(4, Next(client.Changes).Deleted.Count);
            Assert.Equal("Only", Names(session));
        }

        [Fact]
        public void ReadCatalogMergesOrReplacesAndWhatIsWrittenReadsBack()
        {
            using var host = new TestHost();
            var session = host.Register();
            var file = File(host, "catalog.xml", "MediaCatalog",
                Item("Read 90", 2100, 2970, 90, "<Coated>Coated</Coated><FixSpeed>60</FixSpeed><MediaFamily>Nowhere</MediaFamily>") +
                Item("Read 160", 4200, 2970, 160) + Item("Bad tab", 2100, 2970, 90, tab: "Maybe"));
            // With the second argument true the read merges: item #3, whose TabMedia is Maybe, is
            // reported and skipped, and the two good items are appended after the factory media.
            Assert.Equal("Media #3: Error parsing [TabMedia] value: Maybe", session.ReadCatalog(file, true).Single().Message);
            Assert.Equal("Plain 80,Plain 100,Coated 120,Read 90,Read 160", Names(session));
            var read = Catalog(session).Skip(3).ToList();
            // Read 90's file values come through: Coated becomes lower-case coated, FixSpeed gives
            // 60, the unknown family Nowhere falls back to Plain, MediaThickness gives 105, and
            // rgb_value 66051 is 1×65536 + 2×256 + 3 from the display colour R=1, G=2, B=3.
            Assert.Equal(("coated", "60", "Plain", "66051", "105"), (Value(read[0], "coated"), Value(read[0], "fix_speed"),
                Value(read[0], "media_family"), Value(read[0], "rgb_value"), Value(read[0], "thickness")));
            // Read 160 was written with width 4200 and height 2970 and reads back as Width 2970
            // and Length 4200; the file has no FixSpeed, so it gets the default 50.
            Assert.Equal((2970, 4200, "50"), (read[1].Width, read[1].Length, Value(read[1], "fix_speed")));

            var before = Content(session);
            var written = Path.Combine(host.DataFolder, "written.xml");
            // Each write format must read back in replace mode (second argument false) with no
            // results and give parameter-identical content.
            foreach (var write in new Func<string, bool>[] { session.WriteCatalog, session.WriteCatalogInPreOtsFormat })
            {
                Assert.True(write(written));
                Assert.Empty(session.ReadCatalog(written, false));
                Assert.Equal(before, Content(session));
            }
            // written now holds the pre-OTS output, which was written last; each of its items must
            // have exactly one PrintSpeed element.
            Assert.All(System.Xml.Linq.XDocument.Load(written).Root.Elements(), item => Assert.Single(item.Descendants(), e => e.Name.LocalName == "PrintSpeed"));
            // Reading with false replaces the whole catalogue, leaving only the file's one medium.
            Assert.Empty(session.ReadCatalog(File(host, "one.xml", "MediaCatalog", Item("Alone", 2100, 2970, 80)), false));
            Assert.Equal("Alone", Names(session));
        }

        [Fact]
        public void SpecialMediaAreReadSetWrittenAndToldToClients()
        {
            using var host = new TestHost();
            var session = host.Register();
            var client = RegisterDetailed(host);
            // Flattens a special medium's identifying fields into one string so that whole media
            // can be compared.
            string Identity(IServerSession s, SpecialMediaId id)
            {
                var m = s.GetSpecialMedia(id);
                return $"{m.Name} {m.Type} {m.ColorName} {m.Width}x{m.Length} {m.Weight} {m.IsTab} {m.IsInsert} {m.PunchCount} {m.CycleLength}";
            }
            // Nine special media ids are available; the round trip at the end compares all of
            // them.
            Assert.Equal(9, session.GetAvailableSpecialMedia().Count);
            var slip = session.GetSpecialMedia(SpecialMediaId.SlipSheet);
            Assert.Equal("Slip sheet", slip.Name);
            slip.GenericParameters.Single(p => p.Key == "name").Value = "Slip blue";
            slip.GenericParameters.Single(p => p.Key == "color_name").Value = "Blue";
            // Edits to the returned medium's generic parameters take effect only through
            // SetSpecialMedia, which tells both the detailed client and the session.
            session.SetSpecialMedia(SpecialMediaId.SlipSheet, slip);
            Assert.Equal(SpecialMediaId.SlipSheet, Next(client.Special));
            WaitHeard(host, "SpecialMediaChanged SlipSheet");
            Assert.StartsWith("Slip blue Plain Blue", Identity(session, SpecialMediaId.SlipSheet));

            // Strips the MediaItem wrapper so that the identification and description sit directly
            // in UseOfMedia after the UsageItem.
            var cover = Item("Cover 200", 2100, 2970, 200).Replace("<MediaItem>", "").Replace("</MediaItem>\n", "");
            var results = session.ReadSpecialMedia(File(host, "special.xml", "MediaUsage",
                $"<UseOfMedia><UsageItem>DefaultFrontCover</UsageItem>{cover}</UseOfMedia><UseOfMedia><UsageItem>DefaultNothing</UsageItem></UseOfMedia><Other/>"));
            // Only the foreign Other element is reported; the DefaultNothing entry, which has no
            // medium, gives no result.
            Assert.Equal("Invalid media usage item: Other", results.Single().Message);
            Assert.Equal("Cover 200 Plain White 2100x2970 200 False False 0 1", Identity(session, SpecialMediaId.FrontCover));

            var before = session.GetAvailableSpecialMedia().Select(id => Identity(session, id)).ToList();
            var written = Path.Combine(host.DataFolder, "written.xml");
            Assert.True(session.WriteSpecialMedia(written));
            // The written file is read into a separate host, so equal identities there show that
            // the file carries all nine media.
            using var second = new TestHost();
            var other = second.Register();
            Assert.Empty(other.ReadSpecialMedia(written));
            Assert.Equal(before, other.GetAvailableSpecialMedia().Select(id => Identity(other, id)));
        }

        [Fact]
        public void SpecialMediumThroughTheSettings()
        {
            using var host = new TestHost();
            var session = host.Register();
            var settings = host.Host.Server.Settings;
            // Each field of a special medium is its own settings key: this prefix followed by the
            // field name.
            const string key = "method:/mcat.specialmedium.SLIP_SHEET#";
            var fields = new[] { "name", "typeName", "color", "width", "height", "weight", "insert", "tab", "punchCount", "paperFormat" };
            // Reads all ten fields in one GetSetting call and joins their values with |.
            string Read() => string.Join("|", settings.GetSetting(fields.Select(f => key + f).ToList()).Select(i => i.Value));
            Assert.Equal("Slip sheet|Plain|White|2100|2970|80|false|false|0|FORMATID_FORMAT_A4", Read());

            // paperFormat is given a junk value; the test expects the format to follow the new
            // 2970×4200 size as A3 instead.
            var values = "Slip A3|Coated|Red|2970|4200|120|false|true|0|ignored".Split('|');
            settings.SetSetting(fields.Select((f, i) => new SettingItem { Key = key + f, Value = values[i] }).ToList());
            WaitHeard(host, "SpecialMediaChanged SlipSheet");
            Assert.Equal("Slip A3|Coated|Red|2970|4200|120|false|true|0|FORMATID_FORMAT_A3", Read());
            // The settings path reaches the same medium that the session sees, including tab set
            // to true.
            Assert.Equal(("Slip A3", true), (session.GetSpecialMedia(SpecialMediaId.SlipSheet).Name, session.GetSpecialMedia(SpecialMediaId.SlipSheet).IsTab));
        }

        [Fact]
        public void EngineMediaListIsCompletedKeptAndToldToItsSubscriber()
        {
            using var host = new TestHost();
            var session = host.Register();
            var client = new Detailed();
            // This Detailed is subscribed through the session and not registered, so only
            // EngineMediaListChanged is used.
            session.SubscribeEngineMediaList(client);
            session.SetEngineMediaList(new List<Media> { Sheet("Tray 1"), Sheet("Tray 2", 2970, 4200) });
            var told = Next(client.Engine);
            var kept = session.GetEngineMediaList();
            // The subscriber receives the very list object that GetEngineMediaList later returns.
            Assert.Same(told, kept);
            Assert.Equal(new[] { "Tray 1", "Tray 2" }, kept.Select(m => m.Name));
            // Tray 2's missing parameters are filled in: length from its size, fix_speed with the
            // default 50 and media_family with Plain.
            Assert.Equal(("4200", "50", "Plain"), (Value(kept[1], "length"), Value(kept[1], "fix_speed"), Value(kept[1], "media_family")));
            // Engine media take ids after the catalogue's highest, 3, so they get 4 and 5.
            Assert.Equal(new[] { 4, 5 }, kept.Select(m => m.Id));
        }

        [Fact]
        public void EngineMediaIdsNeverMeetCatalogueIds()
        {
            using var host = new TestHost();
            var session = host.Register();
            void Add(params Media[] media)
            {
                var it = session.OpenCatalog();
                foreach (var m in media) it.AddMedia(m);
                it.Commit();
            }
            Add(Sheet("A"), Sheet("B", 2970, 4200));
            session.SetEngineMediaList(new List<Media> { Sheet("Tray 1"), Sheet("Tray 2", 2970, 4200) });
            Add(Sheet("C", 2100, 2970, 100));
            // The catalogue ends with six media (3 factory, A, B and C) and the engine list holds
            // two; eight distinct ids among these eight media means no engine id repeats a
            // catalogue id.
            Assert.Equal(8, Catalog(session).Select(m => m.Id).Concat(session.GetEngineMediaList().Select(m => m.Id)).Distinct().Count());
        }

        [Fact]
        public void RevertToDefaultBringsBackTheFactoryCatalogue()
        {
            using var host = new TestHost();
            var session = host.Register();
            var client = RegisterDetailed(host);
            var it = session.OpenCatalog();
            it.Clear();
            it.AddMedia(Sheet("Only"));
            it.Commit();
            // Takes the setup commit's notifications first so that the next ones belong to the
            // revert.
            Next(client.Changes);
            WaitHeard(host, "CatalogChanged");

            session.RevertToDefault(true);
            var changes = Next(client.Changes);
            WaitHeard(host, "CatalogChanged");
            // Only had id 4 after the clear; the revert deletes it and re-adds the factory media
            // with new ids 5 to 7 rather than their old ones.
            Assert.Equal(new[] { 4 }, changes.Deleted);
            Assert.Equal(new[] { "Plain 80", "Plain 100", "Coated 120" }, changes.Added.Select(a => a.Media.Name));
            Assert.Equal(new[] { (5, "Plain 80"), (6, "Plain 100"), (7, "Coated 120") }, Catalog(session).Select(m => (m.Id, m.Name)));
        }

        // The rules the jobs rest on.

        [Fact]
        public void DuplicateKeyFailsTheCommitAndChangesNothing()
        {
            using var host = new TestHost();
            var session = host.Register();
            // The content and the first medium are read before the attempts so that the unchanged
            // catalogue can be compared at the end.
            var before = Content(session);
            var plain80 = Catalog(session)[0];

            var it = session.OpenCatalog();
            // A new medium with Plain 80's name, type, colour, size and weight clashes with it,
            // and the commit fails.
            it.AddMedia(new Media { Name = plain80.Name, Type = plain80.Type, ColorName = plain80.ColorName, Width = plain80.Width,
                Length = plain80.Length, Weight = plain80.Weight, CycleLength = 1, RgbValue = -1 });
            Assert.Equal(CommitResult.FAIL, it.Commit());

            it = At(session, "Coated 120");
            var coated = it.GetMedia();
            // Giving Coated 120 Plain 80's name, type and weight is expected to clash in the same
            // way on update.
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
            // Stages count new media, erasing the first medium first when asked; the returned
            // iterator is not yet committed.
            IMediaIterator Adding(int count, bool eraseFirst)
            {
                var it = session.OpenCatalog();
                if (eraseFirst) { it.NextMedia(); it.EraseMedia(); }
                for (int i = 0; i < count; i++) it.AddMedia(Sheet("Bulk " + i));
                return it;
            }
            // 3 + 298 = 301 and 3 − 1 + 299 = 301 both exceed 300 and fail with nothing applied; 3
            // − 1 + 298 = 300 fits and fills the catalogue.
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
            var client = RegisterDetailed(host);
            // Applies every direction on one iterator and commits once.
            void Move(string name, params Direction[] directions)
            {
                var it = At(session, name);
                foreach (var direction in directions) it.MoveMedia(direction);
                it.Commit();
            }
            Move("Plain 100", Direction.BEFORE);
            // Plain 100 starts at zero-based position 1; one BEFORE gives 0.
            Assert.Equal(0, Next(client.Changes).Moved.Single().NewPosition);
            Assert.Equal("Plain 100,Plain 80,Coated 120", Names(session));
            Move("Plain 100", Direction.AFTER, Direction.AFTER);
            // Two AFTER moves take it from 0 to 2, the last place.
            Assert.Equal(2, Next(client.Changes).Moved.Single().NewPosition);
            Move("Coated 120", Direction.AFTER, Direction.BEFORE);
            // AFTER then BEFORE leaves Coated 120 where it was, so no notification arrives within
            // 300 ms.
            Assert.False(client.Changes.TryTake(out _, 300));
            Assert.Equal("Plain 80,Coated 120,Plain 100", Names(session));
        }

        [Fact]
        public void EditWithMoveOrEraseInOneCommitAndNothingLeftByAnUncommittedIterator()
        {
            using var host = new TestHost();
            var session = host.Register();
            // This move is never committed and its iterator is dropped; the orders checked below
            // show it changed nothing.
            At(session, "Plain 80").MoveMedia(Direction.AFTER);
            var it = At(session, "Coated 120");
            Edit(it, "fix_speed", "70");
            // The edit and a BEFORE move of Coated 120 commit together, taking it from position 2
            // to 1.
            it.MoveMedia(Direction.BEFORE);
            it.Commit();
            Assert.Equal("Plain 80,Coated 120,Plain 100", Names(session));
            it = At(session, "Plain 80");
            // Move first, then edit: Plain 80 goes behind Coated 120 and still takes fix_speed 71.
            it.MoveMedia(Direction.AFTER);
            Edit(it, "fix_speed", "71");
            it.Commit();
            // The order Coated 120, Plain 80, Plain 100 pairs with speeds 70 and 71 and the
            // untouched default 50.
            Assert.Equal(new[] { "70", "71", "50" }, Catalog(session).Select(m => Value(m, "fix_speed")));
            it = At(session, "Plain 100");
            Edit(it, "fix_speed", "72");
            // An edit followed by an erase of the same medium leaves the medium gone after the
            // commit.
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
            var file = File(host, "bad.xml", "MediaCatalog", Item("Too wide", 9000, 9000, 80) +
                Item("Bad count", 2100, 2970, 80).Replace("<PrePunchedMedia>0<", "<PrePunchedMedia>x<") + "<Other/>\n" + Item("Good", 2100, 2970, 80));
            // Too wide gives no result line and is not added either; the media number in a message
            // counts items from 1, while Line is the file line.
            Assert.Equal(new[] { "3 Error Media #2: Error parsing [PrePunchedMedia] value: x", "4 Error Invalid media item: Other" },
                session.ReadCatalog(file, true).Select(r => $"{r.Line} {r.Error} {r.Message}"));
            Assert.Equal("Plain 80,Plain 100,Coated 120,Good", Names(session));
            // A file that does not exist gives a single Fatal result; a version 1.0 catalogue,
            // even an empty one, gives a single Error.
            Assert.Equal(ReadError.Fatal, session.ReadCatalog(Path.Combine(host.DataFolder, "none.xml"), true).Single().Error);
            Assert.Equal(ReadError.Error, session.ReadCatalog(File(host, "old.xml", "MediaCatalog", "", "1.0"), true).Single().Error);
        }

        [Fact]
        public void SpecialMediumOfNoFormatSizeHasTheCustomPaperFormat()
        {
            using var host = new TestHost();
            var settings = host.Host.Server.Settings;
            const string key = "method:/mcat.specialmedium.BANNER#";
            // Height 2971 matches no format size, so paperFormat reads back as custom; the tab
            // field is not set here.
            var values = new[] { ("name", "Banner"), ("typeName", "Plain"), ("color", "White"), ("width", "2100"), ("height", "2971"),
                ("weight", "200"), ("insert", "false"), ("punchCount", "0") };
            settings.SetSetting(values.Select(v => new SettingItem { Key = key + v.Item1, Value = v.Item2 }).ToList());
            Assert.Equal("2971|FORMATID_FORMAT_CUSTOM", string.Join("|",
                settings.GetSetting(new List<string> { key + "height", key + "paperFormat" }).Select(i => i.Value)));
        }
    }
}
