/*
 * Reads media catalog XML and media usage XML into media records, and collects every problem found
 * as a ReadResult with a line number and a message. ParseMediaCatalog and ParseSpecialMedia both
 * go through ParseFile, which loads the document with line info and then hands it to a root
 * parser, which walks list, item and parameter helpers in turn. Two fields are shared by all of
 * these steps: readResultList, which gathers the errors, and parseErrorDetected. The flag is
 * cleared before each item and set by AddParseError or by a failed size or weight check, and it
 * decides whether the item is stored.
 */
namespace Ixvera.Ctlrsvc.Mcat2
{
    using Ixvera.IFace.Mcat;
    using Ixvera.Proglibs.Dus;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>
    /// One instance can run several parses one after another; each parse replaces the result list
    /// and keeps the usage-name map built by the constructor.
    /// </summary>
    internal class Importer
    {
        /// <summary>
        /// Supplies default media, the installed catalog, the special media table and the supported
        /// size and weight limits.
        /// </summary>
        private readonly McatServer server;

        /// <summary>
        /// ParseFile replaces this list at the start of each parse and returns it, so a list
        /// returned earlier is not cleared by a later parse.
        /// </summary>
        private List<ReadResult> readResultList = new List<ReadResult>();

        /// <summary>
        /// Cleared before each media item and each usage item. AddParseError sets it for any
        /// severity, warnings included, and so does CheckMediaSizeAndWeight; while it is set, the
        /// current item is not stored.
        /// </summary>
        private Boolean parseErrorDetected;

        /// <summary>
        /// Maps each UsageItem text found in a media usage file to its SpecialMediaId; only ids
        /// that the server lists are present.
        /// </summary>
        private readonly Dictionary<String, SpecialMediaId> specialMediaImportValues = new Dictionary<String, SpecialMediaId>();

        /// <summary>
        /// Product-dependent parameters that ParseOtsProductDependants looks for; taken from the
        /// server unless the pack-catalog constructor supplies a set.
        /// </summary>
        private readonly InternalParameterDetails paramDetailsToParse;

        /// <summary>
        /// When true, media_family values are accepted even if the server does not know them.
        /// </summary>
        private readonly Boolean parseMediaPackCatalog;

        internal Importer(McatServer server)
        {
            this.server = server;
            this.parseMediaPackCatalog = false;
            this.paramDetailsToParse = server.MediaInternalParameterDetails;

            // Builds the usage-name map from the server's special media ids; an id listed twice
            // would make Dictionary.Add throw here.
            this.server.SpecialMediaIds.ForEach(
                (id) =>
                    {
                        switch (id)
                        {
                            case SpecialMediaId.AutoGradAdjustHeavy1:
                                {
                                    this.specialMediaImportValues.Add("DefaultAutoGradationAdjustmentHeavy1", id);
                                    break;
                                }

                            case SpecialMediaId.AutoGradAdjustHeavy2:
                                {
                                    this.specialMediaImportValues.Add("DefaultAutoGradationAdjustmentHeavy2", id);
                                    break;
                                }

                            case SpecialMediaId.AutoGradAdjustPlain:
                                {
                                    this.specialMediaImportValues.Add("DefaultAutoGradationAdjustmentPlain", id);
                                    break;
                                }

                            case SpecialMediaId.Banner:
                                {
                                    this.specialMediaImportValues.Add("DefaultBanner", id);
                                    break;
                                }

                            case SpecialMediaId.FrontCover:
                                {
                                    this.specialMediaImportValues.Add("DefaultFrontCover", id);
                                    break;
                                }

                            case SpecialMediaId.RearCover:
                                {
                                    this.specialMediaImportValues.Add("DefaultBackCover", id);
                                    break;
                                }

                            case SpecialMediaId.SlipSheet:
                                {
                                    this.specialMediaImportValues.Add("DefaultSlipSheet", id);
                                    break;
                                }

                            case SpecialMediaId.WhiteSheetTest:
                                {
                                    this.specialMediaImportValues.Add("DefaultWhiteSheetTest", id);
                                    break;
                                }

                            case SpecialMediaId.QA:
                                {
                                    this.specialMediaImportValues.Add("DefaultQa", id);
                                    break;
                                }

                            // An id without a usage name goes to Dus.Fatal and is left out of the
                            // map.
                            default:
                                {
                                    Dus.Fatal("Unknown special media id: " + id.ToString());
                                    break;
                                }
                        }

                    });
        }

        /// <summary>
        /// Used for media pack catalogs: it runs the base constructor first, then swaps in the
        /// given parameter details and turns off the media_family check.
        /// </summary>
        internal Importer(McatServer server, InternalParameterDetails paramDetailsToParse)
            : this(server)
        {
            this.parseMediaPackCatalog = true;
            this.paramDetailsToParse = paramDetailsToParse;
        }

        /// <summary>
        /// The Iterator receives the parsed media; the returned list holds only errors and
        /// warnings, so an empty list means no problems were recorded.
        /// </summary>
        internal List<ReadResult> ParseMediaCatalog(String stream, Iterator it)
        {
            return this.ParseFile(
                stream,
                (xd) =>
                    {
                        this.ParseRoot(xd, it);
                    });
        }

        /// <summary>
        /// Valid usage entries are stored on the server through SetSpecialMedia rather than
        /// returned.
        /// </summary>
        internal List<ReadResult> ParseSpecialMedia(String stream)
        {
            return this.ParseFile(stream, this.ParseSpecialMediaRoot);
        }

        /// <summary>
        /// Both entry points share this loader so that load failures and any exception thrown while
        /// parsing end up as a single ReadResult.
        /// </summary>
        private List<ReadResult> ParseFile(String stream, Action<XDocument> parse)
        {
            // Both are reset here, so results from an earlier parse never mix with this one.
            this.readResultList = new List<ReadResult>();
            this.parseErrorDetected = false;

            try
            {
                var xd = XDocument.Load(stream, LoadOptions.SetLineInfo);
                parse.Invoke(xd);
            }
            catch (FileNotFoundException exc)
            {
                // A missing file or folder is reported as Fatal; any other exception, such as
                // malformed XML or a failing Int32.Parse in CheckMediaSizeAndWeight, is reported
                // as Error. Either way parsing stops, and entries added before the exception stay
                // in the list.
                Dus.NonFatalException(exc);
                this.AddParseError(2, 0, ReadError.Fatal, "Media catalog file not found: " + stream);
            }
            catch (DirectoryNotFoundException exc)
            {
                Dus.NonFatalException(exc);
                this.AddParseError(2, 0, ReadError.Fatal, "Media catalog file not found: " + stream);
            }
            catch (Exception exc)
            {
                Dus.NonFatalException(exc);
                this.AddParseError(2, 0, ReadError.Error, "Error parsing media catalog file: " + stream);
            }

            return this.readResultList;
        }

        internal void ParseRoot(XDocument xd, Iterator it)
        {
            // An XDocument that loaded without error still has a root, so this mainly guards
            // direct callers of this internal method.
            if (xd.Root == null)
            {
                this.AddParseError(0, 0, ReadError.Error, "Error parsing root");
                return;
            }

            // Only the local name is compared, so the root is accepted in any namespace, while
            // child lookups through GetElement need the catalog namespace.
            var nameLocal = xd.Root.Name.LocalName;
            if (nameLocal.Equals("MediaCatalog"))
            {
                this.ParseOtsMediaCatalog(xd, it);
            }
            else
            {
                this.AddParseError(xd.Root, 0, ReadError.Error, "Error parsing root: " + xd.Root.Name.LocalName);
            }
        }

        private void ParseOtsMediaCatalog(XDocument xd, Iterator it)
        {
            var attVer = xd.Root.Attribute("version");
            // The version text is cleaned before the comparison, so "1.1" with surrounding
            // whitespace or newlines still passes; "1.10" does not.
            if (attVer == null || this.RemoveInvalidChars(attVer.Value) != "1.1")
            {
                this.AddParseError(xd.Root, 0, ReadError.Error, "Error parsing version, should be: 1.1");
                return;
            }

            this.ParseOtsMediaList(xd, it);
        }

        private void ParseOtsMediaList(XDocument xd, Iterator it)
        {
            // Only direct children of the root are visited; nested MediaItem elements are not.
            var xs = xd.Root.Elements();
            var instance = 0;
            // One handle on the installed catalog is shared by every item;
            // KeepExistingValuesForExistingMedia resets it and sets a new query for each item.
            var existingMedia = this.server.OpenCatalog();

            foreach (var x in xs)
            {

                if (x.Name.LocalName == "MediaItem")
                {
                    // Counts MediaItem elements only, starting at 1, so the third MediaItem is
                    // reported as "Media #3" even if other elements come between them.
                    instance++;
                    this.ParseOtsMediaItem(x, it, instance, (Iterator)existingMedia);
                    // Checked after each item, so every MediaItem handled while the count is above
                    // the maximum adds its own TooManyMedia entry.
                    if (it.NumberOfMedia > it.MaxNumberOfMedia)
                    {
                        this.AddParseError(x, instance, ReadError.TooManyMedia, "Too many media");
                    }
                }
                else
                {
                    this.AddParseError(x, 0, ReadError.Error, "Invalid media item: " + x.Name.LocalName);
                }
            }
        }

        /// <summary>
        /// The order matters. Identification must come before description, because the derived
        /// thickness reads the weight. KeepExistingValuesForExistingMedia builds its lookup from
        /// typed properties such as Name and Width, and it runs after FillGenerics and before
        /// FillProductSpecificStruct.
        /// </summary>
        internal void ParseOtsMediaItem(XElement m, Iterator it, Int32 mediaInstance, Iterator existingMedia)
        {
            var media = this.server.DefaultMedia;
            media.MediaParameters = new List<Parameter>();
            media.AdjustmentParameters = new List<Parameter>();
            // Cleared per item so that an error in an earlier item does not keep this one out; a
            // missing required element, a parse error, a warning or a failed size or weight check
            // here leaves the media unstored.
            this.parseErrorDetected = false;

            this.ParseOtsMediaIdentification(m, media, mediaInstance);
            this.ParseOtsMediaDescription(m, media, mediaInstance);
            this.ParseOtsProductDependant(m, media, mediaInstance);

            ProductSpecificConverter.FillGenerics(media);

            this.KeepExistingValuesForExistingMedia(media, existingMedia);

            ProductSpecificConverter.FillProductSpecificStruct(media);

            if (!this.parseErrorDetected)
            {
                it.AddMediaIfNotExists(media);
            }
        }

        /// <summary>
        /// Same steps as ParseOtsMediaItem, but without merging values from installed media or the
        /// server default.
        /// </summary>
        internal void ParseOtsMediaPackItem(XElement m, Iterator it, Int32 mediaInstance)
        {
            var media = this.server.DefaultMedia;
            media.MediaParameters = new List<Parameter>();
            media.AdjustmentParameters = new List<Parameter>();
            this.parseErrorDetected = false;

            this.ParseOtsMediaIdentification(m, media, mediaInstance);
            this.ParseOtsMediaDescription(m, media, mediaInstance);
            this.ParseOtsProductDependant(m, media, mediaInstance);

            ProductSpecificConverter.FillGenerics(media);

            ProductSpecificConverter.FillProductSpecificStruct(media);

            if (!this.parseErrorDetected)
            {
                it.AddMediaIfNotExists(media);
            }
        }

        private void ParseOtsMediaIdentification(XElement m, Media media, Int32 mediaInstance)
        {
            // Not optional: a missing MediaIdentification records an error, which keeps the item
            // from being stored.
            var xs = this.GetElement(m, mediaInstance, "MediaIdentification");
            if (xs != null)
            {
                var genPs = media.GenericParameters;
                this.SetStringParameter(genPs, "name", xs, "MediaName", Constants.OtsMediaMaxStringLength);
                // Standard and custom values write the same key, so when both are present the
                // custom one, set second, wins; the same holds for the color name below.
                this.SetStringParameter(genPs, "type", xs, "MediaType", "StandardMediaType", Constants.OtsMediaMaxStringLength);
                this.SetStringParameter(genPs, "type", xs, "MediaType", "CustomMediaType", Constants.OtsMediaMaxStringLength);
                // Out-of-range sizes are clamped rather than rejected; an empty value becomes 0
                // and is then clamped to 1.
                this.SetIntegerParameter(genPs, "width", xs, "MediaSize", "MediaWidth", mediaInstance, 1, 65535);
                this.SetIntegerParameter(genPs, "length", xs, "MediaSize", "MediaHeight", mediaInstance, 1, 65535);
                this.SetIntegerParameter(genPs, "weight", xs, "MediaWeight", "Weight", mediaInstance, 1, 999);
                // Runs even when the size or weight elements are missing, and then checks whatever
                // values the default media put in the list.
                this.CheckMediaSizeAndWeight(genPs);
                this.SetStringParameter(genPs, "color_name", xs, "MediaColor", "StandardColor", Constants.OtsMediaMaxStringLength);
                this.SetStringParameter(genPs, "color_name", xs, "MediaColor", "CustomColor", Constants.OtsMediaMaxStringLength);
                // These three elements sit directly under MediaIdentification, so the overloads
                // without a sub-element are used.
                this.SetIntegerParameter(genPs, "punch_count", xs, "PrePunchedMedia", mediaInstance, 0, 999);
                this.SetBooleanParameter(genPs, "is_tab", xs, "TabMedia", "TabInclusive", "No", mediaInstance);
                this.SetBooleanParameter(genPs, "is_insert", xs, "Insert", "Insert", "No", mediaInstance);
                this.SetIntegerParameter(genPs, "cycle_length", xs, "CycleLength", mediaInstance, 0, 999);
                media.GenericParameters = genPs;
            }
        }

        private void ParseOtsMediaDescription(XElement m, Media media, Int32 mediaInstance)
        {
            var genPs = media.GenericParameters;
            // Reset to -1 before the description is read, even when MediaDescription is missing,
            // so -1 stays whenever no display color is given.
            genPs.Find(p => p.Key == "rgb_value").Value = "-1";

            var xs = this.GetElement(m, mediaInstance, "MediaDescription");
            if (xs != null)
            {
                //try to determine the total thickness
                if (this.GetElement(xs, mediaInstance, "MediaThickness", true) != null)
                {
                    // An explicit thickness is clamped to 0..65535.
                    this.SetIntegerParameter(genPs, "thickness", xs, "MediaThickness", mediaInstance, 0, 65535);
                }
                else
                {
                    // Scales the default media's thickness by weight. For example, a default
                    // thickness of 104 at weight 80 gives 104 * 160 / 80 = 208 for a 160 weight.
                    // The multiplication comes first, so the weight ratio is not rounded before it
                    // is applied.
                    var defMedia = this.server.DefaultMedia;
                    var weight = Int32.Parse(genPs.Find(p => p.Key == "weight").Value);
                    var valueThickness = defMedia.Thickness * weight / defMedia.Weight;
                    genPs.Find(p => p.Key == "thickness").Value = valueThickness.ToString();
                }

                //MediaDisplayColor
                var xDisplayColor = this.GetElement(xs, mediaInstance, "MediaDisplayColor", true);
                if (xDisplayColor != null)
                {
                    // A missing or non-numeric channel counts as 0 and records an error, which
                    // keeps the item from being stored.
                    var rr = this.GetAttributeInteger(xDisplayColor, mediaInstance, "R");
                    var gg = this.GetAttributeInteger(xDisplayColor, mediaInstance, "G");
                    var bb = this.GetAttributeInteger(xDisplayColor, mediaInstance, "B");
                    // Packs the color as R * 65536 + G * 256 + B; for example, R=255, G=128, B=0
                    // gives 16711680 + 32768 = 16744448. The channels are not range-checked.
                    genPs.Find(p => p.Key == "rgb_value").Value = (bb + 256 * gg + 65536 * rr).ToString();
                }

                media.GenericParameters = genPs;
            }
        }

        private void ParseOtsProductDependant(XElement m, Media media, Int32 mediaInstance)
        {
            // Not optional: a missing ProductDependentList records an error, so the item is not
            // stored.
            var pdl = this.GetElement(m, mediaInstance, "ProductDependentList");
            if (pdl == null)
            {
                return;
            }

            var pds = pdl.Elements();
            foreach (var pd in pds)
            {
                if (pd.Name.LocalName != "ProductDependent")
                {
                    // This is recorded as a Warning, but AddParseError still sets
                    // parseErrorDetected, so the item is not stored either.
                    this.AddParseError(pd, mediaInstance, ReadError.Warning, "Invalid element: " + pd.Name.LocalName);
                }
                else
                {
                    // Only blocks for the server's own product family are copied. A block with no
                    // DeviceType attribute yields "" plus an error, so it is skipped and the item
                    // is rejected.
                    if (this.GetAttributeString(pd, mediaInstance, "DeviceType") == this.server.AllInternalParameterDetails.ProductFamilyExportKey)
                    {
                        Dus.Trace2("Same device, copy " + this.server.AllInternalParameterDetails.ProductFamilyExportKey);
                        this.ParseOtsProductDependants(pd, media, mediaInstance);
                    }
                    else
                    {
                        Dus.Trace2("Different device, do not copy " + this.server.AllInternalParameterDetails.ProductFamilyExportKey);
                    }
                }
            }
        }

        private void ParseOtsProductDependants(XElement pd, Media media, Int32 mediaInstance)
        {
            // Each detail with a non-empty ExportKey is looked up as an optional child of the
            // block; a detail without an export key cannot be imported.
            foreach (KeyValuePair<String, InternalParameterDetail> ipd in this.paramDetailsToParse)
            {
                if (ipd.Value.ExportKey != "")
                {
                    var xapd = this.GetElement(pd, mediaInstance, ipd.Value.ExportKey, true);
                    if (xapd != null)
                    {
                        // Stays null for Generic details, so neither the value handling nor the
                        // write-back below changes anything for them.
                        List<Parameter> parms = null;
                        switch (ipd.Value.ParamType)
                        {
                            case ParamType.Media:
                                {
                                    parms = media.MediaParameters;
                                    break;
                                }

                            case ParamType.Adjust:
                                {
                                    parms = media.AdjustmentParameters;
                                    break;
                                }

                            case ParamType.Generic:
                                {
                                    // don't do anything
                                    break;
                                }

                            default:
                                {
                                    Dus.Fatal("Unknown parameter type: " + ipd.Value.ParamType);
                                    break;
                                }
                        }

                        if (parms != null)
                        {
                            var p = parms.Find(e => e.Key == ipd.Key);

                            // Check viability of adding new parameter
                            var doParameterTypeCheck = p != null;
                            // An existing entry is updated in place; a new entry is only added
                            // below if its value is accepted, which sets doParameterTypeCheck.
                            if (p == null)
                            {
                                p = new Parameter { Key = ipd.Key, Value = "" };
                            }

                            switch (ipd.Value.ParameterDetail.ParameterType)
                            {
                                case ParameterType.Boolean:
                                    {
                                        // Only an exact "Yes" or "No" after cleaning is taken, and
                                        // it is stored as "True" or "False"; any other text leaves
                                        // the parameter unchanged.
                                        switch (this.RemoveInvalidChars(xapd.Value))
                                        {
                                            case "Yes":
                                                {
                                                    p.Value = true.ToString();
                                                    p.IsDefined = true;
                                                    doParameterTypeCheck = true;
                                                    break;
                                                }

                                            case "No":
                                                {
                                                    p.Value = false.ToString();
                                                    p.IsDefined = true;
                                                    doParameterTypeCheck = true;
                                                    break;
                                                }
                                        }

                                        break;
                                    }

                                case ParameterType.Enum:
                                    {
                                        // ExportEnumValues maps internal key to export text, so
                                        // the value is turned back into its key; for an entry with
                                        // key A and value B, the text B stores A.
                                        if (ipd.Value.ExportEnumValues.ContainsValue(xapd.Value))
                                        {
                                            foreach (KeyValuePair<String, String> ipde in ipd.Value.ExportEnumValues)
                                            {
                                                if (ipde.Value == this.RemoveInvalidChars(xapd.Value))
                                                {
                                                    p.Value = ipde.Key;
                                                    p.IsDefined = true;
                                                    doParameterTypeCheck = true;
                                                    break;
                                                }
                                            }

                                            // Checks that the internal key found is one of the
                                            // detail's EnumValues.
                                            Dus.Assert(
                                                ipd.Value.ParameterDetail.EnumValues.Contains(p.Value),
                                                "Invalid administration");
                                        }
                                        break;
                                    }

                                case ParameterType.Integer:
                                    {
                                        try
                                        {
                                            // Values outside the detail's range are ignored rather
                                            // than clamped; for example, with a range of 0..100
                                            // the text 150 changes nothing. Text that does not
                                            // parse is logged but records no ReadResult, so the
                                            // item is still stored.
                                            var value = Int32.Parse(this.RemoveInvalidChars(xapd.Value));
                                            if (value >= ipd.Value.ParameterDetail.Range.Min && value <= ipd.Value.ParameterDetail.Range.Max)
                                            {
                                                p.Value = value.ToString();
                                                p.IsDefined = true;
                                                doParameterTypeCheck = true;
                                            }
                                        }
                                        catch (Exception exc)
                                        {
                                            Dus.NonFatalException(exc);
                                            break;
                                        }

                                        break;
                                    }

                                case ParameterType.String:
                                    {
                                        p.Value = this.RemoveInvalidChars(xapd.Value);
                                        p.IsDefined = true;
                                        doParameterTypeCheck = true;

                                        // Only for catalog imports: a family name the server does
                                        // not know falls back to the detail's default value. It
                                        // then stays undefined if the detail is Critical.
                                        if (ipd.Key == "media_family"
                                           && !this.parseMediaPackCatalog
                                           && !this.server.MediaFamilyNames.Contains(p.Value)
                                           )
                                        {
                                            p.Value = ipd.Value.ParameterDetail.Defaultvalue;
                                            p.IsDefined = !ipd.Value.ParameterDetail.Critical;
                                        }

                                        break;
                                    }

                                default:
                                    {
                                        Dus.Fatal(
                                           "Invalid parameter type: " + ipd.Value.ParameterDetail.ParameterType);
                                        break;
                                    }
                            }

                            // A parameter already in the list keeps its place and is not added twice.
                            if (doParameterTypeCheck && !parms.Contains(p))
                            {
                                parms.Add(p);
                            }
                        }

                        // Set  parms back in media
                        switch (ipd.Value.ParamType)
                        {
                            case ParamType.Generic:
                                {
                                    // don't do anything
                                    break;
                                }

                            case ParamType.Media:
                                {
                                    media.MediaParameters = parms;
                                    break;
                                }

                            case ParamType.Adjust:
                                {
                                    media.AdjustmentParameters = parms;
                                    break;
                                }

                            default:
                                {
                                    Dus.Fatal("Unknown parameter type: " + ipd.Value.ParamType);
                                    break;
                                }
                        }
                    }
                }
            }
        }

        private void KeepExistingValuesForExistingMedia(Media media, Iterator existingMedia)
        {
            // Take existing media or activate defaults for imported media.
            // Only fill parameters that are available from the original catalog, else take values from already installed media / default os values.

            var qry = new MediaQuery
                          {
                            Name = media.Name,
                            Type = media.Type,
                            MinWidth = media.Width,
                            MaxWidth = media.Width,
                            MinLength = media.Length,
                            MaxLength = media.Length,
                            MinWeight = media.Weight,
                            MaxWeight = media.Weight,
                            ColorName = media.ColorName,
                            PunchCount = media.PunchCount,
                            IsInsert = media.IsInsert,
                            IsTab = media.IsTab,
                            CycleLength = media.CycleLength
                          };
            
            // The iterator is shared across items, so it is rewound before the new query; the
            // first match becomes the source of missing values.
            existingMedia.Reset();
            existingMedia.SetMediaQuery(qry);
            if (!existingMedia.GetNextMedia(out var existingMediaBase))
            {
                existingMediaBase = this.server.DefaultMedia;
            }

            // The chosen base goes through UndoDirtyHackTrident before its values are copied.
            existingMediaBase = ProductSpecificConverter.UndoDirtyHackTrident(existingMediaBase, existingMediaBase);

            var genPs = media.GenericParameters;
            var mps = media.MediaParameters;
            var aps = media.AdjustmentParameters;
            // Uses the server's full media details, not paramDetailsToParse, so parameters that
            // the import does not cover still come from the base.
            foreach (var ipd in this.server.MediaInternalParameterDetails.Values)
            {
                switch (ipd.ParamType)
                {
                    case ParamType.Media:
                        // The loop body runs once: it adds the base's entry only when the imported
                        // list has no parameter with that key.
                        while (true)
                        {
                            if (mps.Exists(p => p.Key == ipd.ParameterDetail.Key))
                            {
                                break;
                            }

                            mps.Add(existingMediaBase.MediaParameters.Find(p => p.Key == ipd.ParameterDetail.Key));
                            break;
                        }

                        break;

                    case ParamType.Adjust:
                        while (true)
                        {
                            if (aps.Exists(p => p.Key == ipd.ParameterDetail.Key))
                            {
                                break;
                            }

                            aps.Add(existingMediaBase.AdjustmentParameters.Find(p => p.Key == ipd.ParameterDetail.Key));
                            break;
                        }

                        break;

                    case ParamType.Generic:
                        // Among the generic parameters only these two are filled from the base;
                        // the other generic values come from the file or from the default media.
                        if (ipd.ParameterDetail.Key == "thickness" || ipd.ParameterDetail.Key == "thickness_accuracy")
                        {
                            while (true)
                            {
                                if (genPs.Exists(p => p.Key == ipd.ParameterDetail.Key))
                                {
                                    break;
                                }

                                genPs.Add(existingMediaBase.GenericParameters.Find(p => p.Key == ipd.ParameterDetail.Key));
                                break;
                            }
                        }

                        break;

                    default:
                        {
                            Dus.Fatal("Unknown parameter type: " + ipd.ParamType);
                            break;
                        }
                }
            }

            media.GenericParameters = genPs;
            media.MediaParameters = mps;
            media.AdjustmentParameters = aps;
        }

        private void ParseSpecialMediaRoot(XDocument xd)
        {
            if (xd.Root == null)
            {
                this.AddParseError(0, 0, ReadError.Error, "Error parsing root");
                return;
            }

            // Matched by local name only; the version must be "1.1" after cleaning, as in catalog
            // files.
            if (xd.Root.Name.LocalName == "MediaUsage")
            {
                var attribVersion = xd.Root.Attribute("version");
                if (attribVersion == null || this.RemoveInvalidChars(attribVersion.Value) != "1.1")
                {
                    this.AddParseError(xd.Root, 0, ReadError.Error, "Error parsing version, should be: 1.1");
                    return;
                }

                this.ParseSpecialMediaList(xd);
            }
            else
            {
                this.AddParseError(xd.Root, 0, ReadError.Error, "Error parsing root: " + xd.Root.Name.LocalName);
            }
        }

        private void ParseSpecialMediaList(XDocument xd)
        {
            var xs = xd.Root.Elements();
            var instance = 0;

            foreach (var x in xs)
            {
                // Counts UseOfMedia elements only, starting at 1, for the "Media #n" prefix.
                if (x.Name.LocalName == "UseOfMedia")
                {
                    instance++;
                    this.ParseSpecialMediaItem(x, instance);
                }
                else
                {
                    this.AddParseError(x, 0, ReadError.Error, "Invalid media usage item: " + x.Name.LocalName);
                }
            }
        }

        private void ParseSpecialMediaItem(XElement m, Int32 mediaInstance)
        {
            // Not optional: a UseOfMedia element without UsageItem records an error with that
            // item's number.
            var xmui = this.GetElement(m, mediaInstance, "UsageItem");
            if (xmui != null)
            {
                var usageItem = this.RemoveInvalidChars(xmui.Value);
                // Usage names that are not in the map are only traced, add no ReadResult and leave
                // the special media unchanged.
                if (this.specialMediaImportValues.ContainsKey(usageItem))
                {
                    var smi = this.specialMediaImportValues[usageItem];
                    var media = this.server.DefaultMedia;
                    this.parseErrorDetected = false;

                    // Only the MediaIdentification child of UseOfMedia is read; CompleteParameters
                    // then fills the rest from the server's default media.
                    this.ParseOtsMediaIdentification(m, media, mediaInstance);
                    ProductSpecificConverter.CompleteParameters(
                        media,
                        this.server.DefaultMedia,
                        this.server.DefaultMedia,
                        this.server.MediaInternalParameterDetails);

                    if (!this.parseErrorDetected)
                    {
                        // Skipped when identification failed or the size or weight is out of
                        // range, so the server keeps its previous special media for that usage.
                        this.server.SetSpecialMedia(smi, media);
                    }
                }
                else
                {
                    Dus.Trace1("Ignoring unknown media usage item: " + usageItem);
                }
            }
            else
            {
                this.AddParseError(m, mediaInstance, ReadError.Error, "Invalid media usage item: " + m.Name.LocalName);
            }
        }

        /// <summary>
        /// XElement implements IXmlLineInfo, so the cast always succeeds.
        /// </summary>
        internal void AddParseError(XElement x, Int32 mediaInstance, ReadError errorType, String errorParam)
        {
            // Line 0 when the element has no line info.
            this.AddParseError(((IXmlLineInfo)x).HasLineInfo() ? ((IXmlLineInfo)x).LineNumber : 0, mediaInstance, errorType, errorParam);
        }

        /// <summary>
        /// Every call sets parseErrorDetected, whatever the severity, so the item being parsed is
        /// not stored.
        /// </summary>
        internal void AddParseError(Int32 lineNumber, Int32 mediaInstance, ReadError errorType, String errorParam)
        {
            var readResult = new ReadResult();

            this.parseErrorDetected = true;

            readResult.Line = lineNumber;
            readResult.Error = errorType;

            var msg = "";
            // An instance of 0 means the error is not tied to one item; for example, instance 3
            // with "Too many media" gives "Media #3: Too many media".
            if (mediaInstance != 0)
            {
                msg = "Media #" + mediaInstance + ": ";
            }

            msg += errorParam;
            readResult.Message = msg;
            this.readResultList.Add(readResult);
        }

        /// <summary>
        /// Both the sub-element and the named element are optional; if either is missing, the
        /// parameter keeps its current value.
        /// </summary>
        private void SetStringParameter(List<Parameter> parameters, String key, XElement x, String subElement, String name, Int32 maxLength)
        {
            var xse = this.GetElement(x, 0, subElement, true);
            if (xse != null)
            {
                this.SetStringParameter(parameters, key, xse, name, maxLength);
            }
        }

        private void SetStringParameter(List<Parameter> parameters, String key, XElement x, String name, Int32 maxLength)
        {
            var xmn = this.GetElement(x, 0, name, true);
            if (xmn != null)
            {
                // The key must already exist in the list, since Find's result is used directly.
                var p = parameters.Find(e => e.Key == key);
                p.Value = this.FixLength(this.RemoveInvalidChars(xmn.Value), maxLength);
                p.IsDefined = true;
            }
        }

        /// <summary>
        /// Cuts the text to maxLength characters; for example, "Glossy Paper" with a maxLength of 5
        /// becomes "Gloss".
        /// </summary>
        private String FixLength(String s, Int32 maxLength)
        {
            if (s.Length <= maxLength)
            {
                return s;
            }
            else
            {
                return s.Substring(0, maxLength);
            }
        }

        private void SetIntegerParameter(List<Parameter> parameters, String key, XElement x, String subElement, String name, Int32 mediaInstance, Int32 min, Int32 max)
        {
            var xse = this.GetElement(x, 0, subElement, true);
            if (xse != null)
            {
                this.SetIntegerParameter(parameters, key, xse, name, mediaInstance, min, max);
            }
        }

        /// <summary>
        /// Clamps instead of rejecting: a weight of 1200 with a range of 1..999 is stored as 999.
        /// Empty text becomes 0 before clamping.
        /// </summary>
        private void SetIntegerParameter(List<Parameter> parameters, String key, XElement x, String name, Int32 mediaInstance, Int32 min, Int32 max)
        {
            var xmn = this.GetElement(x, 0, name, true);
            if (xmn != null)
            {
                var valueString = this.RemoveInvalidChars(xmn.Value);
                if (valueString == "")
                {
                    valueString = "0";
                }

                try
                {
                    var p = parameters.Find(e => e.Key == key);
                    var v = Int32.Parse(valueString);
                    v = Math.Min(Math.Max(v, min), max);
                    p.Value = v.ToString();
                    p.IsDefined = true;
                }
                catch (Exception exc)
                {
                    Dus.NonFatalException(exc);
                    // The error uses the parent element's line, not the line of the value's own
                    // element, and it keeps the item from being stored.
                    this.AddParseError(x, mediaInstance, ReadError.Error, "Error parsing [" + name + "] value: " + valueString);
                }
            }
        }

        private void SetBooleanParameter(List<Parameter> parameters, String key, XElement x, String name, String valueTrue, String valueFalse, Int32 mediaInstance)
        {
            var xmn = this.GetElement(x, 0, name, true);
            if (xmn != null)
            {
                // Empty text counts as "No", which every caller passes as the false value, so an
                // empty element means false.
                var valueString = this.RemoveInvalidChars(xmn.Value);
                if (valueString == "")
                {
                    valueString = "No";
                }

                if (valueString != valueTrue && valueString != valueFalse)
                {
                    this.AddParseError(xmn, mediaInstance, ReadError.Error, "Error parsing [" + name + "] value: " + valueString);
                    return;
                }

                var p = parameters.Find(e => e.Key == key);
                // Stored as lowercase "true" or "false", whereas product-dependent booleans are
                // stored as "True" and "False".
                p.Value = (valueString == valueTrue).ToString().ToLower();
                p.IsDefined = true;
            }
        }

        /// <summary>
        /// Finds only the first direct child with that name in the catalog namespace; an element
        /// with no namespace is not found. When optional is true, a missing element records no
        /// error.
        /// </summary>
        private XElement GetElement(XElement x, Int32 mediaInstance, String name, Boolean optional = false)
        {
            var mediaNamespace = (XNamespace)"http://www.ixvera.com/MediaCatalog.xsd";
            var m = x.Element(mediaNamespace + name);
            if (m == null && !optional)
            {
                this.AddParseError(x, mediaInstance, ReadError.Error, "Could not find: " + name);
            }

            return m;
        }

        /// <summary>
        /// Attribute names are unqualified. A missing attribute yields "" and records an error.
        /// </summary>
        private String GetAttributeString(XElement x, Int32 mediaInstance, String name)
        {
            var attr = x.Attribute(name);
            var result = "";
            if (attr == null)
            {
                this.AddParseError(x, mediaInstance, ReadError.Error, "Attribute not found: " + name);
            }
            else
            {
                result = this.RemoveInvalidChars(attr.Value);
            }

            return result;
        }

        /// <summary>
        /// A missing or non-numeric attribute yields 0 and records an error, so the caller still
        /// gets a number.
        /// </summary>
        private Int32 GetAttributeInteger(XElement x, Int32 mediaInstance, String name)
        {
            var attr = x.Attribute(name);
            var result = 0;
            if (attr == null)
            {
                this.AddParseError(x, mediaInstance, ReadError.Error, "Attribute not found: " + name);
            }
            else
            {
                try
                {
                    result = Int32.Parse(this.RemoveInvalidChars(attr.Value));
                }
                catch (Exception exc)
                {
                    Dus.NonFatalException(exc);
                    this.AddParseError(x, mediaInstance, ReadError.Error, "Error parsing attribute: " + name);
                }
            }

            return result;
        }

        /// <summary>
        /// Removes newlines, carriage returns and tabs anywhere in the text, then trims; for
        /// example, "Plain\n\tPaper " becomes "PlainPaper", while inner spaces stay.
        /// </summary>
        internal String RemoveInvalidChars(String s)
        {
            return s.Replace("\n", "").Replace("\r", "").Replace("\t", "").Trim();
        }

        /// <summary>
        /// Puts the size in the order short edge first. The media passes if it fits the supported X
        /// and Z ranges in either feed direction, and only if its weight is within the supported
        /// range, ends included.
        /// </summary>
        private void CheckMediaSizeAndWeight(List<Parameter> genericParameters)
        {
            var pW = genericParameters.Find(p => p.Key == "width");
            var pL = genericParameters.Find(p => p.Key == "length");
            var pWe = genericParameters.Find(p => p.Key == "weight");

            var length = Int32.Parse(pL.Value);
            var width = Int32.Parse(pW.Value);
            var weight = Int32.Parse(pWe.Value);

            // For example, width 297 and length 210 are stored as width 210 and length 297, so the
            // feed checks below can assume width <= length.
            if (width > length)
            {
                var tmpL = length;

                length = width;
                width = tmpL;

                pW.Value = width.ToString();
                pL.Value = length.ToString();
            }

            // With MinX 100, MaxX 330, MinZ 140 and MaxZ 488, a 210x297 sheet fits LEF: 210 is
            // within 100..330 and 297 within 140..488.
            var isLef = width >= this.server.SupportedSizes.MinX &&
                width <= this.server.SupportedSizes.MaxX &&
                length >= this.server.SupportedSizes.MinZ &&
                length <= this.server.SupportedSizes.MaxZ;

            var isSef = width >= this.server.SupportedSizes.MinZ &&
                width <= this.server.SupportedSizes.MaxZ &&
                length >= this.server.SupportedSizes.MinX &&
                length <= this.server.SupportedSizes.MaxX;

            if (!isLef && !isSef)
            {
                Dus.Trace1("Imported size (" + width + "x" + length + ") does not fit LEF or SEF, ignoring this media entry.");
                // Only traced and flagged, with no ReadResult, so the rejected item leaves nothing
                // in the returned list.
                this.parseErrorDetected = true;
            }

            if (weight < this.server.SupportedWeight.Item1 || weight > this.server.SupportedWeight.Item2)
            {
                Dus.Trace1("Imported weight (" + weight + ") is outside the supported weight range (" + this.server.SupportedWeight.Item1 + "-" + this.server.SupportedWeight.Item2 + "), ignoring this media entry.");
                this.parseErrorDetected = true;
            }
        }
    }
}
