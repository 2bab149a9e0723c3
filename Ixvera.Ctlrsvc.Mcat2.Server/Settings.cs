/*
 * Special media attributes and the default media family name are exposed as string key/value
 * settings, each registered in settingsImplementation as a getter/setter pair keyed like
 * "method:/mcat.specialmedium.FRONT_COVER#width". Reads run synchronously on the server's active
 * object and fetch each special medium from the server at most once per GetSetting call, through
 * mediaReadCache. Writes are scheduled on that active object: the setters collect attribute values
 * per medium in mediaWriteCache, and the whole medium is sent to the server only once every
 * attribute is set. Both caches are emptied at the end of each call, so no partial state carries
 * over between calls.
 */
using System;
using System.Collections.Generic;

using Ixvera.IFace.Mcat;
using Ixvera.Ctlrsvc.Dril;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.Mcat2
{
    /// <summary>
    /// Holds no locks of its own; it relies on GetSetting and SetSetting both running their work on
    /// the server's active object, which is the only place the two caches are touched.
    /// </summary>
    sealed class Settings : ISettings
    {
        /// <summary>
        /// Internal class to store the state of media, so it can be read and modified separately 
        /// </summary>
        private class CachedMedia
        {
            /// <summary>
            /// Each attribute stays null until a setter supplies it; a null value is how Complete
            /// tells that an attribute was never written in the current batch.
            /// </summary>
            internal string Name;
            internal string Type;
            internal string ColorName;
            internal int? Width = null;
            internal int? Height = null;
            internal int? Weight = null;
            internal bool? IsInsert = null;
            /// <summary>
            /// For ids registered without a "#tab" key, CacheSpecialMedia presets this to false,
            /// because no setter could ever fill it otherwise.
            /// </summary>
            internal bool? IsTab = null;
            internal int? PunchCount = null;

            /// <summary>
            /// True only when every attribute has a value; the paper format follows from the size
            /// and is not set. Only complete entries are sent to the server in SetSetting.
            /// </summary>
            internal bool Complete
            {
                get 
                {
                    return (Name != null) &&
                           (Type != null) &&
                           (ColorName != null) &&
                           Width.HasValue &&
                           Height.HasValue &&
                           Weight.HasValue &&
                           IsInsert.HasValue &&
                           IsTab.HasValue &&
                           PunchCount.HasValue;
                }
            }

            /// <summary>
            /// Builds a fresh Media from the collected values on every read, mapping Height to
            /// Media.Length; reading it before Complete is true trips the assert, and the .Value
            /// calls on unset nullables would throw.
            /// </summary>
            internal Media Media
            {
                get 
                {
                    Dus.Assert(Complete, "Media definition not complete");

                    Media media = new Media
                    {
                        Name        = Name,
                        Type        = Type,
                        ColorName   = ColorName,
                        Width       = Width.Value, 
                        Length      = Height.Value,
                        Weight      = Weight.Value,
                        IsInsert    = IsInsert.Value
                    };

                    // InsertType is only assigned for inserts; a non-insert keeps whatever default
                    // Media gives it.
                    if (IsInsert.Value)
                    {
                        media.InsertType = InsertType.AnyPosition;
                    }

                    media.IsTab = IsTab.Value;
                    media.PunchCount = PunchCount.Value;
                    // Every special medium written through these settings gets a cycle length of
                    // 1, whatever the client sent.
                    media.CycleLength = 1;

                    return media;
                }
            }
        }

        private readonly McatServer server;
        private readonly MediaFamilyManager mediaFamilyManager;

        /// <summary>
        /// Temporary cache to keep state when reading a media from the server. 
        /// Several calls are done to read different attribute (name, width, color, etc.). 
        /// It cannot be known when a media is not modified by the client anymore. 
        /// Therefore the cache is filled on read and cleared after a settings commit.
        /// </summary>
        private readonly Dictionary<SpecialMediaId, Media> mediaReadCache = new Dictionary<SpecialMediaId, Media>();

        /// <summary>
        /// Temporary cache to keep state when writing a media to the server. 
        /// Once all attributes are complete, the media is written to the server and the cache entry cleared.
        /// </summary>
        private readonly Dictionary<SpecialMediaId, CachedMedia> mediaWriteCache = new Dictionary<SpecialMediaId, CachedMedia>();

        /// <summary>
        /// Registry of keys to getter/setter delegates; GetSetting and SetSetting look up the
        /// delegates here by key and run them.
        /// </summary>
        private readonly SettingsImplementation<List<SettingItem>, SettingItem, List<string>> settingsImplementation = new SettingsImplementation<List<SettingItem>,SettingItem,List<string>>();

        /// <summary>
        /// FillFunctions must run after server is assigned because it reads server.SpecialMediaIds;
        /// CheckAllFormatIds then walks every FormatId, so an id with no string mapping is reported
        /// during construction instead of on the first paper format read.
        /// </summary>
        internal Settings(McatServer server, MediaFamilyManager mediaFamilyManager)
        {
            this.server = server;
            this.mediaFamilyManager = mediaFamilyManager;
            this.FillFunctions();
            this.CheckAllFormatIds();
        }

        /// <summary>
        /// The key is ignored and an empty PossibleValues is returned for every key.
        /// </summary>
        public PossibleValues GetPossibleValues(string key)
        {
            return new PossibleValues();
        }

        public List<SettingItem> GetSetting(List<string> keys)
        {
            return server.ActiveObject.RunSynchronously(() =>
            {
                // Each registered getter goes through GetSpecialMedia, so asking for "#name" and
                // "#width" of the same medium in one call costs a single server.GetSpecialMedia
                // call.
                List<SettingItem> items = settingsImplementation.GetSetting(keys);
                // Clearing after the read makes the next GetSetting fetch fresh server data
                // instead of serving values from an earlier call.
                mediaReadCache.Clear();
                return items;
            });
        }

        /// <summary>
        /// Scheduled rather than run synchronously, so the call returns before any value reaches
        /// the server.
        /// </summary>
        public void SetSetting(List<SettingItem> items)
        {
            server.ActiveObject.Schedule(() =>
            {
                // The registered setters store parsed values into mediaWriteCache entries through
                // CacheSpecialMedia; nothing is sent to the server at this point.
                settingsImplementation.SetSetting(items);

                // Example: a batch that sets only "#name" and "#width" of SLIP_SHEET leaves that
                // entry incomplete, so it is traced and skipped here and then discarded at the
                // Clear below; a later batch has to supply every attribute again.
                foreach (KeyValuePair<SpecialMediaId, CachedMedia> cachedMedia in mediaWriteCache) 
                {
                    if (cachedMedia.Value.Complete)
                    {
                        server.SetSpecialMedia(cachedMedia.Key, cachedMedia.Value.Media);
                    }
                    else
                    {
                        Dus.Trace1("Skipping invalid media definition: " + cachedMedia.Key);
                    }
                }

                mediaWriteCache.Clear();
            });
        }
        #region Private helper functions

        /// <summary>
        /// Registers one group of keys for each special media id the server reports; an id not
        /// handled by the switch goes to Dus.Fatal. The third argument decides whether a "#tab" key
        /// is registered for that medium.
        /// </summary>
        private void FillFunctions()
        {
            server.SpecialMediaIds.ForEach((id) =>
            {
                switch (id)
                {
                    case SpecialMediaId.AutoGradAdjustHeavy1: AddSpecialMediaSettings("AUTO_GRADATION_ADJUSTMENT_HEAVY_1", id, false); break;
                    case SpecialMediaId.AutoGradAdjustHeavy2: AddSpecialMediaSettings("AUTO_GRADATION_ADJUSTMENT_HEAVY_2", id, false); break;
                    case SpecialMediaId.AutoGradAdjustPlain:  AddSpecialMediaSettings("AUTO_GRADATION_ADJUSTMENT_PLAIN",   id, false); break;
                    case SpecialMediaId.Banner:               AddSpecialMediaSettings("BANNER",                            id, false); break;
                    case SpecialMediaId.FrontCover:           AddSpecialMediaSettings("FRONT_COVER",                       id, true);  break;
                    case SpecialMediaId.RearCover:            AddSpecialMediaSettings("REAR_COVER",                        id, true);  break;
                    case SpecialMediaId.SlipSheet:            AddSpecialMediaSettings("SLIP_SHEET",                        id, true);  break;
                    case SpecialMediaId.WhiteSheetTest:       AddSpecialMediaSettings("WHITE_SHEET_TEST",                  id, true);  break;
                    case SpecialMediaId.QA:                   AddSpecialMediaSettings("QA",                                id, true);  break;
                    default:                                  Dus.Fatal("Unknown special media id: " + id.ToString());  break;
                }
            });
            
            // The only key not tied to a special medium; it forwards straight to the media family
            // manager.
            settingsImplementation.Add("method:/mcat.defaults#defaultMediaFamilyName", this.GetDefaultMediaFamilyName, this.SetDefaultMediaFamilyName);            
        }

        private string GetDefaultMediaFamilyName()
        {
            return this.mediaFamilyManager.GetDefaultMediaFamilyName();
        }

        private void SetDefaultMediaFamilyName(string defaultMediaFamilyName)
        {
            this.mediaFamilyManager.SetDefaultMediaFamilyName(defaultMediaFamilyName);
        }

        /// <summary>
        /// Returns the write entry for id, creating it on the first write to that medium in the
        /// current SetSetting batch; id must be one of the server's special media ids.
        /// </summary>
        private CachedMedia CacheSpecialMedia(SpecialMediaId id)
        {
            Dus.Assert(server.SpecialMediaIds.Contains(id), "Special media not valid for this product: " + id.ToString());

            if (!mediaWriteCache.ContainsKey(id))
            {
                CachedMedia media = new CachedMedia();

                // Special media without a tab setting are initialized as non-tab.
                if ((id == SpecialMediaId.Banner) ||
                    (id == SpecialMediaId.AutoGradAdjustPlain) ||
                    (id == SpecialMediaId.AutoGradAdjustHeavy1) ||
                    (id == SpecialMediaId.AutoGradAdjustHeavy2))
                {
                    // These are exactly the ids registered with addTab false; without this preset
                    // IsTab would stay null, Complete could never be true, and SetSetting would
                    // skip the medium on every write.
                    media.IsTab = false;
                }

                mediaWriteCache.Add(id, media);
            }
            return mediaWriteCache[id];
        }

        /// <summary>
        /// Loads the server's Media for id on first use and hands back that same cached instance to
        /// every later getter until GetSetting clears the cache.
        /// </summary>
        private Media GetSpecialMedia(SpecialMediaId id)
        {
            Dus.Assert(server.SpecialMediaIds.Contains(id), "Special media not valid for this product: " + id.ToString());

            if (!mediaReadCache.ContainsKey(id))
            {
                mediaReadCache.Add(id, server.GetSpecialMedia(id));
            }

            return mediaReadCache[id];
        }

        private FormatId GetPaperFormat(SpecialMediaId id)
        {
            Media media = GetSpecialMedia(id);
            // Minimum and maximum are the same on both axes, so only formats matching the medium's
            // exact size are returned; for example, width 500 and length 700 ask for formats
            // exactly 500 by 700.
            List<MediaFormat> formats = server.GetMediaFormats(media.Width, media.Width,
                                                               media.Length, media.Length);
            // When several formats match, the first one in the returned list wins; when none
            // match, the medium is reported as FormatId.Custom, which GetFormatString renders as
            // "FORMATID_FORMAT_CUSTOM".
            if (formats.Count > 0)
            {
                return formats[0].Id;
            }
            else
            {
                return FormatId.Custom;
            }
        }

        /// <summary>
        /// Turns a FormatId into the fixed string used as the "#paperFormat" setting value; an id
        /// with no case reaches Dus.Fatal and then returns the fallback text.
        /// </summary>
        private string GetFormatString(FormatId id)
        {
            switch (id) // Seriously, this magic is a serious problem, but that's the way to ISXML..
            {
                //Standard ISO format
                case FormatId.A3: return "FORMATID_FORMAT_A3";
                case FormatId.A4: return "FORMATID_FORMAT_A4";
                case FormatId.A5: return "FORMATID_FORMAT_A5";
                //Standard US (ANSI) format
                case FormatId.Commercial:               return "FORMATID_FORMAT_COMMERCIAL";
                case FormatId.Folio:                    return "FORMATID_FORMAT_FOLIO";
                case FormatId.FoolscapFolio:            return "FORMATID_FORMAT_FOOLSCAP_FOLIO";
                case FormatId.Government:               return "FORMATID_FORMAT_LETTER_GOVERNMENT";
                case FormatId.GovernmentUS:             return "FORMATID_FORMAT_US_GOVERNMENT";
                case FormatId.Letter:                   return "FORMATID_FORMAT_LETTER_STANDARD";
                case FormatId.Legal:                    return "FORMATID_FORMAT_LEGAL";
                case FormatId.LegalStandard:            return "FORMATID_FORMAT_LEGAL_STANDARD";
                case FormatId.LegalGovernment:          return "FORMATID_FORMAT_LEGAL_GOVERNMENT";
                case FormatId.Letter_L:                 return "FORMATID_FORMAT_LETTER";
                case FormatId.Ledger:                   return "FORMATID_FORMAT_LEDGER";
                case FormatId.Standard:                 return "FORMATID_FORMAT_US_STANDARD";
                case FormatId.Custom:                   return "FORMATID_FORMAT_CUSTOM";
                //Other
                case FormatId.B4:           return "FORMATID_FORMAT_B4";
                case FormatId.B5:           return "FORMATID_FORMAT_B5";
                case FormatId.Unknown:      return "FORMATID_FORMAT_UNKNOWN";
                case FormatId.LedgerPlus:   return "FORMATID_FORMAT_LEDGER_PLUS";
                case FormatId.RA4:          return "FORMATID_FORMAT_RA4";
                case FormatId.SRA4:         return "FORMATID_FORMAT_SRA4";
                case FormatId.RA3:          return "FORMATID_FORMAT_RA3";
                case FormatId.SRA3:         return "FORMATID_FORMAT_SRA3";
                case FormatId.Nine_x_Twelve:return "FORMATID_FORMAT_9X12";
                case FormatId.TabloidExtra: return "FORMATID_FORMAT_TABLOID_EXTRA";
                case FormatId.ISOB4:        return "FORMATID_FORMAT_ISO_B4";
                case FormatId.PlacardA:     return "FORMATID_FORMAT_305X440";
                case FormatId.PlacardB:     return "FORMATID_FORMAT_305X488";
                case FormatId.PlacardStandard:return "FORMATID_FORMAT_320X488";
                case FormatId.A6:           return "FORMATID_FORMAT_A6";
                case FormatId.B6:           return "FORMATID_FORMAT_B6";
                case FormatId._8K:          return "FORMATID_FORMAT_8K";
                case FormatId._16K:         return "FORMATID_FORMAT_16K";
                case FormatId._13X19_0:     return "FORMATID_FORMAT_13X19_0";
                case FormatId._13X19_2:     return "FORMATID_FORMAT_13X19_2";
                case FormatId.ISOB5:        return "FORMATID_FORMAT_ISO_B5";
                case FormatId.ISOB6:        return "FORMATID_FORMAT_ISO_B6";
                case FormatId.A4TAB:        return "FORMATID_FORMAT_A4TAB";
                case FormatId.LetterTab:    return "FORMATID_FORMAT_LETTERTAB";
                case FormatId.Letter825x10: return "FORMATID_FORMAT_LETTER_825X10";
                //Wide and drawing formats of the persisted paper-format list
                case FormatId.SizeVar_Width_50x157:              return "FORMATID_FORMAT_VAR_WIDTH_50X157";
                case FormatId.SizeVar_Width_40x157:              return "FORMATID_FORMAT_VAR_WIDTH_40X157";
                case FormatId.SizeVar_Width_30x157:              return "FORMATID_FORMAT_VAR_WIDTH_30X157";
                case FormatId.SizeB0:                            return "FORMATID_FORMAT_B0";
                case FormatId.SizeB0P:                           return "FORMATID_FORMAT_B0P";
                case FormatId.SizeB0L:                           return "FORMATID_FORMAT_B0L";
                case FormatId.SizeB1HOR:                         return "FORMATID_FORMAT_B1HOR";
                case FormatId.SizeBBGX1:                         return "FORMATID_FORMAT_BBGX1";
                case FormatId.SizeA0:                            return "FORMATID_FORMAT_A0";
                case FormatId.SizeA1:                            return "FORMATID_FORMAT_A1";
                case FormatId.SizeCustom1:                       return "FORMATID_FORMAT_CUSTOM1";
                case FormatId.SizeA2:                            return "FORMATID_FORMAT_A2";
                case FormatId.SizeA2HOR:                         return "FORMATID_FORMAT_A2HOR";
                case FormatId.SizeA3HOR:                         return "FORMATID_FORMAT_A3HOR";
                case FormatId.SizeANSI_arch_C:                   return "FORMATID_FORMAT_ANSI_ARCH_C";
                case FormatId.SizeANSI_arch_D:                   return "FORMATID_FORMAT_ANSI_ARCH_D";
                case FormatId.SizeA4P:                           return "FORMATID_FORMAT_A4P";
                case FormatId.SizeGerberBenchdrawing_nr_609:     return "FORMATID_FORMAT_GERBER_BENCHDRAWING_NR_609";
                case FormatId.SizeA4L:                           return "FORMATID_FORMAT_A4L";
                case FormatId.SizeA4HOR:                         return "FORMATID_FORMAT_A4HOR";
                case FormatId.SizeGerberLine_drawing_nr_622:     return "FORMATID_FORMAT_GERBER_LINE_DRAWING_NR_622";
                case FormatId.SizeGerberNewsprint_nr_386_2:      return "FORMATID_FORMAT_GERBER_NEWSPRINT_NR_386_2";
                case FormatId.SizeGerberNewsprint_nr_386C:       return "FORMATID_FORMAT_GERBER_NEWSPRINT_NR_386C";
                case FormatId.SizeGerberNewsprint_nr_386:        return "FORMATID_FORMAT_GERBER_NEWSPRINT_NR_386";
                case FormatId.SizeGerberTracing_nr_609:          return "FORMATID_FORMAT_GERBER_TRACING_NR_609";
                case FormatId.SizeGerberYellow_tracing_nr_622X2: return "FORMATID_FORMAT_GERBER_YELLOW_TRACING_NR_622X2";
                case FormatId.SizeGerberYellow_tracing_nr_622:   return "FORMATID_FORMAT_GERBER_YELLOW_TRACING_NR_622";
                case FormatId.SizeARCH_A:                        return "FORMATID_FORMAT_ARCH_A";
                case FormatId.SizeARCH_B:                        return "FORMATID_FORMAT_ARCH_B";
                case FormatId.SizeARCH_C:                        return "FORMATID_FORMAT_ARCH_C";
                case FormatId.SizeARCH_D:                        return "FORMATID_FORMAT_ARCH_D";
                case FormatId.SizeARCH_E:                        return "FORMATID_FORMAT_ARCH_E";
                case FormatId.SizeARCH_E1:                       return "FORMATID_FORMAT_ARCH_E1";
                case FormatId.SizeB1LAND:                        return "FORMATID_FORMAT_B1LAND";
                case FormatId.SizeB2LAND:                        return "FORMATID_FORMAT_B2LAND";
                case FormatId.SizeB3LAND:                        return "FORMATID_FORMAT_B3LAND";
                case FormatId.SizeB4LAND:                        return "FORMATID_FORMAT_B4LAND";
            }

            Dus.Fatal("Unknown format id: " + id);
            return "unknown FormatId";
        }

        /// <summary>
        /// Calls GetFormatString for every enum value purely for its check, so adding a FormatId
        /// member without a matching case is reported when Settings is constructed; the strings
        /// themselves only go to the level 3 trace.
        /// </summary>
        private void CheckAllFormatIds()
        {
            foreach (FormatId id in Enum.GetValues(typeof(FormatId)))
            {
                Dus.Trace3(GetFormatString(id));
            }
        }

        /// <summary>
        /// The getter reads through the read cache and the setter writes into the write cache, so
        /// reads always show server state and never reflect values still waiting in an incomplete
        /// write entry.
        /// </summary>
        private void AddMediaSetting(string key, 
                        SpecialMediaId id, 
                        Func<Media, string> get, 
                        Action<CachedMedia, string> set)
        {
            // The lambdas capture id, so every key added for one medium resolves to the same cache
            // entries.
            this.settingsImplementation.Add(key, () => get.Invoke(this.GetSpecialMedia(id)), (v) => set.Invoke(this.CacheSpecialMedia(id), v));
        }

        private void AddPaperFormatSetting(string key, SpecialMediaId id)
        {
            // The setter lambda is empty, so any value written to "#paperFormat" is discarded; the
            // value read back is always derived from the medium's width and length.
            this.settingsImplementation.Add(key, () => GetFormatString(GetPaperFormat(id)), (v) =>
            {
            });
        }

        private void AddSpecialMediaSettings(string idStr, SpecialMediaId id, bool addTab)
        {
            // Every key of one medium shares this prefix and differs only in the part after '#',
            // for example "method:/mcat.specialmedium.SLIP_SHEET#weight".
            string methodName = "method:/mcat.specialmedium." + idStr;

            AddMediaSetting(methodName + "#name",              id, m => m.Name,                   (m, v) => m.Name = v);
            AddMediaSetting(methodName + "#typeName",          id, m => m.Type,                   (m, v) => m.Type = v);
            AddMediaSetting(methodName + "#color",             id, m => m.ColorName,              (m, v) => m.ColorName = v);
            // int.Parse throws a FormatException on a value that is not an integer, and that
            // happens inside the scheduled SetSetting work.
            AddMediaSetting(methodName + "#width",             id, m => m.Width.ToString(),       (m, v) => m.Width = int.Parse(v));
            // The "#height" key is read from and written to Media.Length.
            AddMediaSetting(methodName + "#height",            id, m => m.Length.ToString(),      (m, v) => m.Height = int.Parse(v));
            AddMediaSetting(methodName + "#weight",            id, m => m.Weight.ToString(),      (m, v) => m.Weight = int.Parse(v));
            // Booleans are written out in lower case ("true"/"false"); bool.Parse ignores case, so
            // these values read back unchanged.
            AddMediaSetting(methodName + "#insert",            id, m => m.IsInsert.ToString().ToLower(),
                                                                                     (m, v) => m.IsInsert = bool.Parse(v));
            if (addTab)
            {
                // Only media registered with addTab true get this key; the others rely on the
                // IsTab preset in CacheSpecialMedia.
                AddMediaSetting(methodName + "#tab",           id, m => m.IsTab.ToString().ToLower(), 
                                                                                     (m, v) => m.IsTab = bool.Parse(v));
            }
            AddMediaSetting(methodName + "#punchCount",        id, m => m.PunchCount.ToString(),  (m, v) => m.PunchCount = int.Parse(v));
            // Registered last for each medium, after the attribute keys that CachedMedia.Complete
            // requires.
            AddPaperFormatSetting(methodName + "#paperFormat",       id);
        }
        #endregion
    }
}
