/*
 * Hosts the media catalog. Init reads the product parameter file and splits its details into
 * print-mode and media scope. It builds the default media and the supported size and weight
 * ranges, then creates the persist, family manager, media pack repository and storage in that
 * order, because each one is handed the ones before it. Client sessions register here and are told
 * of catalog, family, special media and engine media changes through callbacks from the storage
 * and the family manager. Init, Disconnect, registration and a few reads wrap their work in
 * ActiveObject.RunSynchronously, while the other internal methods touch the sessions and storage
 * directly. The import and export methods move the catalog, special media, media packs and the
 * whole colour configuration to and from XML files and password-protected zip archives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Ixvera.Ctlrsvc.Dril;
using Ixvera.Ctlrsvc.Mcat2.Services;
using Ixvera.Ctlrsvc.MCat2;
using Ixvera.IFace.Colori;
using Ixvera.IFace.Flogi;
using Ixvera.IFace.Mcat;
using Ixvera.Proglibs.AO;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.Mcat2
{
    /// <summary>
    /// The media catalog server module. It joins the parameter file, the persist, the storage, the
    /// media families and the colour management, hands out client sessions and tells them of every
    /// change. All work runs on its one active object.
    /// </summary>
    public class McatServer : Module
    {
        /// <summary>Supported media sizes in 0.1 mm: X is the width, Z the length of a LEF media.</summary>
        internal class MediaSizes
        {
            /// <summary>
            /// Filled in Init from the ranges of the media-scope width and length parameters.
            /// </summary>
            internal int MinX, MaxX, MinZ, MaxZ;
        }

        /// <summary>
        /// Passed to XmlParser.Read in Init and used nowhere else.
        /// </summary>
        private readonly string familyType;
        private readonly List<string> halftoneNames;
        private readonly ColorServer colorServer;
        private readonly IFunctionalLogging functionalLogging;
        /// <summary>
        /// Sessions are told of changes in the order they registered.
        /// </summary>
        private readonly List<AbstractServerSession> sessions = new List<AbstractServerSession>();
        private IMcat2Persist persist;
        private Storage storage;
        private MediaFamilyManager mediaFamilyManager;
        private MediaPackRepository mediaPackRepository;
        /// <summary>
        /// Built once in Init and never handed out directly; DefaultMedia gives a copy, while the
        /// server's own reads use this field.
        /// </summary>
        private Media defaultMedia;
        /// <summary>
        /// Empty until SetEngineMediaList replaces it. GetEngineMediaList returns this list itself,
        /// not a copy.
        /// </summary>
        private List<Media> engineMediaList = new List<Media>();

        public McatServer(string familyType, List<string> halftoneNames, ColorServer colorServer, FunctionalLog functionalLog)
        {
            this.familyType = familyType;
            this.halftoneNames = halftoneNames;
            this.colorServer = colorServer;
            functionalLogging = new FunctionalLogging(functionalLog);
        }

        public ISettings Settings { get; private set; }
        /// <summary>
        /// storage is only set in Init, so this can be read only after the module has started.
        /// </summary>
        public int NumberOfMedia => ActiveObject.RunSynchronously(() => storage.NumberOfMedia);

        /// <summary>
        /// One instance per server, also handed to the family manager and the storage so they can
        /// run work on the same active object.
        /// </summary>
        internal IActiveObject ActiveObject { get; } = ActiveObjectFactory.CreateActiveObject();
        internal InternalParameterDetails AllInternalParameterDetails { get; private set; }
        internal InternalParameterDetails MediaInternalParameterDetails { get; private set; }
        internal InternalParameterDetails PrintModeInternalParameterDetails { get; private set; }
        /// <summary>
        /// Looks only at media-scope details, the same ones that CreateDefaultMedia marks as not
        /// defined when critical.
        /// </summary>
        internal bool HasCriticalParameters => MediaInternalParameterDetails.Values.Any(d => d.ParameterDetail.Critical);
        /// <summary>A new copy on every read: callers change it.</summary>
        internal Media DefaultMedia => new Media(defaultMedia);
        internal List<SpecialMediaId> SpecialMediaIds { get; private set; }
        public List<string> MediaFamilyNames { get; private set; }
        internal MediaSizes SupportedSizes { get; private set; }
        internal Tuple<int, int> SupportedWeight { get; private set; }

        /// <summary>
        /// Each call wraps the client in a new session, so registering one client twice gives two
        /// sessions. mediaFamilyManager is only set in Init, so a session created earlier receives
        /// null.
        /// </summary>
        public IServerSession Register(IClientSession client) => AddSession(new GlobalServerSession(this, mediaFamilyManager, client));

        public IServerSession Register(IClientSessionDetailed client) => AddSession(new DetailedServerSession(this, mediaFamilyManager, client));

        protected override void Init()
        {
            ActiveObject.RunSynchronously(() =>
            {
                AllInternalParameterDetails = new XmlParser().Read(familyType);
                // Media scope starts as a full copy of all details and loses every print-mode key,
                // so the two sets are disjoint and together cover the whole file.
                PrintModeInternalParameterDetails = new InternalParameterDetails(AllInternalParameterDetails, ScopeType.PrintMode);
                MediaInternalParameterDetails = new InternalParameterDetails(AllInternalParameterDetails);
                PrintModeInternalParameterDetails.Keys.ToList().ForEach(key => MediaInternalParameterDetails.Remove(key));
                // This must follow the removal above, because CreateDefaultMedia reads
                // MediaInternalParameterDetails.
                defaultMedia = CreateDefaultMedia();
                // The parameter file must define width, length and weight at media scope for these
                // three reads to succeed.
                var width = MediaInternalParameterDetails["width"].ParameterDetail.Range;
                var length = MediaInternalParameterDetails["length"].ParameterDetail.Range;
                var weight = MediaInternalParameterDetails["weight"].ParameterDetail.Range;
                // Width maps to X and length to Z, in the units named on MediaSizes.
                SupportedSizes = new MediaSizes { MinX = width.Min, MaxX = width.Max, MinZ = length.Min, MaxZ = length.Max };
                SupportedWeight = Tuple.Create(weight.Min, weight.Max);

                // McatHost sets this persist through Mcat2Connector.SetPersist before it starts
                // the server.
                persist = Mcat2Connector.GetPersist();
                persist.InitPersist(AllInternalParameterDetails, MediaInternalParameterDetails, PrintModeInternalParameterDetails, DefaultMedia);

                var printModeService = new PrintModeService(colorServer, halftoneNames);
                // The two callbacks let the manager report family and parameter-detail changes
                // back here, and this server forwards them to the sessions.
                mediaFamilyManager = new MediaFamilyManager(ActiveObject, halftoneNames, persist, colorServer, colorServer, colorServer,
                    printModeService, functionalLogging, MediaFamiliesChanged, ParameterDetailsChanged);
                mediaFamilyManager.Register();
                // Captured once here; afterwards only MediaFamiliesChanged replaces it.
                MediaFamilyNames = mediaFamilyManager.GetMediaFamilyNames();
                mediaPackRepository = new MediaPackRepository(colorServer, this, mediaFamilyManager, halftoneNames);
                // The storage takes the persist and the repository, so it is created after both.
                storage = new Storage(this, ActiveObject, persist, mediaPackRepository);
                // The returned IDs are the special media that WriteColorConfiguration and
                // WriteSpecialMedia later walk.
                SpecialMediaIds = storage.ConnectToPersist();
                // Prepare needs the families the stored media use, so it must follow
                // ConnectToPersist.
                mediaFamilyManager.Prepare(storage.GetInUseMediaFamilies(), AllInternalParameterDetails.Values);
                Settings = new Settings(this, mediaFamilyManager);
                // RestoreColorFactoryDefaults sets this flag when it fails. Clearing it before the
                // retry means a second failure sets it back to true in that method's catch block,
                // and the retry happens on the following start.
                if (persist.ShouldRestoreColorFactoryDefaultsAfterRestart())
                {
                    persist.SetRestoreColorFactoryDefaultsAfterRestart(false);
                    RestoreColorFactoryDefaults();
                }
            });
            // Confirmed only after the synchronous block has returned, so the module reports
            // itself ready once all parts exist.
            ConfirmInit();
        }

        protected override void Disconnect()
        {
            ActiveObject.RunSynchronously(() => storage.DisconnectFromPersist());
            ConfirmDisconnect();
        }

        protected override void Terminate()
        {
            ConfirmTerminate();
        }

        /// <summary>
        /// The media that the parameter file's defaults describe, with each list in the file's order.
        /// </summary>
        private Media CreateDefaultMedia()
        {
            // Keeps the details of one type in their Order. Each default value comes from the
            // file, and critical parameters start as not defined.
            List<Parameter> ParametersOf(ParamType type) => MediaInternalParameterDetails.Values
                .Where(d => d.ParamType == type).OrderBy(d => d.Order)
                .Select(d => new Parameter { Key = d.ParameterDetail.Key, Value = d.ParameterDetail.Defaultvalue, IsDefined = !d.ParameterDetail.Critical })
                .ToList();
            var media = new Media
            {
                GenericParameters = ParametersOf(ParamType.Generic),
                MediaParameters = ParametersOf(ParamType.Media),
                AdjustmentParameters = ParametersOf(ParamType.Adjust)
            };
            ProductSpecificConverter.FillGenerics(media);
            ProductSpecificConverter.FillProductSpecificStruct(media);
            return media;
        }

        private IServerSession AddSession(AbstractServerSession session)
        {
            // The list is changed on the active object; the session is returned right away to the
            // caller.
            ActiveObject.RunSynchronously(() => sessions.Add(session));
            return session;
        }

        internal void Unregister(AbstractServerSession session)
        {
            // Runs without marshalling. Removing a session that is not in the list does nothing.
            sessions.Remove(session);
        }

        internal List<ParameterDetail> GetMediaParameterDetails() => GetMediaParameterDetails(defaultMedia);

        /// <summary>
        /// The details of the media's family, or of the default family; a new list, since callers
        /// rewrite it.
        /// </summary>
        internal List<ParameterDetail> GetMediaParameterDetails(Media media)
        {
            // Falls back to the default family when the lookup for the media's family gives null.
            // The copy protects the manager's list from callers that rewrite it.
            return ActiveObject.RunSynchronously(() => new List<ParameterDetail>(
                mediaFamilyManager.GetMediaFamilyParameterDetails(media.ProductSpecificParameters?.MediaFamily)
                ?? mediaFamilyManager.GetMediaFamilyParameterDetails(mediaFamilyManager.GetDefaultMediaFamilyName())));
        }

        internal List<Media> GetEngineMediaList() => engineMediaList;

        internal void SetEngineMediaList(List<Media> media)
        {
            // Each item is passed through the storage first. The caller's list is then kept as is,
            // not copied.
            media.ForEach(storage.FixEngineMedia);
            engineMediaList = media;
            var catalog = storage.GetMedia();
            // Every session receives the same list and the catalog as read at this moment.
            sessions.ForEach(s => s.EngineMediaListChanged(engineMediaList, catalog));
        }

        internal List<MediaFormat> GetMediaFormats(int minWidth, int maxWidth, int minLength, int maxLength) =>
            storage.GetMediaFormats(minWidth, maxWidth, minLength, maxLength);

        internal Media GetSpecialMedia(SpecialMediaId id) => storage.GetSpecialMedia(id);

        /// <summary>
        /// Completes the media first: the settings hand over only its typed fields, a session its
        /// parameter lists, and the storage keeps both.
        /// </summary>
        internal void SetSpecialMedia(SpecialMediaId id, Media media)
        {
            ProductSpecificConverter.CompleteParameters(media, storage.GetSpecialMedia(id), DefaultMedia, MediaInternalParameterDetails);
            storage.SetSpecialMedia(id, media);
        }

        internal void UpdateSpecialMedia(SpecialMediaId id) => sessions.ForEach(s => s.SpecialMediaChanged(id));

        /// <summary>
        /// The test is &gt;=, so a catalog holding exactly MaxNumberOfMedia items counts as full.
        /// </summary>
        internal bool IsMediacatalogFull() => storage.NumberOfMedia >= Storage.MaxNumberOfMedia;

        internal IMediaIterator OpenCatalog() => ActiveObject.RunSynchronously(() => storage.CreateIterator());

        /// <summary>
        /// Merges the file's media into the catalog, or replaces the catalog with them.
        /// </summary>
        internal List<ReadResult> ReadCatalog(string stream, bool merge)
        {
            // The cast relies on OpenCatalog returning the storage's Iterator, which has Clear and
            // Commit.
            var it = (Iterator)OpenCatalog();
            if (!merge)
            {
                // In replace mode the catalog is emptied before parsing, so after the commit only
                // the file's media remain.
                it.Clear();
            }
            var results = new Importer(this).ParseMediaCatalog(stream, it);
            // Commit runs whatever the per-media results report; only an exception from the parser
            // skips it.
            it.Commit();
            return results;
        }

        internal List<ReadResult> ReadSpecialMedia(string stream) => new Importer(this).ParseSpecialMedia(stream);

        internal void RevertToDefault(bool clearmedialibraryonly)
        {
            // One storage transaction does the revert and is ended straight away.
            var transaction = storage.CreateTransaction();
            transaction.RevertToDefault();
            transaction.EndTransaction();
        }

        /// <summary>
        /// The families and print modes back to the factory installed ones, the product's default
        /// family the default again, and the catalog back to the factory media. When it cannot run,
        /// it is flagged and done at the next start.
        /// </summary>
        internal void RestoreColorFactoryDefaults()
        {
            try
            {
                // The default media's family serves as the product's default family.
                mediaFamilyManager.RestoreColorFactoryDefaults(defaultMedia.ProductSpecificParameters.MediaFamily);
                RevertToDefault(true);
            }
            catch (Exception e)
            {
                Dus.NonFatalException(e);
                // Sets the flag that Init checks, so the restore is tried again at the next start.
                persist.SetRestoreColorFactoryDefaultsAfterRestart(true);
            }
        }

        /// <summary>
        /// Restores what WriteColorConfiguration wrote: the CM set and profiles of every print mode
        /// on Colori, no CM set of a print mode that it lacks, and its default family's default
        /// CM set; then the families, the catalogue and the special media in the persist. The
        /// server reads them at its next start.
        /// </summary>
        internal bool ReadColorConfiguration(string zipFileName)
        {
            // A fixed path, deleted before extracting and again in finally. This keeps leftovers
            // of an earlier run out of the import and leaves nothing behind afterwards.
            var folder = Constants.ColorConfigurationImportPath;
            try
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                using (var zip = Ionic.Zip.ZipFile.Read(zipFileName))
                {
                    // The password is set before ExtractAll so that encrypted entries can be read.
                    zip.Password = Constants.ColorConfigurationZipPassword;
                    zip.ExtractAll(folder);
                }
                // The inner media pack zip is unpacked into the same folder, next to the settings
                // file.
                mediaPackRepository.UnZip(Path.Combine(folder, Constants.ColorSettingsMpackZipFileName), folder + Path.DirectorySeparatorChar);
                Mcat2PersistData.ColorConfigurationExport configuration;
                using (var stream = File.OpenRead(Path.Combine(folder, Constants.ColorSettingsMediaFileName)))
                {
                    configuration = (Mcat2PersistData.ColorConfigurationExport)new XmlSerializer(typeof(Mcat2PersistData.ColorConfigurationExport)).Deserialize(stream);
                }
                var profiles = colorServer.GetOutputProfiles();
                // Family folders sit under the pack version and then the compatibility version,
                // the layout that AddFamilyToPack writes.
                foreach (var familyFolder in Directory.GetDirectories(Path.Combine(folder, Constants.MediaPackVersion.ToString(), Constants.MediaCompatibilityVersion.ToString())))
                {
                    foreach (var printMode in MCat2.MediaPacks.MediaFamily.FromXmlFile(familyFolder).PrintModes)
                    {
                        printMode.HalftoneProfiles.ForEach(h =>
                        {
                            // The path matches the profiles/<print mode id>/ entries that
                            // AddFamilyToPack writes. A profile that fails to parse is skipped
                            // without error.
                            if (profiles.Parse(h.Profile, "en_US", Path.Combine(familyFolder, "profiles", printMode.Id.ToString(), h.Path), out var profile)) profiles.Add(profile);
                        });
                        var cmSetName = Utils.Extensions.ToCmSetName(printMode.Id);
                        // Removing first means any CM set of the same name is replaced rather than
                        // kept.
                        colorServer.Remove(cmSetName);
                        // Profiles are listed in halftoneNames order, with null for any halftone
                        // the print mode has no profile for.
                        colorServer.Add(cmSetName, halftoneNames.Select(halftone => printMode.HalftoneProfiles.Find(h => h.Halftone == halftone)?.Profile).ToList());
                        colorServer.Get(cmSetName).SetG7(printMode.G7);
                        colorServer.Get(cmSetName).SetDescription(printMode.Description);
                    }
                }
                var printModes = configuration.MediaFamilies.SelectMany(f => f.Printmodes).Select(p => p.Id).ToList();
                // This reads the persist's current families, so it must run before
                // RestoreColorConfiguration replaces them.
                persist.GetMediaFamilies().SelectMany(f => f.Printmodes).Where(p => !printModes.Contains(p.Id)).ToList()
                    .ForEach(p => colorServer.Remove(Utils.Extensions.ToCmSetName(p.Id)));
                // Single throws unless there is exactly one default family with exactly one
                // default print mode; that exception lands in the catch below and the method
                // returns false.
                colorServer.SetDefaultCMSet(Utils.Extensions.ToCmSetName(configuration.MediaFamilies.Single(f => f.DefaultMediaFamily).Printmodes.Single(p => p.DefaultPrintMode).Id));
                // The persist changes last, so a failure above leaves it as it was, although the
                // colour server may already be partly changed.
                persist.RestoreColorConfiguration(configuration);
                return true;
            }
            catch (Exception e)
            {
                Proglibs.Dus.Dus.NonFatalException(e);
                return false;
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Writes mediasettings.xml (the families, the catalogue and the special media as the
        /// persist holds them) and mpacks.zip (every family as a media pack, for the CM sets and
        /// profiles of its print modes).
        /// </summary>
        internal bool WriteColorConfiguration(string zipFileName)
        {
            // Taken straight from the persist, not from the storage or the family manager.
            var configuration = new Mcat2PersistData.ColorConfigurationExport
            {
                Product = AllInternalParameterDetails.ProductFamilyExportKey,
                MediaFamilies = persist.GetMediaFamilies(),
                MediaCatalog = persist.GetMedia(),
                SpecialMediaCatalog = SpecialMediaIds.Select(id => new Mcat2PersistData.SpecialMediaDescriptor { Id = id, Media = persist.GetSpecialMedia(id) }).ToList()
            };
            // The packs archive is saved into memory and stored as one entry of the outer archive,
            // which has its own password.
            using (var packs = new Ionic.Zip.ZipFile { Password = Constants.MPackZipPassword })
            using (var packsStream = new MemoryStream())
            using (var zip = new Ionic.Zip.ZipFile { Password = Constants.ColorConfigurationZipPassword })
            {
                // Families are written with no media and no version. All stops at the first family
                // whose export fails, so later families are left out, yet both archives are still
                // saved. With no families, the result is true.
                var written = configuration.MediaFamilies.All(family => AddFamilyToPack(packs, family.Name, new List<Media>(), null));
                packs.Save(packsStream);
                zip.AddEntry(Constants.ColorSettingsMpackZipFileName, packsStream.ToArray());
                zip.AddEntry(Constants.ColorSettingsMediaFileName, XmlBytes(writer => new XmlSerializer(typeof(Mcat2PersistData.ColorConfigurationExport)).Serialize(writer, configuration)));
                zip.Save(zipFileName);
                return written;
            }
        }

        internal ReadMpackResult ReadMediaPack(string zipFileName, bool splitMediaFamiliesPerMediaPrintMode) =>
            new MpackImporter(storage, colorServer, mediaPackRepository).Import(zipFileName, splitMediaFamiliesPerMediaPrintMode);

        /// <summary>
        /// Writes the media as a version-3 pack that ReadMediaPack reads: per family its
        /// mediapackfamily.xml, its mediadescription.xml and the profiles of its print modes.
        /// </summary>
        internal bool WriteMediaPack(List<int> mediaIds, string zipFileName, string version)
        {
            // IDs not found in the storage are ignored. The media keep the storage's order.
            var media = storage.GetMediaList().Where(m => mediaIds.Contains(m.Id)).Select(m => m.Media).ToList();
            using (var zip = new Ionic.Zip.ZipFile { Password = Constants.MPackZipPassword })
            {
                // All stops at the first family that fails, and the zip is saved with the families
                // added so far.
                var written = media.GroupBy(m => m.ProductSpecificParameters.MediaFamily).All(family => AddFamilyToPack(zip, family.Key, family, version));
                zip.Save(zipFileName);
                // Reports false when no ID matched, even though an empty archive was written.
                return written && media.Count > 0;
            }
        }

        /// <summary>
        /// Adds the family's folder to a pack. Colori hands out profile names only, so each profile
        /// entry holds its name. Without a version the legacy one is written.
        /// </summary>
        private bool AddFamilyToPack(Ionic.Zip.ZipFile zip, string familyName, IEnumerable<Media> media, string version)
        {
            // Looks the key up in all details, including print-mode ones. Details whose export key
            // is empty are dropped below, while print-mode parameters are renamed without that
            // filter.
            string ExportKey(string key) => AllInternalParameterDetails[key].ExportKey;
            var info = mediaFamilyManager.GetMediaFamilyInfo(familyName);
            var family = new MCat2.MediaPacks.MediaFamily
            {
                Name = familyName,
                Description = info.Descriptor.Description,
                Version = version ?? "V2.3 Build x; " + DateTime.Now,
                MediaPackVersion = Constants.MediaPackVersion,
                MediaCompatibilityVersion = Constants.MediaCompatibilityVersion,
                Parameterdetails = mediaFamilyManager.GetMediaFamilyParameterDetails(familyName)
                    .Where(d => ExportKey(d.Key) != "").Select(d => new ParameterDetail(d) { Key = ExportKey(d.Key) }).ToList(),
                PrintModes = info.MediaPrintModes.Select(pm => new MCat2.MediaPacks.PrintMode
                {
                    Id = pm.Id,
                    Name = pm.Descriptor.Name,
                    Description = pm.Descriptor.Description,
                    DefaultPrintMode = pm.Descriptor.DefaultPrintMode,
                    Enabled = pm.Descriptor.Enabled,
                    G7 = pm.Descriptor.G7,
                    HalftoneProfiles = pm.Descriptor.HalftoneProfiles
                        .Select(h => new MCat2.MediaPacks.HalftoneProfile { Halftone = h.Halftone, Profile = h.Profile, Path = h.Profile }).ToList(),
                    Parameters = pm.Descriptor.Parameters.Select(p => new Parameter(p) { Key = ExportKey(p.Key) }).ToList()
                }).ToList()
            };
            // The family name is hex-encoded to form its folder under the version folders.
            string folder = $"{family.MediaPackVersion}/{family.MediaCompatibilityVersion}/{Utils.MpackUtilities.ToHex(familyName)}/";
            zip.AddEntry(folder + Constants.MediaPackFamilyFileName, XmlBytes(writer => new XmlSerializer(typeof(MCat2.MediaPacks.MediaFamily)).Serialize(writer, family)));
            var description = new MemoryStream();
            // The result is the exporter's own success, written into a buffer before it becomes
            // the description entry.
            var written = Export(description, exporter =>
            {
                exporter.StartOtsMediaCatalogExport();
                media.ToList().ForEach(m => exporter.AddMedia(m, MediaInternalParameterDetails));
            });
            zip.AddEntry(folder + Constants.MediaPackMediaDescriptionFileName, description.ToArray());
            // Each distinct profile name is added once per print mode. The entry's text content is
            // the name itself, because AddEntry with a string writes that string.
            family.PrintModes.ForEach(pm => pm.HalftoneProfiles.Select(h => h.Path).Distinct().ToList()
                .ForEach(profile => zip.AddEntry($"{folder}profiles/{pm.Id}/{profile}", profile)));
            return written;
        }

        private static byte[] XmlBytes(Action<XmlWriter> write)
        {
            var stream = new MemoryStream();
            WriteXml(stream, write);
            return stream.ToArray();
        }

        /// <summary>
        /// The writer is disposed before the caller reads the stream, which flushes it;
        /// XmlWriter.Create leaves the stream itself open.
        /// </summary>
        private static void WriteXml(Stream stream, Action<XmlWriter> write)
        {
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = Exporter.UpperCaseUTF8Encoding.UpperCaseUTF8, Indent = true }))
            {
                write(writer);
            }
        }

        /// <summary>
        /// Only media-scope details are used, so print-mode parameters stay out of each media item.
        /// </summary>
        internal bool WriteCatalog(string stream) => Export(stream, exporter =>
        {
            exporter.StartOtsMediaCatalogExport();
            storage.GetMediaList().ForEach(m => exporter.AddMedia(m.Media, MediaInternalParameterDetails));
        });

        /// <summary>
        /// The older format has no print modes: each media item also carries the parameters of its
        /// family's default print mode.
        /// </summary>
        internal bool WriteCatalogInPreOtsFormat(string stream) => Export(stream, exporter =>
        {
            exporter.StartOtsMediaCatalogExport();
            // The default print mode is looked up per media item. When the family has none, the
            // callback gives null.
            storage.GetMediaList().ForEach(m => exporter.AddMedia(m.Media, AllInternalParameterDetails, media =>
                mediaFamilyManager.GetMediaFamilyInfo(media.ProductSpecificParameters.MediaFamily).MediaPrintModes.Find(pm => pm.Descriptor.DefaultPrintMode)?.Descriptor.Parameters));
        });

        internal bool WriteCatalogPrintmodes(string stream) => Export(stream, exporter =>
        {
            exporter.StartOtsMediaCatalogExport();
            exporter.AddProductDependentParameterDetails(AllInternalParameterDetails);
            mediaFamilyManager.GetMediaFamilyNames().ForEach(name => exporter.AddPrintmodes(name, mediaFamilyManager, AllInternalParameterDetails));
        });

        internal bool WriteSpecialMedia(string stream) => Export(stream, exporter =>
        {
            exporter.StartSpecialMediaExport();
            SpecialMediaIds.ForEach(id => exporter.AddSpecialMedia(storage.GetSpecialMedia(id), id));
        });

        private bool Export(string file, Action<Exporter> write)
        {
            // File.Create overwrites an existing file.
            using (var stream = File.Create(file))
            {
                return Export(stream, write);
            }
        }

        /// <summary>Writes one document; true when it was written without error.</summary>
        private bool Export(Stream stream, Action<Exporter> write)
        {
            // EndDocument's result is treated as a failure flag, so true there means the document
            // was not written cleanly.
            var failed = true;
            WriteXml(stream, writer =>
            {
                var exporter = new Exporter(this, writer);
                write(exporter);
                failed = exporter.EndDocument();
            });
            return !failed;
        }

        internal void CreateColorConfigurationReport(string file)
        {
            // Each CM set is reported under its internal name paired with its presentation name.
            colorServer.WriteReport(file, mediaFamilyManager.GetCmSetReportNames()
                .Select(names => new KeyValuePair<string, string>(names.InternalName, names.PresentationName)));
        }

        /// <summary>Called by the storage at the end of every transaction that changed the catalog.</summary>
        internal void UpdateCatalog(List<string> inUseMediaFamilies, List<Media> added, List<Media> changed, List<int> deleted, List<MovedMedia> moved)
        {
            // The repository and the family manager are updated with the in-use families before
            // any session hears of the change.
            inUseMediaFamilies.ForEach(mediaPackRepository.UseMediaPackMediaFamily);
            mediaFamilyManager.UpdateInUseMediaFamilies(inUseMediaFamilies);
            // Computed once, so every session gets the same value.
            var full = IsMediacatalogFull();
            sessions.ForEach(s => s.CatalogChanged(added, changed, deleted, moved, full));
        }

        private void MediaFamiliesChanged(string reason, MediaFamilyChanges changes, bool full, List<string> allMediaFamilyNames)
        {
            MediaFamilyNames = allMediaFamilyNames;
            sessions.ForEach(s => s.MediaFamiliesChanged(changes, full));
        }

        private void ParameterDetailsChanged(string familyName, IEnumerable<ParameterDetail> parameterDetails)
        {
            // Only catalog media of the changed family are sent, together with a copy of the new
            // details.
            var media = storage.GetMedia().Where(m => m.ProductSpecificParameters?.MediaFamily == familyName).ToList();
            var full = IsMediacatalogFull();
            sessions.ForEach(s => s.CatalogChanged(media, new List<ParameterDetail>(parameterDetails), full));
        }

        internal void LogMediaEdit(Media oldMedia, Media newMedia) => functionalLogging.LogMediaEdit(oldMedia, newMedia);

        internal void LogMediaPackImport(MediaPackImportMediaPackImportResult result, string details, string mediaFamily) =>
            functionalLogging.LogMediaPackImport(result, details, mediaFamily);
    }
}
