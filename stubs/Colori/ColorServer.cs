// Stand-in for the colour-management server (Colori), written from its callers in MCat2
// (PrintModeService, MediaFamilyController, MediaFamilyManager, MediaPackRepository,
// MpackImporter, Extensions), not from the real product. Holds the CM sets and output profiles in
// memory and saves them to a plain XML data file on every change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Ixvera.IFace.Colori
{
    public class ColorServer : ICMSets, IColorDefaults, IConversionData, IConfiguration
    {
        const string SeedCMSet = "1";
        const string SeedFamily = "Plain";

        internal readonly object Sync = new object();
        readonly string dataFile;
        readonly List<string> halftones;
        readonly Dictionary<string, CMSet> sets = new Dictionary<string, CMSet>(StringComparer.Ordinal);
        readonly OutputProfiles outputProfiles;
        string defaultCMSet;

        /// <summary>
        /// Loads the data file, or when it does not exist starts from the seed (CM set "1" of the
        /// family "Plain", the default CM set) and writes it. A data file that cannot be read
        /// throws rather than being replaced by the seed.
        /// </summary>
        public ColorServer(string dataFile, IEnumerable<string> halftoneNames)
        {
            this.dataFile = Path.GetFullPath(dataFile);
            halftones = halftoneNames.Distinct(StringComparer.Ordinal).ToList();
            outputProfiles = new OutputProfiles(this);
            lock (Sync)
            {
                if (File.Exists(this.dataFile)) Load();
                else
                {
                    Seed();
                    Save();
                }
            }
        }

        // ---- ICMSets ----

        public bool Contains(string name)
        {
            lock (Sync) return sets.ContainsKey(name);
        }

        public ICMSet Get(string name)
        {
            lock (Sync) return sets.TryGetValue(name, out var set) ? set : null;
        }

        /// <summary>
        /// The i-th profile goes to the i-th halftone; a shorter list leaves the remaining halftones
        /// without a profile. False when the name is empty or taken, or when there are more profiles
        /// than halftones.
        /// </summary>
        public bool Add(string name, List<string> profilesInHalftoneOrder)
        {
            if (string.IsNullOrEmpty(name)) return false;
            var profiles = profilesInHalftoneOrder ?? new List<string>();
            if (profiles.Count > halftones.Count) return false;
            lock (Sync)
            {
                if (sets.ContainsKey(name)) return false;
                var set = new CMSet(this, name);
                for (int i = 0; i < profiles.Count; i++)
                    if (profiles[i] != null) set.Profiles[halftones[i]] = profiles[i];
                sets.Add(name, set);
                Save();
                return true;
            }
        }

        public bool Copy(string source, string destination)
        {
            if (source == null || string.IsNullOrEmpty(destination)) return false;
            lock (Sync)
            {
                if (!sets.TryGetValue(source, out var set) || sets.ContainsKey(destination)) return false;
                sets.Add(destination, set.CopyAs(destination));
                Save();
                return true;
            }
        }

        /// <summary>Unknown names are ignored. The default CM set name is kept even if it is removed.</summary>
        public void Remove(string name)
        {
            if (name == null) return;
            lock (Sync)
            {
                if (sets.Remove(name)) Save();
            }
        }

        // ---- IColorDefaults ----

        /// <summary>Stores the name as given; null clears the default.</summary>
        public void SetDefaultCMSet(string name)
        {
            lock (Sync)
            {
                defaultCMSet = name;
                Save();
            }
        }

        public string GetDefaultCMSet()
        {
            lock (Sync) return defaultCMSet;
        }

        // ---- IConversionData ----

        /// <summary>Nothing gives this stand-in conversion data, so there is none to clear.</summary>
        public void ClearIlsConversionData(string familyName)
        {
        }

        // ---- IConfiguration ----

        public IProfiles GetOutputProfiles() => outputProfiles;

        // ---- report ----

        /// <summary>
        /// Writes a plain-text report with one block per listed CM set (internal name -> presentation
        /// name), in the order given. Names that are not on the server get a short block saying so.
        /// </summary>
        public void WriteReport(string file, IEnumerable<KeyValuePair<string, string>> cmSetNames)
        {
            var ci = CultureInfo.InvariantCulture;
            var text = new StringBuilder();
            lock (Sync)
            {
                text.AppendLine("Colour configuration report");
                text.AppendLine("Default CM set: " + (defaultCMSet == null ? "(none)" : defaultCMSet + (sets.ContainsKey(defaultCMSet) ? "" : " (not present)")));
                foreach (var entry in cmSetNames)
                {
                    text.AppendLine();
                    text.AppendLine("CM set: " + entry.Value);
                    text.AppendLine("  Internal name: " + entry.Key);
                    if (entry.Key == null || !sets.TryGetValue(entry.Key, out var set))
                    {
                        text.AppendLine("  Not present on the colour server");
                        continue;
                    }
                    text.AppendLine("  Default: " + (set.Name == defaultCMSet ? "yes" : "no"));
                    text.AppendLine("  Description: " + set.Description);
                    text.AppendLine("  G7: " + (set.G7 ? "yes" : "no"));
                    text.AppendLine("  Calibration interval: " + set.Interval.ToString(ci));
                    text.AppendLine("  Calibration media: " + (set.Media != null ? "set" : "not set"));
                    text.AppendLine("  Profiles:");
                    foreach (var halftone in HalftonesOf(set))
                        text.AppendLine("    " + halftone + ": " + (set.Profiles.TryGetValue(halftone, out var p) ? p : "(none)"));
                    text.AppendLine("  Calibrations:");
                    var calibrated = HalftonesOf(set).SelectMany(h => Enum.GetValues<SheetSide>().Select(s => (h, s)))
                        .Where(k => set.Sides.TryGetValue(k, out var st) && st.Curves != null).ToList();
                    if (calibrated.Count == 0) text.AppendLine("    (none)");
                    foreach (var k in calibrated)
                    {
                        var st = set.Sides[k];
                        text.AppendLine("    " + k.h + " " + k.s + ": " + (st.Date?.ToString("yyyy-MM-dd HH:mm:ss", ci) ?? "(no date)") + (st.Target ? "" : ", target cleared"));
                    }
                }
            }
            string dir = Path.GetDirectoryName(Path.GetFullPath(file));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(file, text.ToString());
        }

        /// <summary>Configured halftones first, then any other halftone the set knows, sorted.</summary>
        IEnumerable<string> HalftonesOf(CMSet set)
        {
            var extra = set.Profiles.Keys.Concat(set.Sides.Keys.Select(k => k.Halftone)).Concat(set.Adjustments.Keys)
                .Where(h => !halftones.Contains(h)).Distinct().OrderBy(h => h, StringComparer.Ordinal);
            return halftones.Concat(extra);
        }

        // ---- persistence ----

        /// <summary>Called under Sync after a change; a set no longer on the server is not saved.</summary>
        internal void Changed(CMSet set)
        {
            if (set == null || (sets.TryGetValue(set.Name, out var current) && ReferenceEquals(current, set))) Save();
        }

        void Seed()
        {
            var set = new CMSet(this, SeedCMSet) { Description = "Default", G7 = false, Interval = 0 };
            foreach (var halftone in halftones)
            {
                string profile = SeedFamily + "_" + halftone + ".icc";
                set.Profiles[halftone] = profile;
                outputProfiles.Put(new Profile(profile, null));
            }
            sets.Add(set.Name, set);
            defaultCMSet = SeedCMSet;
        }

        static XAttribute Attr(string name, object value) => value == null ? null : new XAttribute(name, value);

        void Save()
        {
            var root = new XElement("Colori",
                Attr("defaultCMSet", defaultCMSet),
                new XElement("CMSets", sets.Values.OrderBy(s => s.Name, StringComparer.Ordinal).Select(s => new XElement("CMSet",
                    new XAttribute("name", s.Name),
                    Attr("description", s.Description),
                    new XAttribute("g7", s.G7),
                    new XAttribute("interval", s.Interval),
                    new XAttribute("calibrationMedia", s.Media != null),
                    s.Profiles.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => new XElement("Profile", new XAttribute("halftone", p.Key), new XAttribute("name", p.Value))),
                    s.Adjustments.Keys.OrderBy(h => h, StringComparer.Ordinal).Select(h => new XElement("Adjustment", new XAttribute("halftone", h))),
                    s.Sides.OrderBy(k => k.Key.Halftone, StringComparer.Ordinal).ThenBy(k => k.Key.Side).Select(k => new XElement("Calibration",
                        new XAttribute("halftone", k.Key.Halftone),
                        new XAttribute("side", k.Key.Side),
                        new XAttribute("curves", k.Value.Curves != null),
                        Attr("date", k.Value.Date?.ToString("o", CultureInfo.InvariantCulture)),
                        new XAttribute("target", k.Value.Target)))))),
                new XElement("OutputProfiles", outputProfiles.All.Select(p => new XElement("Profile", new XAttribute("name", p.Name), Attr("path", p.Path)))));
            string dir = Path.GetDirectoryName(dataFile);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            string temp = dataFile + ".tmp";
            new XDocument(root).Save(temp);
            File.Move(temp, dataFile, true);
        }

        void Load()
        {
            XElement root = XDocument.Load(dataFile).Root;
            defaultCMSet = (string)root.Attribute("defaultCMSet");
            foreach (var e in Children(root, "CMSets", "CMSet"))
            {
                var set = new CMSet(this, Required(e, "name"))
                {
                    Description = (string)e.Attribute("description"),
                    G7 = (bool?)e.Attribute("g7") ?? false,
                    Interval = (int?)e.Attribute("interval") ?? 0,
                    Media = (bool?)e.Attribute("calibrationMedia") == true ? new MediaSpecification() : null
                };
                foreach (var p in e.Elements("Profile")) set.Profiles[Required(p, "halftone")] = Required(p, "name");
                foreach (var a in e.Elements("Adjustment")) set.Adjustments[Required(a, "halftone")] = new CmykCurveSettings();
                foreach (var c in e.Elements("Calibration"))
                {
                    var side = Enum.Parse<SheetSide>(Required(c, "side"));
                    string date = (string)c.Attribute("date");
                    var state = new CMSet.SideState
                    {
                        Curves = (bool?)c.Attribute("curves") == true ? new CMYKCurves() : null,
                        Date = date == null ? null : DateTime.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                        Target = (bool?)c.Attribute("target") ?? false
                    };
                    if (!state.IsEmpty) set.Sides[(Required(c, "halftone"), side)] = state;
                }
                sets[set.Name] = set;
            }
            foreach (var p in Children(root, "OutputProfiles", "Profile")) outputProfiles.Put(new Profile(Required(p, "name"), (string)p.Attribute("path")));
        }

        static IEnumerable<XElement> Children(XElement root, string list, string item) => root.Elements(list).Elements(item);

        string Required(XElement e, string attribute) =>
            (string)e.Attribute(attribute) ?? throw new InvalidDataException($"{e.Name} without {attribute} in {dataFile}");
    }
}
