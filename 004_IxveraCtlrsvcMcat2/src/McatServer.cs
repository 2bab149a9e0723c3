using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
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
            internal int MinX, MaxX, MinZ, MaxZ;
        }

        private readonly string familyType;
        private readonly List<string> halftoneNames;
        private readonly ColorServer colorServer;
        private readonly IFunctionalLogging functionalLogging;
        private readonly List<AbstractServerSession> sessions = new List<AbstractServerSession>();
        private IMcat2Persist persist;
        private Storage storage;
        private MediaFamilyManager mediaFamilyManager;
        private MediaPackRepository mediaPackRepository;
        private Media defaultMedia;
        private List<Media> engineMediaList = new List<Media>();

        public McatServer(string familyType, List<string> halftoneNames, ColorServer colorServer, FunctionalLog functionalLog)
        {
            this.familyType = familyType;
            this.halftoneNames = halftoneNames;
            this.colorServer = colorServer;
            functionalLogging = new FunctionalLogging(functionalLog);
        }

        public ISettings Settings { get; private set; }
        public IMediaFamilyManager MediaFamilyManager => mediaFamilyManager;
        public int NumberOfMedia => ActiveObject.RunSynchronously(() => storage.NumberOfMedia);

        internal IActiveObject ActiveObject { get; } = ActiveObjectFactory.CreateActiveObject();
        internal InternalParameterDetails AllInternalParameterDetails { get; private set; }
        internal InternalParameterDetails MediaInternalParameterDetails { get; private set; }
        internal InternalParameterDetails PrintModeInternalParameterDetails { get; private set; }
        internal bool HasCriticalParameters => MediaInternalParameterDetails.Values.Any(d => d.ParameterDetail.Critical);
        /// <summary>A new copy on every read: callers change it.</summary>
        internal Media DefaultMedia => new Media(defaultMedia);
        internal List<SpecialMediaId> SpecialMediaIds { get; private set; }
        public List<string> MediaFamilyNames { get; private set; }
        internal MediaSizes SupportedSizes { get; private set; }
        internal Tuple<int, int> SupportedWeight { get; private set; }

        public IServerSession Register(IClientSession client) => AddSession(new GlobalServerSession(this, mediaFamilyManager, client));

        public IServerSession Register(IClientSessionDetailed client) => AddSession(new DetailedServerSession(this, mediaFamilyManager, client));

        protected override void Init()
        {
            ActiveObject.RunSynchronously(() =>
            {
                AllInternalParameterDetails = new XmlParser().Read(familyType);
                PrintModeInternalParameterDetails = new InternalParameterDetails(AllInternalParameterDetails, ScopeType.PrintMode);
                MediaInternalParameterDetails = new InternalParameterDetails(AllInternalParameterDetails);
                PrintModeInternalParameterDetails.Keys.ToList().ForEach(key => MediaInternalParameterDetails.Remove(key));
                defaultMedia = CreateDefaultMedia();
                var width = MediaInternalParameterDetails["width"].ParameterDetail.Range;
                var length = MediaInternalParameterDetails["length"].ParameterDetail.Range;
                var weight = MediaInternalParameterDetails["weight"].ParameterDetail.Range;
                SupportedSizes = new MediaSizes { MinX = width.Min, MaxX = width.Max, MinZ = length.Min, MaxZ = length.Max };
                SupportedWeight = Tuple.Create(weight.Min, weight.Max);

                persist = Mcat2Connector.GetPersist();
                persist.InitPersist(AllInternalParameterDetails, MediaInternalParameterDetails, PrintModeInternalParameterDetails, DefaultMedia);

                var printModeService = new PrintModeService(colorServer, halftoneNames);
                mediaFamilyManager = new MediaFamilyManager(ActiveObject, halftoneNames, persist, colorServer, colorServer, colorServer,
                    printModeService, functionalLogging, MediaFamiliesChanged, ParameterDetailsChanged);
                mediaFamilyManager.Register();
                MediaFamilyNames = mediaFamilyManager.GetMediaFamilyNames();
                mediaPackRepository = new MediaPackRepository(colorServer, this, mediaFamilyManager, halftoneNames);
                storage = new Storage(this, ActiveObject, persist, mediaPackRepository);
                SpecialMediaIds = storage.ConnectToPersist();
                mediaFamilyManager.Prepare(storage.GetInUseMediaFamilies(), AllInternalParameterDetails.Values);
                Settings = new Settings(this, mediaFamilyManager);
                if (persist.ShouldRestoreColorFactoryDefaultsAfterRestart())
                {
                    persist.SetRestoreColorFactoryDefaultsAfterRestart(false);
                    RestoreColorFactoryDefaults();
                }
            });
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
            ActiveObject.RunSynchronously(() => sessions.Add(session));
            return session;
        }

        internal void Unregister(AbstractServerSession session)
        {
            sessions.Remove(session);
        }

        internal List<ParameterDetail> GetMediaParameterDetails() => GetMediaParameterDetails(defaultMedia);

        /// <summary>
        /// The details of the media's family, or of the default family; a new list, since callers
        /// rewrite it.
        /// </summary>
        internal List<ParameterDetail> GetMediaParameterDetails(Media media)
        {
            return ActiveObject.RunSynchronously(() => new List<ParameterDetail>(
                mediaFamilyManager.GetMediaFamilyParameterDetails(media.ProductSpecificParameters?.MediaFamily)
                ?? mediaFamilyManager.GetMediaFamilyParameterDetails(mediaFamilyManager.GetDefaultMediaFamilyName())));
        }

        internal List<Media> GetEngineMediaList() => engineMediaList;

        internal void SetEngineMediaList(List<Media> media)
        {
            media.ForEach(storage.FixEngineMedia);
            engineMediaList = media;
            var catalog = storage.GetMedia();
            sessions.ForEach(s => s.EngineMediaListChanged(engineMediaList, catalog));
        }

        internal List<MediaFormat> GetMediaFormats(int minWidth, int maxWidth, int minLength, int maxLength) =>
            storage.GetMediaFormats(minWidth, maxWidth, minLength, maxLength);

        internal Media GetSpecialMedia(SpecialMediaId id) => storage.GetSpecialMedia(id);

        internal void SetSpecialMedia(SpecialMediaId id, Media media) => storage.SetSpecialMedia(id, media);

        internal void UpdateSpecialMedia(SpecialMediaId id) => sessions.ForEach(s => s.SpecialMediaChanged(id));

        internal bool IsMediacatalogFull() => storage.NumberOfMedia >= Storage.MaxNumberOfMedia;

        internal IMediaIterator OpenCatalog() => ActiveObject.RunSynchronously(() => storage.CreateIterator());

        /// <summary>
        /// Merges the file's media into the catalog, or replaces the catalog with them.
        /// </summary>
        internal List<ReadResult> ReadCatalog(string stream, bool merge)
        {
            var it = (Iterator)OpenCatalog();
            if (!merge)
            {
                it.Clear();
            }
            var results = new Importer(this).ParseMediaCatalog(stream, it);
            it.Commit();
            return results;
        }

        internal List<ReadResult> ReadSpecialMedia(string stream) => new Importer(this).ParseSpecialMedia(stream);

        internal void RevertToDefault(bool clearmedialibraryonly)
        {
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
                mediaFamilyManager.RestoreColorFactoryDefaults(defaultMedia.ProductSpecificParameters.MediaFamily);
                RevertToDefault(true);
            }
            catch (Exception e)
            {
                Dus.NonFatalException(e);
                persist.SetRestoreColorFactoryDefaultsAfterRestart(true);
            }
        }

        internal bool ReadColorConfiguration(string zipFileName) => false;

        internal bool WriteColorConfiguration(string zipFileName) => false;

        internal ReadMpackResult ReadMediaPack(string zipFileName, bool splitMediaFamiliesPerMediaPrintMode) =>
            new MpackImporter(storage, colorServer, mediaPackRepository).Import(zipFileName, splitMediaFamiliesPerMediaPrintMode);

        internal bool WriteMediaPack(List<int> mediaIds, string zipFileName, string version) => false;

        internal bool WriteCatalog(string stream) => Export(stream, exporter =>
        {
            exporter.StartOtsMediaCatalogExport();
            storage.GetMediaList().ForEach(m => exporter.AddMedia(m.Media, MediaInternalParameterDetails));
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

        /// <summary>Writes one document; true when it was written without error.</summary>
        private bool Export(string file, Action<Exporter> write)
        {
            using (var writer = XmlWriter.Create(file, new XmlWriterSettings { Encoding = Exporter.UpperCaseUTF8Encoding.UpperCaseUTF8, Indent = true }))
            {
                var exporter = new Exporter(this, writer);
                write(exporter);
                return !exporter.EndDocument();
            }
        }

        internal void CreateColorConfigurationReport(string file)
        {
            colorServer.WriteReport(file, mediaFamilyManager.GetCmSetReportNames()
                .Select(names => new KeyValuePair<string, string>(names.InternalName, names.PresentationName)));
        }

        /// <summary>Called by the storage at the end of every transaction that changed the catalog.</summary>
        internal void UpdateCatalog(List<string> inUseMediaFamilies, List<Media> added, List<Media> changed, List<int> deleted, List<MovedMedia> moved)
        {
            inUseMediaFamilies.ForEach(mediaPackRepository.UseMediaPackMediaFamily);
            mediaFamilyManager.UpdateInUseMediaFamilies(inUseMediaFamilies);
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
            var media = storage.GetMedia().Where(m => m.ProductSpecificParameters?.MediaFamily == familyName).ToList();
            var full = IsMediacatalogFull();
            sessions.ForEach(s => s.CatalogChanged(media, new List<ParameterDetail>(parameterDetails), full));
        }

        internal void LogMediaEdit(Media oldMedia, Media newMedia) => functionalLogging.LogMediaEdit(oldMedia, newMedia);

        internal void LogMediaPackImport(MediaPackImportMediaPackImportResult result, string details, string mediaFamily) =>
            functionalLogging.LogMediaPackImport(result, details, mediaFamily);
    }
}
