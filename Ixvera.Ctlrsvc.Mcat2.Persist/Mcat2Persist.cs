/*
 * Stores the media catalogue, special media, media families with their print modes and parameter
 * details, and paper formats in a persistent resource tree reached through a persist client
 * session, and converts between that tree and descriptor objects. Most access to the tree goes
 * through one active object. Writes are queued with Schedule and return at once, while reads use
 * RunSynchronously and wait for the loaded result. Init's queued lookups must have run before any
 * other method touches the tree. InitPersist must supply the internal parameter detail tables
 * before families or media are loaded, because loading filters stored parameters against those
 * tables, completes them, and writes the corrections back. Store methods build a complete detached
 * resource first and then add it or swap it for the old child, so each item is replaced as a
 * whole.
 */
namespace Ixvera.Ctlrsvc.Mcat2
{
    using System.Collections.Generic;
    using Ixvera.Ctlrsvc.MCat2.Extensions;
    using Ixvera.IFace.Mcat;
    using Ixvera.IFace.Persisti;
    using Ixvera.IFace.Pri2;
    using Ixvera.Proglibs.AO;
    using Ixvera.Proglibs.Dus;
    using Ixvera.ctlrsvc.Persist.Types;
    using System.Linq;
    using System;
    using System.Threading.Tasks;

    using Ixvera.Ctlrsvc.Mcat2.Mcat2PersistData;
    using MediaFamilyDescriptor = Ixvera.Ctlrsvc.Mcat2.Mcat2PersistData.MediaFamilyDescriptor;
    using MediaPrintModeDescriptor = Ixvera.Ctlrsvc.Mcat2.Mcat2PersistData.MediaPrintModeDescriptor;
    using IServerSession = Ixvera.IFace.Persisti.IServerSession;
    using Range = Ixvera.IFace.Mcat.Range;

    /// <summary>
    /// Each lifecycle hook ends with its matching Confirm call. Init and Disconnect confirm from
    /// inside their queued lambda, so confirmation comes only after the resource setup or teardown
    /// has run on the active object.
    /// </summary>
    public class Mcat2Persist : Module, IMcat2Persist
    {
        /// <summary>
        /// Set by the constructor to the newest instance, which gives static access to this module.
        /// Constructing a second instance replaces the first one here.
        /// </summary>
        public static IMcat2Persist Instance { get; private set; }

        private IPersist persist;
        /// <summary>
        /// Creates every detached resource that the Store and Create methods later attach. It is
        /// null before Init's queued work has run and after Disconnect.
        /// </summary>
        private IServerSession persistSession;
        /// <summary>
        /// These handles are looked up once in Init and cleared in Disconnect. Every method that
        /// uses them needs Init's queued lambda to have run first.
        /// </summary>
        private IResource currentMediaCatalogueResource;
        private IResource mCatSettingsResource;
        private IResource mediaFamiliesResource;
        private IResource factoryDefaultCatalogueResource;
        private IResource paperFormatListResource;
        private IResource specialMediaListResource;
        /// <summary>
        /// Internal detail tables keyed by parameter key, supplied by InitPersist. The all-details
        /// table decides which stored family details survive loading and fills their fixed fields.
        /// The media table decides which media parameters are kept or added. The print-mode table
        /// supplies the default print mode's details.
        /// </summary>
        private InternalParameterDetails allInternalParameterDetails;
        private InternalParameterDetails mediaInternalParameterDetails;
        private InternalParameterDetails printModeInternalParameterDetails;
        /// <summary>
        /// False until the first GetMediaFamilies pass has finished, so stored families are checked
        /// and corrected against the internal details only once per instance.
        /// </summary>
        private bool mediaFamiliesCheckedAndCorrected;
        /// <summary>
        /// Serialises work on the resource tree. Schedule queues an action and returns a Task;
        /// RunSynchronously runs a function there and hands back its value.
        /// </summary>
        private readonly IActiveObject activeObject = ActiveObjectFactory.CreateActiveObject();
        /// <summary>
        /// Translates the paper format enum stored in RA_REMPAPI_PAPER_FORMAT into the FormatId
        /// reported by GetPaperFormats. Keys and values do not always share a name, so each entry
        /// must be matched by hand. A stored value missing from this table fails the assertion in
        /// GetPaperFormats.
        /// </summary>
        private readonly Dictionary<RemPaperFormatEnum, FormatId> formatIdConverter = new Dictionary<RemPaperFormatEnum, FormatId>
        {
            {RemPaperFormatEnum.Var_Width_50x157, FormatId.SizeVar_Width_50x157},
            {RemPaperFormatEnum.Var_Width_40x157, FormatId.SizeVar_Width_40x157},
            {RemPaperFormatEnum.Var_Width_30x157, FormatId.SizeVar_Width_30x157},
            {RemPaperFormatEnum.B0, FormatId.SizeB0},
            {RemPaperFormatEnum.B0P, FormatId.SizeB0P},
            {RemPaperFormatEnum.B0L, FormatId.SizeB0L},
            {RemPaperFormatEnum.B1HOR, FormatId.SizeB1HOR},
            {RemPaperFormatEnum.B2HOR, FormatId.SizeBBGX1},
            {RemPaperFormatEnum.A0, FormatId.SizeA0},
            {RemPaperFormatEnum.A1, FormatId.SizeA1},
            {RemPaperFormatEnum.Blue_Print_Quality, FormatId.SizeCustom1},
            {RemPaperFormatEnum.A2, FormatId.SizeA2},
            {RemPaperFormatEnum.A2HOR, FormatId.SizeA2HOR},
            {RemPaperFormatEnum.A3HOR, FormatId.SizeA3HOR},
            {RemPaperFormatEnum.A4, FormatId.A4},
            {RemPaperFormatEnum.A3, FormatId.A3},
            {RemPaperFormatEnum.ANSI_arch_C, FormatId.SizeANSI_arch_C},
            {RemPaperFormatEnum.ANSI_arch_D, FormatId.SizeANSI_arch_D},
            {RemPaperFormatEnum.A4P, FormatId.SizeA4P},
            {RemPaperFormatEnum.Benchdrawing_nr_609, FormatId.SizeGerberBenchdrawing_nr_609},
            {RemPaperFormatEnum.A4L, FormatId.SizeA4L},
            {RemPaperFormatEnum.A5, FormatId.A5},
            {RemPaperFormatEnum.A6, FormatId.A6},
            {RemPaperFormatEnum.A4HOR, FormatId.SizeA4HOR},
            {RemPaperFormatEnum.Line_drawing_nr_622, FormatId.SizeGerberLine_drawing_nr_622},
            {RemPaperFormatEnum.Newsprint_nr_386_2, FormatId.SizeGerberNewsprint_nr_386_2},
            {RemPaperFormatEnum.Newsprint_nr_386C, FormatId.SizeGerberNewsprint_nr_386C},
            {RemPaperFormatEnum.Newsprint_nr_386, FormatId.SizeGerberNewsprint_nr_386},
            {RemPaperFormatEnum.Tracing_nr_609, FormatId.SizeGerberTracing_nr_609},
            {RemPaperFormatEnum.Yellow_tracing_nr_622X2, FormatId.SizeGerberYellow_tracing_nr_622X2},
            {RemPaperFormatEnum.Yellow_tracing_nr_622, FormatId.SizeGerberYellow_tracing_nr_622},
            {RemPaperFormatEnum.ARCH_A, FormatId.SizeARCH_A},
            {RemPaperFormatEnum.ARCH_B, FormatId.SizeARCH_B},
            {RemPaperFormatEnum.ARCH_C, FormatId.SizeARCH_C},
            {RemPaperFormatEnum.ARCH_D, FormatId.SizeARCH_D},
            {RemPaperFormatEnum.ARCH_E, FormatId.SizeARCH_E},
            {RemPaperFormatEnum.ARCH_E1, FormatId.SizeARCH_E1},
            {RemPaperFormatEnum.B1LAND, FormatId.SizeB1LAND},
            {RemPaperFormatEnum.B2LAND, FormatId.SizeB2LAND},
            {RemPaperFormatEnum.B3LAND, FormatId.SizeB3LAND},
            {RemPaperFormatEnum.B4LAND, FormatId.SizeB4LAND}
        };

        public Mcat2Persist()
        {
            Instance = this;
        }

        protected override void Init()
        {
            Dus.Trace1("Init: before schedule");
            // The connection and the lookups run on the active object, which orders them before
            // any work queued later. The method itself returns before they finish.
            activeObject.Schedule(() => {
                Dus.Trace1("Init: in schedule");

                // Registering under this client name yields the session used for all later
                // CreateResource calls and for UnregisterClient in Disconnect.
                persist = PersistConnector.Connect();
                persistSession = persist.RegisterClient("Mcat2");
                IResource root = persistSession.GetRoot().GetChildResource((int)Resources.RES_ROOT_ITEM);
                paperFormatListResource = root.GetChildResource((int)Resources.RES_PAPER_FORMAT_LIST);
                Dus.Trace1("Inside schedule: mPaperFormatList is null: " + (paperFormatListResource == null).ToString());

                // The catalogue node holds the current, factory default and special media lists.
                // The family list sits under the settings node instead, and the paper formats hang
                // directly under the root item.
                IResource mCat = root.GetChildResource((int)Resources.RES_MCAT);
                currentMediaCatalogueResource = mCat.GetChildResource((int)Resources.RES_MEDIA_CATALOGUE_CURRENT);
                factoryDefaultCatalogueResource = mCat.GetChildResource((int)Resources.RES_MEDIA_CATALOGUE_FACTORY_DEFAULT);
                specialMediaListResource = mCat.GetChildResource((int)Resources.RES_SPECIAL_MEDIA_LIST);
                mCatSettingsResource = root.GetChildResource((int)Resources.RES_MCAT_SETTINGS);
                mediaFamiliesResource = mCatSettingsResource.GetChildResource((int)Resources.RES_MEDIA_FAMILY_LIST);

                // Confirmed only after every handle is set, so the module reports ready with the
                // whole tree available.
                ConfirmInit();
            });
        }

        protected override void Disconnect()
        {
            // Handles are dropped before the session is unregistered and cleared. Disconnection is
            // confirmed last, from the queue, after work queued earlier has run.
            activeObject.Schedule(() => {
                specialMediaListResource = null;
                paperFormatListResource = null;
                factoryDefaultCatalogueResource = null;
                currentMediaCatalogueResource = null;
                mediaFamiliesResource = null;
                mCatSettingsResource = null;
                persistSession.UnregisterClient();
                persistSession = null;
                persist = null;
                ConfirmDisconnect();
            });
        }

        protected override void Terminate()
        {
            // There is nothing to release here because resources are let go in Disconnect, so
            // termination is confirmed at once.
            ConfirmTerminate();
        }

        /// <summary>
        /// Stores the three detail tables, then rewrites the default media's family details and
        /// default print mode parameters. That rewrite runs directly on the calling thread, not
        /// through the active object, and reads mediaFamiliesResource, so Init's queued work must
        /// already have finished.
        /// </summary>
        public void InitPersist(InternalParameterDetails allInternalParameterDetails, InternalParameterDetails mediaInternalParameterDetails, InternalParameterDetails printModeInternalParameterDetails, Media defaultMedia)
        {
            this.allInternalParameterDetails = allInternalParameterDetails;
            this.mediaInternalParameterDetails = mediaInternalParameterDetails;
            this.printModeInternalParameterDetails = printModeInternalParameterDetails;
            InitPersistFamilies(defaultMedia);
        }

        /// <summary>
        /// Both restore steps are queued on the active object. The catalogue is rebuilt before the
        /// families are reset. When a step fails, the restore is flagged for after a restart.
        /// </summary>
        public void RestoreColorFactoryDefaults(string defaultFamilyName)
        {
            // Creating both Tasks queues both steps before the check below is queued. That puts
            // the check behind them, so it sees whether either step ended faulted.
            var restores = new[] { RestoreMedia(), RestoreMediaFamilies(defaultFamilyName) };
            activeObject.Schedule(() => {
                if (restores.Any(restore => restore.IsFaulted)) {
                    // A faulted step sets the flag that
                    // ShouldRestoreColorFactoryDefaultsAfterRestart reads. When both steps
                    // succeed, the flag keeps whatever value it had before.
                    mCatSettingsResource.SetBooleanAttribute((int)Attributes.RW_RESTORE_CF_DEFAULTS, true);
                }
            });
        }

        private Task RestoreMedia()
        {
            // Empties the current catalogue and fills it with a copy of every factory default
            // media. Each copy is rebuilt by CreateMediaResource with the same Id, so the ids in
            // the current catalogue match the factory list afterwards.
            return activeObject.Schedule(() => {
                currentMediaCatalogueResource.RemoveAllChildResources();
                GetMedia(factoryDefaultCatalogueResource).ForEach(media => {
                    IResource mediaResource = CreateMediaResource(media.Id, media);
                    currentMediaCatalogueResource.AddChildResource(mediaResource);
                });
            });
        }

        public void RestoreColorConfiguration(ColorConfigurationExport colorConfigurationExport)
        {
            // Each call below queues its own work in call order, so the catalogue and the family
            // list are emptied before anything is added. The method returns before that work runs.
            // Special media are replaced or added by type and never cleared, so special media
            // absent from the export keep their current values.
            Clear();
            DeleteAllMediaFamilies();
            foreach (var mediaFamily in colorConfigurationExport.MediaFamilies) {
                AddMediaFamily(mediaFamily);
            }
            foreach (var media in colorConfigurationExport.MediaCatalog) {
                AddMedia(media.Id, media);
            }
            foreach (var specialMediaDescriptor in colorConfigurationExport.SpecialMediaCatalog) {
                SetSpecialMedia(specialMediaDescriptor.Id, specialMediaDescriptor.Media);
            }
        }

        private Task RestoreMediaFamilies(string defaultFamilyName)
        {
            // Order matters. Families that are not factory installed go first, so the default
            // reset and the print mode restore only touch the factory installed families that
            // remain.
            return activeObject.Schedule(() => {
                RemoveNonFactoryInstalledMediaFamilies();
                ReInitDefaultFamily(defaultFamilyName);
                RestorePrintModesInFactoryInstalledFamilies();
            });
        }

        private void RemoveNonFactoryInstalledMediaFamilies()
        {
            Dus.Trace2("Removing non factory installed media families.");
            // ToList collects every matching family before the first removal, so
            // RemoveChildResource runs only after filtering has finished.
            mediaFamiliesResource.GetAllChildResources().Where(fr => fr.GetBooleanAttribute((int)Attributes.RA_FACTORY_INSTALLED) == false).ToList().ForEach(fr => {
                Dus.Trace2("Removing media family.");
                mediaFamiliesResource.RemoveChildResource(fr);
            });
        }

        private void RestorePrintModesInFactoryInstalledFamilies()
        {
            Dus.Trace2("Restoring factory installed media print modes in factory installed families.");
            // Runs after the other families are gone, so every remaining family is factory
            // installed. Each keeps only its factory print modes, and its first remaining print
            // mode becomes the default.
            mediaFamiliesResource.GetAllChildResources().ForEach(fr => {
                IResource printModesResource = fr.GetChildResource((int)Resources.RES_MEDIA_PRINT_MODE_LIST);
                RemoveNonFactoryInstalledPrintModes(printModesResource);
                ReInitDefaultPrintMode(printModesResource);
            });
        }

        private static void RemoveNonFactoryInstalledPrintModes(IResource printModesResource)
        {
            Dus.Trace2("Removing non factory installed media print modes.");
            // As with families, the matches are collected before any print mode is removed.
            printModesResource.GetAllChildResources().Where(pr => pr.GetBooleanAttribute((int)Attributes.RA_FACTORY_INSTALLED) == false).ToList()
                .ForEach(pr => printModesResource.RemoveChildResource(pr));
        }

        /// <summary>
        /// Clears the default flag on every remaining family, then sets it on the one whose RA_NAME
        /// equals defaultFamilyName. With a null name, no family ends up as default.
        /// </summary>
        private void ReInitDefaultFamily(string defaultFamilyName)
        {
            Dus.Trace2("Reinitializing default media family in factory installed media families.");
            List<IResource> factoryInstalledFamilies = mediaFamiliesResource.GetAllChildResources();
            Dus.Assert(factoryInstalledFamilies.Count > 0, "There should be at least one factory installed media family.");
            factoryInstalledFamilies.ForEach(p => {
                Dus.Trace2("Setting family to non default.");
                p.SetBooleanAttribute((int)Attributes.WA_DEFAULT_MEDIA_FAMILY, false);
            });

            if (defaultFamilyName != null) {
                Dus.Trace2($"Setting family {defaultFamilyName} as the default family.");
                // The children are fetched again after the clearing loop, and the named family
                // must be among them, as the assertion requires.
                IResource defaultFamily = mediaFamiliesResource.GetAllChildResources().Find(res => res.GetStringAttribute((int)Attributes.RA_NAME) == defaultFamilyName);
                Dus.Assert(defaultFamily != null, "The default family should always be present");
                defaultFamily.SetBooleanAttribute((int)Attributes.WA_DEFAULT_MEDIA_FAMILY, true);
            }
        }

        private static void ReInitDefaultPrintMode(IResource printModesResource)
        {
            Dus.Trace2("Reinitializing default print mode in factory installed media family.");
            // The list must not be empty, because index 0 is used below. Example: modes P and Q
            // with Q as default leave P default and active, and Q no longer default. Q's active
            // flag stays as it was.
            List<IResource> printModesInFactoryInstalledFamily = printModesResource.GetAllChildResources();
            Dus.Assert(printModesInFactoryInstalledFamily.Count > 0, "Every factory installed media family should have at least one factory installed print mode");
            printModesInFactoryInstalledFamily.ForEach(p => {
                Dus.Trace2("Setting print mode to non default.");
                p.SetBooleanAttribute((int)Attributes.WA_DEFAULT_MEDIA_MODE, false);
            });

            Dus.Trace2("Setting first print mode of family to default.");
            printModesInFactoryInstalledFamily[0].SetBooleanAttribute((int)Attributes.WA_DEFAULT_MEDIA_MODE, true);
            printModesInFactoryInstalledFamily[0].SetBooleanAttribute((int)Attributes.WA_ACTIVE, true);
        }

        public void SetRestoreColorFactoryDefaultsAfterRestart(bool shouldRestoreColorFactoryDefaultsAfterRestart)
        {
            // Queued, so the flag changes after earlier queued writes.
            // ShouldRestoreColorFactoryDefaultsAfterRestart reads the stored value through the
            // same queue.
            activeObject.Schedule(()=> mCatSettingsResource.SetBooleanAttribute((int)Attributes.RW_RESTORE_CF_DEFAULTS, shouldRestoreColorFactoryDefaultsAfterRestart));
        }

        public bool ShouldRestoreColorFactoryDefaultsAfterRestart()
        {
            return activeObject.RunSynchronously(() => mCatSettingsResource.GetBooleanAttribute((int)Attributes.RW_RESTORE_CF_DEFAULTS));
        }

        private void InitPersistFamilies(Media defaultMedia)
        {
            CreateFamilyForDefaultMedia(defaultMedia);
        }

        /// <summary>
        /// Brings a loaded family in line with the internal details and reports whether anything
        /// changed, so GetMediaFamilies rewrites only the families that needed it. Existing details
        /// are corrected in place. Details the family lacks are then added, and finally every print
        /// mode's parameter list is rebuilt from the print-mode scope details. The family must have
        /// at least one print mode.
        /// </summary>
        private bool CheckAndCorrectParametersOfMediaFamily(MediaFamilyDescriptor mediaFamily)
        {
            var existingParameterDetailsIncompliant = MakeExistingParameterDetailsCompliant(mediaFamily);
            // Only the first print mode's parameters restrict the added details. Values in the
            // other print modes are not consulted.
            var parametersForMissingDetails = mediaFamily.Printmodes[0].Parameters;
            // The query is deferred, so it is evaluated by Any below and again when AddRange
            // consumes it.
            var missingParameterDetailsRestrictedByParameterValues =
                CreateListOfMissingParameterDetailsRestrictedByParameterValues(mediaFamily.ParameterDetails, parametersForMissingDetails);
            var missingParameterDetailsIncompliant = missingParameterDetailsRestrictedByParameterValues.Any();
            mediaFamily.ParameterDetails.AddRange(missingParameterDetailsRestrictedByParameterValues);
            var printModesChanged = AddCompliantParametersToPrintModes(mediaFamily, mediaFamily.ParameterDetails);

            // The non-short-circuit | only combines values that are already computed, so all three
            // steps have run. The result is true when any of them changed something.
            return existingParameterDetailsIncompliant | missingParameterDetailsIncompliant | printModesChanged;
        }

        /// <summary>
        /// For each print mode, builds one parameter per print-mode scope detail, in detail order,
        /// by a GroupJoin on Key with that print mode's parameters. Example: details [a,b] and
        /// parameters [b=3,x=1] give [copy for a from null, copy for b from 3]. The x parameter is
        /// dropped because it has no detail.
        /// </summary>
        private static bool AddCompliantParametersToPrintModes(MediaFamilyDescriptor mediaFamily, List<ParameterDetail> compliantParameterDetails)
        {
            var atLeastOnePrintmodeChanged = false;
            foreach (var printmode in mediaFamily.Printmodes) {
                var compliantPrintmodeParameters = compliantParameterDetails.Where(detail => detail.Scope == ScopeType.PrintMode)
                    .GroupJoin(
                        printmode.Parameters,
                        detail => detail.Key,
                        parameter => parameter.Key,
                        (parameterDetail, parameters) => new { detail=parameterDetail, parameters }
                    )
                    .SelectMany(p => p.parameters.DefaultIfEmpty(), (p, parameter) => p.detail.CreateCompliantParameterCopy(parameter))
                    .ToList();
                // SequenceEqual compares element by element with Parameter's equality, so a change
                // of order alone also counts as a change and replaces the list.
                if (!printmode.Parameters.SequenceEqual(compliantPrintmodeParameters)) {
                    printmode.Parameters = compliantPrintmodeParameters;
                    atLeastOnePrintmodeChanged = true;
                }
            }

            return atLeastOnePrintmodeChanged;
        }

        private IEnumerable<ParameterDetail> CreateListOfMissingParameterDetailsRestrictedByParameterValues(IEnumerable<ParameterDetail> existingParameterDetails, IEnumerable<Parameter> parametersForMissingDetails)
        {
            // Takes each system detail whose key is absent from the family's details and pairs it
            // with the parameters that share its key. Example: existing keys {a}, system keys
            // {a,b,c} and parameters [c=7] give a copy of b restricted by null and a copy of c
            // restricted by 7. Several matches for one key produce one copy each.
            return allInternalParameterDetails.Values.Where(systemDetail => existingParameterDetails.All(p => p.Key != systemDetail.ParameterDetail.Key))
                .GroupJoin(
                    parametersForMissingDetails,
                    systemDetail => systemDetail.ParameterDetail.Key,
                    parameter => parameter.Key,
                    (systemDetail, missingParameters) => new { systemDetail, missingParameters }
                )
                .SelectMany(p => p.missingParameters.DefaultIfEmpty(), (p,missingParameter) => p.systemDetail.ParameterDetail.CopyRestrictedByParameter(missingParameter));
        }

        private bool MakeExistingParameterDetailsCompliant(MediaFamilyDescriptor mediaFamily)
        {
            var atLeastOneDetailIncompliant = false;
            // An index loop lets an entry be replaced inside the list. Details whose key has no
            // system detail are left untouched.
            for (var i = 0; i < mediaFamily.ParameterDetails.Count; i++) {
                if (allInternalParameterDetails.ContainsKey(mediaFamily.ParameterDetails[i].Key)) {
                    var systemDetail = allInternalParameterDetails[mediaFamily.ParameterDetails[i].Key];
                    var correctedDetail = mediaFamily.ParameterDetails[i].CopyCompliantToOther(systemDetail.ParameterDetail);
                    // A detail counts as incompliant only when its compliant copy differs under
                    // Equals, so an already compliant family reports false.
                    if (!correctedDetail.Equals(mediaFamily.ParameterDetails[i])) {
                        mediaFamily.ParameterDetails[i] = correctedDetail;
                        atLeastOneDetailIncompliant = true;
                    }
                }
            }
            return atLeastOneDetailIncompliant;
        }

        private void CreateFamilyForDefaultMedia(Media defaultMedia)
        {
            // Does nothing unless the default media names a family. The ?. operator also covers a
            // null ProductSpecificParameters.
            if (defaultMedia.ProductSpecificParameters?.MediaFamily != null) {
                Dus.Trace3("Setting default family details and printmode parameters");
                string familyName = defaultMedia.ProductSpecificParameters.MediaFamily;
                Dus.Trace3("Product default media has media family: " + familyName);

                // Find returns null when no stored family has this name, and that null is passed
                // on unchanged.
                IResource familyResource = mediaFamiliesResource.GetAllChildResources().Find(res => res.GetStringAttribute((int)Attributes.RA_NAME) == familyName);
                InitPersistDefaultFamilyDetailsAndDefaultPrintmodeParams(familyResource);
            } else {
                Dus.Trace1("Product has no media family");
            }
        }

        private void InitPersistDefaultFamilyDetailsAndDefaultPrintmodeParams(IResource familyResource)
        {
            // Details are stored first because the default print mode's parameters are built from
            // the returned list.
            var parameterDetails = StorePrintmodeParameterDetails(familyResource);
            StoreDefaultPrintmodeForParameterDetails(familyResource, parameterDetails);
        }

        /// <summary>
        /// Builds a complete new detail list in a detached resource, one child per print-mode
        /// internal detail, then swaps it for the family's old list in a single
        /// ReplaceChildResource. Everything in the old list is discarded, including details not in
        /// the print-mode table. The returned list holds the same details in the same order.
        /// </summary>
        private List<ParameterDetail> StorePrintmodeParameterDetails(IResource familyResource)
        {
            IResource oldParameterDetails = familyResource.GetChildResource((int)Resources.RES_PARAMETER_DETAIL_LIST);
            IResource serverSidePrintmodeParameterDetails = persistSession.CreateResource((int)Resources.RES_PARAMETER_DETAIL_LIST, ListResourceProperties, out var success);
            Dus.Assert(success);
            var printModeParameterDetails = new List<ParameterDetail>();
            foreach (ParameterDetail pd in printModeInternalParameterDetails.Select(kvp => kvp.Value.ParameterDetail)) {
                Dus.Trace3("Key: " + pd.Key);
                Dus.Assert(pd.Scope == ScopeType.PrintMode, $"Method should only be called with the print mode parameter details.");
                Dus.Trace3("ParameterDetail is for default printmode");
                IResource parameterDetailsResource = serverSidePrintmodeParameterDetails.CreateChildResource((int)Resources.RES_PARAMETER_DETAIL, SingleResourceProperties, out success);
                Dus.Assert(success, "Could not create resource");

                printModeParameterDetails.Add(pd);

                StoreParameterDetailResource(parameterDetailsResource, pd);
            }

            familyResource.ReplaceChildResource(oldParameterDetails, serverSidePrintmodeParameterDetails);
            return printModeParameterDetails;
        }

        private void StoreDefaultPrintmodeForParameterDetails(IResource familyResource, List<ParameterDetail> pds)
        {
            // The default print mode is the first child whose WA_DEFAULT_MEDIA_MODE is true, and
            // the family must have one.
            IResource defaultPrintModeResource = familyResource.GetChildResource((int)Resources.RES_MEDIA_PRINT_MODE_LIST).GetAllChildResources()
                .Find(res => res.GetBooleanAttribute((int)Attributes.WA_DEFAULT_MEDIA_MODE));
            IResource oldParameters = defaultPrintModeResource.GetChildResource((int)Resources.RES_MEDIA_PARAMETER_LIST);
            IResource serverSideParameters = persistSession.CreateResource((int)Resources.RES_MEDIA_PARAMETER_LIST, ListResourceProperties, out var success);

            List<Parameter> newparameters = new List<Parameter>();
            // Each detail becomes a parameter that holds the detail's default value and is marked
            // as defined.
            pds.ForEach(pd => {
                Dus.Trace3("Key: " + pd.Key);
                Dus.Trace3("Key is for default printmode");
                var p = new Parameter {
                    Key = pd.Key,
                    Value = pd.Defaultvalue,
                    IsDefined = true
                };
                newparameters.Add(p);
            });

            // The target list is new and empty, so every key is created. A repeated key would
            // update the entry created for it earlier. StoreParametersResource returns true
            // whenever it returns at all.
            success = StoreParametersResource(serverSideParameters, newparameters);
            if (!success) {
                Dus.Fatal("Parameters store failed");
            }

            // The swap comes last, so the print mode keeps its old parameter list until the new
            // one is fully stored.
            success = defaultPrintModeResource.ReplaceChildResource(oldParameters, serverSideParameters);
            if (!success) {
                Dus.Fatal("Parameters resource update failed");
            }
        }

        public List<Media> GetMedia()
        {
            // Runs on the active object and waits for the result. Loading can also rewrite stored
            // parameter lists; see LoadMediaParameters.
            return activeObject.RunSynchronously(() => GetMedia(currentMediaCatalogueResource));
        }

        public List<MediaFamilyDescriptor> GetMediaFamilies()
        {
            return activeObject.RunSynchronously(() => {
                var result = new List<MediaFamilyDescriptor>();
                Dus.Trace2("Parsing media families");
                mediaFamiliesResource.GetAllChildResources().ForEach(res => {
                    Dus.Assert(res.GetResourceId() == (int)Resources.RES_MEDIA_FAMILY, "Invalid resource item");
                    LoadMediaFamilyResource(out MediaFamilyDescriptor mfd, res);

                    // Correction runs only on the first call. EditMediaFamily is queued from
                    // inside this synchronous job, so the corrected family is written after this
                    // read completes, while the returned list already holds the corrected
                    // descriptor.
                    if (!mediaFamiliesCheckedAndCorrected && CheckAndCorrectParametersOfMediaFamily(mfd)) {
                        EditMediaFamily(mfd);
                    }

                    result.Add(mfd);
                });
                // Set only after the whole list has been processed, so later calls return stored
                // data without correcting it.
                mediaFamiliesCheckedAndCorrected = true;
                return result;
            });
        }

        public List<Media> GetFactoryDefaultMedia()
        {
            return activeObject.RunSynchronously(() => GetMedia(factoryDefaultCatalogueResource));
        }

        public List<MediaFormat> GetPaperFormats()
        {
            return activeObject.RunSynchronously(() => {
                var result = new List<MediaFormat>();
                Dus.Trace1("mpaperFormatListResource is null: " + (paperFormatListResource == null).ToString());
                paperFormatListResource.GetAllChildResources().ForEach(res => {
                    Dus.Assert(res.GetResourceId() == (int)Resources.RES_PAPER_FORMAT, "Invalid resource item");
                    // Either name may be missing, but not both. Each field falls back to the other
                    // name: a format with only RA_NAME "X" reports "X" as both Name and
                    // ImperialName.
                    bool hasName = res.HasAttribute((int)Attributes.RA_NAME);
                    bool hasImperialName = res.HasAttribute((int)Attributes.RA_IIMPERIAL_NAME);
                    Dus.Assert(hasName || hasImperialName, "Name not specified");
                    // The stored integer is cast to the enum and then looked up in
                    // formatIdConverter.
                    var paperFormatEnumValue = (RemPaperFormatEnum)res.GetIntAttribute((int)Attributes.RA_REMPAPI_PAPER_FORMAT);
                    Dus.Assert(formatIdConverter.ContainsKey(paperFormatEnumValue), $"Unknown format: {paperFormatEnumValue}");
                    // Sizes are read as stored integers. RegionList always starts empty because no
                    // regions are read from the tree.
                    result.Add(new MediaFormat {
                        Id = formatIdConverter[paperFormatEnumValue],
                        Name = hasName ? res.GetStringAttribute((int)Attributes.RA_NAME) : res.GetStringAttribute((int)Attributes.RA_IIMPERIAL_NAME),
                        ImperialName = hasImperialName ? res.GetStringAttribute((int)Attributes.RA_IIMPERIAL_NAME) : res.GetStringAttribute((int)Attributes.RA_NAME),
                        Length = res.GetIntAttribute((int)Attributes.RA_LENGTH),
                        Width = res.GetIntAttribute((int)Attributes.RA_WIDTH),
                        RegionList = new List<Region>()
                    });
                });
                return result;
            });
        }

        public List<SpecialMediaId> GetAllSpecialMediaIds()
        {
            return activeObject.RunSynchronously(() => {
                var result = new List<SpecialMediaId>();
                specialMediaListResource.GetAllChildResources().ForEach(res => {
                    Dus.Assert(res.GetResourceId() == (int)Resources.RES_SPECIAL_MEDIA_ITEM, "Invalid resource item");
                    // The stored type strings are parsed back with Enum.Parse. SetSpecialMedia
                    // writes them with id.ToString(), so the two round-trip. A string that is not
                    // a SpecialMediaId name makes Enum.Parse throw.
                    result.Add((SpecialMediaId)Enum.Parse(typeof(SpecialMediaId), res.GetStringAttribute((int)Attributes.RA_SPECIAL_MEDIA_TYPE)));
                });
                return result;
            });
        }

        public Media GetSpecialMedia(SpecialMediaId id)
        {
            return activeObject.RunSynchronously(() => {
                // Finds the item whose RA_SPECIAL_MEDIA_TYPE equals id.ToString(). The media
                // itself is the RES_MEDIA_ITEM child below it.
                IResource mediaResource = specialMediaListResource.GetChildResourceByAttributeValue((int)Attributes.RA_SPECIAL_MEDIA_TYPE, id.ToString(), out var success);
                Dus.Assert(success, "Could not find special media: " + id);
                Dus.Assert(mediaResource.GetResourceId() == (int)Resources.RES_SPECIAL_MEDIA_ITEM, "Invalid resource item");

                IResource subResource = mediaResource.GetChildResource((int)Resources.RES_MEDIA_ITEM);
                Media result = new Media();
                // The returned Media has no Id set, because LoadSpecialMedia reads only the three
                // parameter lists.
                LoadSpecialMedia(result, subResource);
                return result;
            });
        }
        
        public void SetSpecialMedia(SpecialMediaId id, Media media)
        {
            activeObject.Schedule(() => {
                // The whole new item, type attribute and media child, is built detached first. It
                // then replaces the existing item of that type or is appended, so repeated calls
                // for one type replace it rather than add another.
                IResource specialMediaRes = persistSession.CreateResource((int)Resources.RES_SPECIAL_MEDIA_ITEM, SingleResourceProperties, out var success);
                Dus.Assert(success, "Failed to create RES_SPECIAL_MEDIA_ITEM");
                Dus.Assert(specialMediaRes.CreateAttribute(CreateReadOnlyAi((int)Attributes.RA_SPECIAL_MEDIA_TYPE, 0, id.ToString())));

                IResource mediaResource = CreateChildSingleResource(specialMediaRes, Resources.RES_MEDIA_ITEM);

                StoreMediaResource(mediaResource, media);
                IResource currentMediaResource = specialMediaListResource.GetChildResourceByAttributeValue((int)Attributes.RA_SPECIAL_MEDIA_TYPE, id.ToString(), out success);
                Dus.Trace3(id + " " + media);
                if (success) {
                    Dus.Assert(specialMediaListResource.ReplaceChildResource(currentMediaResource, specialMediaRes), "Could not replace SpecialMediaItem");
                } else {
                    Dus.Assert(specialMediaListResource.AddChildResource(specialMediaRes), "Could not add SpecialMediaItem");
                }
            });
        }

        public void UpdateMedia(int id, Media media)
        {
            activeObject.Schedule(() => {
                // Builds the replacement first, then swaps it for the item whose RA_MEDIA_ID
                // equals id. That id must already be in the catalogue.
                IResource mediaResource = CreateMediaResource(id, media);
                IResource currentMediaResource = currentMediaCatalogueResource.GetChildResourceByAttributeValue((int)Attributes.RA_MEDIA_ID, id.ToString(), out var success);
                Dus.Assert(success,"Could not find RES_MEDIA_ITEM");

                currentMediaCatalogueResource.ReplaceChildResource(currentMediaResource, mediaResource);
            });
        }

        public void AddMedia(int id, Media media)
        {
            // Appends without checking for an existing item with the same id, so two calls with
            // one id leave two items. UpdateMedia and RemoveMedia then act on whichever one the
            // lookup finds.
            activeObject.Schedule(()=> {
                IResource mediaResource = CreateMediaResource(id, media);
                currentMediaCatalogueResource.AddChildResource(mediaResource);
            });
        }
        
        /// <summary>
        /// Returns a detached item whose read-only RA_MEDIA_ID holds the decimal string of id, with
        /// the three parameter lists below it. The caller attaches it.
        /// </summary>
        private IResource CreateMediaResource(int id, Media media)
        {
            IResource mediaRes = persistSession.CreateResource((int)Resources.RES_MEDIA_ITEM, SingleResourceProperties, out var success);
            Dus.Assert(success, "Failed to create RES_MEDIA_ITEM");
            Dus.Assert(mediaRes.CreateAttribute(CreateReadOnlyAi((int)Attributes.RA_MEDIA_ID,0, id.ToString())));

            StoreMediaResource(mediaRes, media);
            Dus.Trace2(media.ToString());
            return mediaRes;
        }

        public void AddMediaPrintMode(int fid, MediaPrintModeDescriptor mpd)
        {
            activeObject.Schedule(() => {
                // Families and print modes are both keyed by RA_MEDIA_ID. The family is found by
                // fid, and the new print mode is appended to its print mode list.
                IResource mediaPrintModeRes = persistSession.CreateResource((int)Resources.RES_MEDIA_PRINT_MODE_ITEM, SingleResourceProperties, out var success);
                Dus.Assert(success, "Failed to create RES_PRINT_MODE_ITEM");
                StoreMediaPrintModeResource(mediaPrintModeRes, mpd);
                IResource mediaFamily = mediaFamiliesResource.GetChildResourceByAttributeValue((int)Attributes.RA_MEDIA_ID, fid.ToString(), out success);
                Dus.Assert(success);
                mediaFamily.GetChildResource((int)Resources.RES_MEDIA_PRINT_MODE_LIST)
                .AddChildResource(mediaPrintModeRes);
            });
        }

        public void EditMediaPrintMode(int familyId, MediaPrintModeDescriptor mpd)
        {
            activeObject.Schedule(() => {
                Dus.Trace3("");
                // The whole print mode is replaced, parameters included. mpd.Id selects which
                // print mode inside family familyId is swapped.
                IResource mediaPrintModeRes = persistSession.CreateResource((int)Resources.RES_MEDIA_PRINT_MODE_ITEM, SingleResourceProperties, out var success);
                Dus.Assert(success, "Failed to create RES_PRINT_MODE_ITEM");
                StoreMediaPrintModeResource(mediaPrintModeRes, mpd);
                IResource mediaFamily = mediaFamiliesResource.GetChildResourceByAttributeValue((int)Attributes.RA_MEDIA_ID, familyId.ToString(), out success);
                Dus.Assert(success);
                IResource printmodeList = mediaFamily.GetChildResource((int)Resources.RES_MEDIA_PRINT_MODE_LIST);
                IResource mpResource = printmodeList.GetChildResourceByAttributeValue((int)Attributes.RA_MEDIA_ID, mpd.Id.ToString(), out success);
                Dus.Assert(success);

                printmodeList.ReplaceChildResource(mpResource, mediaPrintModeRes);
            });
        }

        public void DeleteMediaPrintModes(int familyId, List<int> pmids)
        {
            activeObject.Schedule(() => {
                Dus.Trace3("");
                IResource mediaFamily = mediaFamiliesResource.GetChildResourceByAttributeValue((int)Attributes.RA_MEDIA_ID, familyId.ToString(), out var success);
                Dus.Assert(success);
                var printmodes = mediaFamily.GetChildResource((int)Resources.RES_MEDIA_PRINT_MODE_LIST);
                // Every id must exist in the family's print mode list. They are removed one at a
                // time in list order, and the found flag is checked after each removal.
                pmids.ForEach(id => {
                    printmodes.RemoveChildResource(printmodes.GetChildResourceByAttributeValue((int)Attributes.RA_MEDIA_ID, id.ToString(), out success));
                    Dus.Assert(success);
                });
            });
        }

        public void AddMediaFamily(MediaFamilyDescriptor mfi)
        {
            activeObject.Schedule(()=> {
                Dus.Trace3("Schedule persisting family: " + mfi.Name);
                // The creation flag is discarded. The family is fully built with its details and
                // print modes before it is appended.
                IResource familyRes = persistSession.CreateResource((int)Resources.RES_MEDIA_FAMILY, SingleResourceProperties, out _);
                StoreMediaFamilyResource(familyRes, mfi);
                mediaFamiliesResource.AddChildResource(familyRes);
            });
        }

        public void EditMediaFamily(MediaFamilyDescriptor mfi)
        {
            activeObject.Schedule(() => {
                Dus.Trace3("");
                // The family is replaced as a whole, details and print modes included, so the
                // stored family ends up with exactly the print modes in mfi.
                IResource familyRes = persistSession.CreateResource((int)Resources.RES_MEDIA_FAMILY, SingleResourceProperties, out _);
                StoreMediaFamilyResource(familyRes, mfi);
                IResource oldfamilyRes = mediaFamiliesResource.GetChildResourceByAttributeValue((int)Attributes.RA_MEDIA_ID, mfi.Id.ToString(), out var success);
                Dus.Assert(success, $"Failed to locate family with id {mfi.Id}");
                mediaFamiliesResource.ReplaceChildResource(oldfamilyRes, familyRes);
            });
        }

        /// <summary>
        /// Each DeleteMediaFamily queues its own work, in call order.
        /// </summary>
        public void DeleteMediaFamilies(List<int> fids)
        {
            fids.ForEach(DeleteMediaFamily);
        }

        public void DeleteMediaFamily(int fid)
        {
            activeObject.Schedule(()=> {
                // The family whose RA_MEDIA_ID equals fid must exist, as the assertion requires.
                mediaFamiliesResource.RemoveChildResource(mediaFamiliesResource.GetChildResourceByAttributeValue((int)Attributes.RA_MEDIA_ID, fid.ToString(), out var success));
                Dus.Assert(success, $"Failed to find family with id {fid}");
            });
        }

        private void DeleteAllMediaFamilies()
        {
            // Used by RestoreColorConfiguration. Queued like the other writes, so it stays ordered
            // before the families that are added afterwards.
            activeObject.Schedule(() => { mediaFamiliesResource.RemoveAllChildResources(); });
        }

        public void RemoveMedia(int id)
        {
            activeObject.Schedule(() => {
                Dus.Trace3("Id=" + id);
                // Removes by RA_MEDIA_ID value. Unlike UpdateMedia, it does not check that the id
                // was found.
                currentMediaCatalogueResource.RemoveChildResourceByAttributeValue((int)Attributes.RA_MEDIA_ID, id.ToString());
            });
        }

        public void Clear()
        {
            // Empties only the current catalogue. Families, special media and the factory list are
            // left as they are.
            activeObject.Schedule(() =>  { currentMediaCatalogueResource.RemoveAllChildResources();});
        }

        private List<Media> GetMedia(IResource catalog)
        {
            List<Media> result = new List<Media>();
            // Each child becomes a Media. LoadMedia may remove or add stored parameters along the
            // way, so a read can change the catalogue's parameter lists.
            catalog.GetAllChildResources().ForEach(res => {
                Dus.Assert(res.GetResourceId() == (int)Resources.RES_MEDIA_ITEM, "Invalid resource item");
                Media media = new Media();
                LoadMedia(media, res);
                result.Add(media);
            });
            return result;
        }

        private void StoreFamilyParameterDetailsResource(IResource dst_pds, List<ParameterDetail> src_pds)
        {
            foreach (var pd in src_pds) {
                // One detail child per descriptor detail, in list order, each laid out by
                // StoreParameterDetailResource.
                var pdr = dst_pds.CreateChildResource((int)Resources.RES_PARAMETER_DETAIL, SingleResourceProperties, out var success);
                Dus.Assert(success, "Failed to create RES_PARAMETER_DETAIL");
                StoreParameterDetailResource(pdr, pd);
            }
        }

        /// <summary>
        /// Writes RA_KEY, then enum values as a RES_LIST_VALUES list or integer range bounds as
        /// strings depending on ParameterType. It then writes editable, licensed and visible as REM
        /// bool strings, and the default value as RA_VALUE. Other types get only the common
        /// attributes. The step size is not stored; LoadParameterDetails takes it from the internal
        /// detail.
        /// </summary>
        private void StoreParameterDetailResource(IResource pdr, ParameterDetail pd)
        {
            if (!pdr.CreateAttribute(CreateReadOnlyAi((int)Attributes.RA_KEY, 0, pd.Key))) {
                Dus.Fatal("");
            }

            switch (pd.ParameterType) {
                case ParameterType.Enum:
                    if (pd.HasEnumValues) {
                        var list = pdr.CreateChildResource((int)Resources.RES_LIST_VALUES, ListResourceProperties, out var success);
                        Dus.Assert(success, "Failed to create RES_LIST_VALUES");
                        foreach (string e in pd.EnumValues) {
                            if (!list.CreateChildResource((int)Resources.RES_VALUE, SingleResourceProperties, out success).CreateAttribute(CreateReadOnlyAi((int)Attributes.RA_VALUE, 0, e))) {
                                Dus.Fatal("");
                            }
                        }
                    }
                    break;
                case ParameterType.Integer:
                    if (pd.HasRange) {
                        if (!pdr.CreateAttribute(CreateReadOnlyAi((int)Attributes.RA_MIN_RANGE, 0, pd.Range.Min.ToString()))) {
                            Dus.Fatal("");
                        }

                        if (!pdr.CreateAttribute(CreateReadOnlyAi((int)Attributes.RA_MAX_RANGE, 0, pd.Range.Max.ToString()))) {
                            Dus.Fatal("");
                        }
                    }
                    break;
            }

            if (!pdr.CreateAttribute(CreateReadOnlyAi((int)Attributes.RA_EDITABLE, 0, ToRemString(pd.Editable)))) {
                Dus.Fatal("");
            }

            if (!pdr.CreateAttribute(CreateReadOnlyAi((int)Attributes.RA_LICENSED, 0, ToRemString(pd.Licensed)))) {
                Dus.Fatal("");
            }

            if (!pdr.CreateAttribute(CreateReadOnlyAi((int)Attributes.RA_VISIBLE, 0, ToRemString(pd.Visible)))) {
                Dus.Fatal("");
            }

            if (!pdr.CreateAttribute(CreateReadOnlyAi((int)Attributes.RA_VALUE, 0, pd.Defaultvalue))) {
                Dus.Fatal("");
            }
        }

        /// <summary>
        /// Upserts by RA_KEY. A missing key gets a new parameter child with key and value; an
        /// existing one has both attributes overwritten. Failures end in Dus.Fatal, so the method
        /// returns true whenever it returns.
        /// </summary>
        private bool StoreParametersResource(IResource paramsr, List<Parameter> pms)
        {
            foreach (Parameter p in pms) {
                IResource pr = paramsr.GetChildResourceByAttributeValue((int)Attributes.RA_KEY, p.Key, out var pExists);
                if (!pExists) {
                    Dus.Trace3("Parameter did not exist, added.");
                    // Resource does not exist: Create new parameter.
                    pr = paramsr.CreateChildResource((int)Resources.RES_PARAMETER, SingleResourceProperties, out var success);
                    if (!success) {
                        Dus.Fatal("");
                    }

                    if (!pr.CreateAttribute(CreateReadOnlyAi((int)Attributes.RA_KEY, 0, p.Key))) {
                        Dus.Fatal("");
                    }

                    if (!pr.CreateAttribute(CreateReadOnlyAi((int)Attributes.RA_VALUE, 0, p.Value))) {
                        Dus.Fatal("");
                    }
                } else {
                    Dus.Trace3("Parameter existed, updated.");
                    // Resource exist: Update parameter
                    if (!pr.SetStringAttribute((int)Attributes.RA_KEY, p.Key)) {
                        Dus.Fatal("");
                    }

                    if (!pr.SetStringAttribute((int)Attributes.RA_VALUE, p.Value)) {
                        Dus.Fatal("");
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Id, name, description and the factory flag are read-only. The default-family flag is
        /// read-write, matching the later SetBooleanAttribute calls in ReInitDefaultFamily. The
        /// details and print modes follow as two child lists, in descriptor order.
        /// </summary>
        private void StoreMediaFamilyResource(IResource dst, MediaFamilyDescriptor mfi)
        {
            Dus.Trace3("");
            if (!dst.CreateAttribute(CreateReadOnlyAi((int)Attributes.RA_MEDIA_ID, 0, mfi.Id.ToString()))) {
                Dus.Fatal("");
            }

            if (!dst.CreateAttribute(CreateReadOnlyAi((int)Attributes.RA_NAME, 0, mfi.Name))) {
                Dus.Fatal("");
            }

            if (!dst.CreateAttribute(CreateReadOnlyAi((int)Attributes.RA_DESCRIPTION, 0, mfi.Description))) {
                Dus.Fatal("");
            }

            if (!dst.CreateAttribute(CreateReadOnlyAi((int)Attributes.RA_FACTORY_INSTALLED, 0, ToRemString(mfi.FactoryInstalled)))) {
                Dus.Fatal("");
            }

            if (!dst.CreateAttribute(CreateReadWriteAi((int)Attributes.WA_DEFAULT_MEDIA_FAMILY, 0, ToRemString(mfi.DefaultMediaFamily)))) {
                Dus.Fatal("");
            }

            IResource pds = dst.CreateChildResource((int)Resources.RES_PARAMETER_DETAIL_LIST, ListResourceProperties, out var success);
            Dus.Assert(success);
            StoreFamilyParameterDetailsResource(pds, mfi.ParameterDetails);

            IResource pms = dst.CreateChildResource((int)Resources.RES_MEDIA_PRINT_MODE_LIST, ListResourceProperties, out success);
            Dus.Assert(success);

            foreach (MediaPrintModeDescriptor pmi in mfi.Printmodes) {
                IResource pr = pms.CreateChildResource((int)Resources.RES_MEDIA_PRINT_MODE_ITEM, SingleResourceProperties, out success);
                Dus.Assert(success);
                success = StoreMediaPrintModeResource(pr, pmi);
                Dus.Assert(success);
            }
        }

        /// <summary>
        /// Boolean attributes are stored as the decimal string of the RemBoolEnum member's integer
        /// value.
        /// </summary>
        private static string ToRemString(bool theBool)
        {
            return Convert.ToString((int)ToRemBoolEnum(theBool));
        }

        private static RemBoolEnum ToRemBoolEnum(bool theBool)
        {
            return theBool ? RemBoolEnum.REMBOOL_TRUE : RemBoolEnum.REMBOOL_FALSE;
        }

        /// <summary>
        /// The print mode flags are written as literal 1 or 0 strings rather than through
        /// ToRemString. The default and active flags are read-write, matching
        /// ReInitDefaultPrintMode, which changes them in place.
        /// </summary>
        private bool StoreMediaPrintModeResource(IResource mpir, MediaPrintModeDescriptor mpi)
        {
            if (!mpir.CreateAttribute(CreateReadOnlyAi((int)Attributes.RA_MEDIA_ID, 0, mpi.Id.ToString()))) {
                Dus.Fatal("");
            }

            if (!mpir.CreateAttribute(CreateReadOnlyAi((int)Attributes.RA_NAME, 0, mpi.Name))) {
                Dus.Fatal("");
            }

            if (!mpir.CreateAttribute(CreateReadOnlyAi((int)Attributes.RA_DESCRIPTION, 0, mpi.Description))) {
                Dus.Fatal("");
            }

            if (!mpir.CreateAttribute(CreateReadOnlyAi((int)Attributes.RA_FACTORY_INSTALLED, 0, Convert.ToString(mpi.FactoryInstalled ? 1 : 0)))) {
                Dus.Fatal("");
            }

            if (!mpir.CreateAttribute(CreateReadWriteAi((int)Attributes.WA_DEFAULT_MEDIA_MODE, 0, Convert.ToString(mpi.DefaultPrintMode ? 1 : 0)))) {
                Dus.Fatal("");
            }

            if (!mpir.CreateAttribute(CreateReadWriteAi((int)Attributes.WA_ACTIVE, 0, Convert.ToString(mpi.Enabled ? 1 : 0)))) {
                Dus.Fatal("");
            }

            // A fresh parameter list is created for every print mode, so each of its parameters is
            // newly created by StoreParametersResource.
            IResource pr = mpir.CreateChildResource((int)Resources.RES_MEDIA_PARAMETER_LIST, ListResourceProperties, out var success);
            Dus.Assert(success, "Failed to get/create RES_LIST_MEDIA_PARAMETERS");

            // Add parameters to print mode
            return StoreParametersResource(pr, mpi.Parameters);
        }

        /// <summary>
        /// Creates three child lists in this fixed resource order. LoadMediaParameters reads the
        /// same three ids, each filtered by its own ParamType.
        /// </summary>
        private void StoreMediaResource(IResource dst, Media media)
        {
            IResource gpList = CreateChildListResource(dst, Resources.RES_GENERIC_PARAMETER_LIST);
            StoreDynamicParameterListResource(gpList, media.GenericParameters);

            IResource mpList = CreateChildListResource(dst, Resources.RES_MEDIA_PARAMETER_LIST);
            StoreDynamicParameterListResource(mpList, media.MediaParameters);

            IResource apList = CreateChildListResource(dst, Resources.RES_ADJUST_PARAMETER_LIST);
            StoreDynamicParameterListResource(apList, media.AdjustmentParameters);
        }

        private IResource CreateChildListResource(IResource parent, Resources id)
        {
            IResource child = parent.CreateChildResource((int)id, ListResourceProperties, out var success);
            Dus.Assert(success, "Failed to create child resource: " + id);
            return child;
        }

        private IResource CreateChildSingleResource(IResource parent, Resources id)
        {
            IResource child = parent.CreateChildResource((int)id, SingleResourceProperties, out var success);
            Dus.Assert(success, "Failed to create child resource: " + id);
            return child;
        }

        /// <summary>
        /// Appends one parameter per entry without removing duplicates. Duplicates by key are
        /// dropped later, when the list is loaded. Each parameter stores its key, its value and the
        /// defined flag.
        /// </summary>
        private void StoreDynamicParameterListResource(IResource res, List<Parameter> parameters)
        {
            parameters.ForEach(p => {
                IResource subRes = CreateChildSingleResource(res, Resources.RES_PARAMETER);
                CreateAttribute(subRes, Attributes.RA_KEY, p.Key);
                CreateAttribute(subRes, Attributes.RA_VALUE, p.Value);
                CreateAttribute(subRes, Attributes.RA_MEDMNGR_PARAM_DEFINED, ToRemString(p.IsDefined));
            });
        }

        private static void CreateAttribute(IResource parent, Attributes id, string value)
        {
            // Unlike CreateReadOnlyAi, this helper sets no Properties on the attribute.
            Dus.Assert(parent.CreateAttribute(new AttributeItem { Id = (int)id, ParentId = 0, Value = value }));
        }

        private void LoadMediaFamilyResource(out MediaFamilyDescriptor mfi, IResource mfir)
        {
            Dus.Trace3("");
            // The family's flags and id are read first. The details are then loaded, which deletes
            // obsolete stored details, and the print modes follow in stored order.
            bool factoryInstalled = mfir.GetBooleanAttribute((int)Attributes.RA_FACTORY_INSTALLED);
            int id = mfir.GetIntAttribute((int)Attributes.RA_MEDIA_ID);

            List<ParameterDetail> pdetails = new List<ParameterDetail>();
            LoadMediaFamilyParameterDetailsResource(pdetails, mfir);

            mfi = new MediaFamilyDescriptor {
                ParameterDetails = pdetails,
                Id = id,
                FactoryInstalled = factoryInstalled,
                Name = mfir.GetStringAttribute((int)Attributes.RA_NAME)
            };
            Dus.Trace3("Media family: " + mfi.Name);

            mfi.Description = mfir.GetStringAttribute((int)Attributes.RA_DESCRIPTION);
            mfi.DefaultMediaFamily = mfir.GetBooleanAttribute((int)Attributes.WA_DEFAULT_MEDIA_FAMILY);

            List<MediaPrintModeDescriptor> lpmi = new List<MediaPrintModeDescriptor>();
            LoadMediaFamilyPrintmodes(lpmi, mfir.GetChildResource((int)Resources.RES_MEDIA_PRINT_MODE_LIST));
            mfi.Printmodes = lpmi;
        }

        private void LoadMediaFamilyPrintmodes(ICollection<MediaPrintModeDescriptor> pml, IResource pmr)
        {
            Dus.Trace3("");
            foreach (IResource res in pmr.GetAllChildResources()) {
                MediaPrintModeDescriptor pmd = new MediaPrintModeDescriptor();
                LoadPrintModeInfo(pmd, res);
                pml.Add(pmd);
            }
        }

        private void LoadPrintModeInfo(MediaPrintModeDescriptor mpi, IResource resi)
        {
            Dus.Trace3("");

            mpi.Id = resi.GetIntAttribute((int)Attributes.RA_MEDIA_ID);
            mpi.Name = resi.GetStringAttribute((int)Attributes.RA_NAME);
            mpi.Description = resi.GetStringAttribute((int)Attributes.RA_DESCRIPTION);
            mpi.FactoryInstalled = resi.GetBooleanAttribute((int)Attributes.RA_FACTORY_INSTALLED);
            mpi.DefaultPrintMode = resi.GetBooleanAttribute((int)Attributes.WA_DEFAULT_MEDIA_MODE);
            mpi.Enabled = resi.GetBooleanAttribute((int)Attributes.WA_ACTIVE);
            // Print mode parameters are always reported as defined. Only media parameters carry a
            // stored defined flag.
            var parameters = new List<Parameter>();
            resi.GetChildResource((int)Resources.RES_MEDIA_PARAMETER_LIST).GetAllChildResources().ForEach(par => {
                parameters.Add(new Parameter {
                    Key = par.GetStringAttribute((int)Attributes.RA_KEY),
                    Value = par.GetStringAttribute((int)Attributes.RA_VALUE),
                    IsDefined = true
                });
            });
            mpi.Parameters = parameters;
        }

        private void LoadMediaFamilyParameterDetailsResource(ICollection<ParameterDetail> pdetails, IResource res)
        {
            IResource pdr = res.GetChildResource((int)Resources.RES_PARAMETER_DETAIL_LIST);
            LoadParameterDetails(pdetails, pdr);
        }

        /// <summary>
        /// Keeps only stored details whose key exists in allInternalParameterDetails, deleting the
        /// others from the store. Stored values supply the default value, the three flags, range
        /// bounds and enum values. Group, unit, scope, critical, type and step size always come
        /// from the internal detail.
        /// </summary>
        private void LoadParameterDetails(ICollection<ParameterDetail> pds, IResource res)
        {
            foreach (IResource childResource in res.GetAllChildResources()) {
                var key = childResource.GetStringAttribute((int)Attributes.RA_KEY);
                if (allInternalParameterDetails.ContainsKey(key)) {
                    ParameterDetail pd = new ParameterDetail {
                        Key = key,
                        Defaultvalue = childResource.GetStringAttribute((int)Attributes.RA_VALUE),
                        Editable = childResource.GetBooleanAttribute((int)Attributes.RA_EDITABLE),
                        Licensed = childResource.GetBooleanAttribute((int)Attributes.RA_LICENSED),
                        Visible = childResource.GetBooleanAttribute((int)Attributes.RA_VISIBLE),
                        Group = allInternalParameterDetails[key].ParameterDetail.Group,
                        Unit = allInternalParameterDetails[key].ParameterDetail.Unit,
                        Scope = allInternalParameterDetails[key].ParameterDetail.Scope,
                        Critical = allInternalParameterDetails[key].ParameterDetail.Critical,
                        ParameterType = allInternalParameterDetails[key].ParameterDetail.ParameterType
                    };

                    if (allInternalParameterDetails[pd.Key].ParameterDetail.HasRange) {
                        // A new Range is built so that overriding its bounds never alters the
                        // internal detail. Example: internal range 0..100 step 5, with stored min
                        // "10" and no stored max, gives 10..100 step 5. int.Parse throws on a
                        // bound that is not an integer.
                        pd.Range = new Range {
                            Min = allInternalParameterDetails[pd.Key].ParameterDetail.Range.Min,
                            Max = allInternalParameterDetails[pd.Key].ParameterDetail.Range.Max,
                            StepSize = allInternalParameterDetails[pd.Key].ParameterDetail.Range.StepSize
                        };

                        if (childResource.HasAttribute((int)Attributes.RA_MIN_RANGE)) {
                            pd.Range.Min = int.Parse(childResource.GetStringAttribute((int)Attributes.RA_MIN_RANGE));
                        }

                        if (childResource.HasAttribute((int)Attributes.RA_MAX_RANGE)) {
                            pd.Range.Max = int.Parse(childResource.GetStringAttribute((int)Attributes.RA_MAX_RANGE));
                        }
                    }

                    if (allInternalParameterDetails[pd.Key].ParameterDetail.HasEnumValues) {
                        // Starts from the internal list, which is shared by reference, and
                        // replaces it with the stored list when one exists.
                        pd.EnumValues = allInternalParameterDetails[pd.Key].ParameterDetail.EnumValues;
                        if (childResource.HasChildResource((int)Resources.RES_LIST_VALUES)) {
                            pd.EnumValues = childResource.GetChildResource((int)Resources.RES_LIST_VALUES).GetAllChildResources()
                                .Select(valueResource => valueResource.GetStringAttribute((int)Attributes.RA_VALUE)).ToList();
                        }
                    }

                    pds.Add(pd);
                } else {
                    // A key unknown to the internal table is deleted from the store, so the next
                    // load no longer meets it.
                    Dus.Assert(res.RemoveChildResource(childResource), $"Couldn't remove obsolete parameter detail: {key}");
                    Dus.Trace2($"Removed obsolete parameter detail: {key}");
                }
            }

            Dus.Trace3("#parameterdetails: " + pds.Count);
        }

        private void LoadMedia(Media media, IResource res)
        {
            Dus.Trace3("");
            media.Id = res.GetIntAttribute((int)Attributes.RA_MEDIA_ID);
            LoadMediaParameters(media, res);
        }

        private void LoadMediaParameters(Media media, IResource res)
        {
            media.GenericParameters = LoadMediaParameters(res, Resources.RES_GENERIC_PARAMETER_LIST, ParamType.Generic);
            media.MediaParameters = LoadMediaParameters(res, Resources.RES_MEDIA_PARAMETER_LIST, ParamType.Media);
            media.AdjustmentParameters = LoadMediaParameters(res, Resources.RES_ADJUST_PARAMETER_LIST, ParamType.Adjust);
        }

        private void LoadSpecialMedia(Media media, IResource res)
        {
            Dus.Trace3("");
            LoadMediaParameters(media, res);
        }
      
        /// <summary>
        /// Builds one ParamType's parameter list from one stored list and repairs the store along
        /// the way. Kept parameters come first, in stored order; missing internal ones follow in
        /// table order, with their default values. Each missing one is written back to the store.
        /// </summary>
        private List<Parameter> LoadMediaParameters(IResource res, Resources id, ParamType paramType)
        {
            Dus.Trace3("");

            List<Parameter> parameters = new List<Parameter>();
            HashSet<string> addedKeys = new HashSet<string>();

            IResource paramList = res.GetChildResource((int)id);
            paramList.GetAllChildResources().ForEach(parameter => {
                var key = parameter.GetStringAttribute((int)Attributes.RA_KEY);
                Parameter param = new Parameter {
                    Key = key,
                    Value = parameter.GetStringAttribute((int)Attributes.RA_VALUE),
                    IsDefined = !mediaInternalParameterDetails.ContainsKey(key) || !mediaInternalParameterDetails[key].ParameterDetail.Critical || parameter.GetBooleanAttribute((int)Attributes.RA_MEDMNGR_PARAM_DEFINED)
                };

                // Tracing only; the key has no special handling.
                if (key == "media_family") {
                    Dus.Trace3("Media family from persist: " + param.Value + ", Defined = " + param.IsDefined);
                }

                // Only the first stored parameter with a known key of this ParamType is kept.
                // Unknown keys, keys of another type and later duplicates are deleted from the
                // store.
                if (mediaInternalParameterDetails.ContainsKey(key) && mediaInternalParameterDetails[key].ParamType == paramType && !addedKeys.Contains(key)) {
                    parameters.Add(param);
                    addedKeys.Add(key);
                    if (key == "media_family") {
                        Dus.Trace3("... added!");
                    }
                } else {
                    Dus.Assert(paramList.RemoveChildResource(parameter), "Couldn't remove obsolete parameter: " + param.Key);
                    Dus.Trace2("Removed obsolete parameter: " + param.Key);
                }
            });

            // Any internal detail of this ParamType not found in the store is appended both to the
            // result and to the store.
            foreach (KeyValuePair<string, InternalParameterDetail> kvp in mediaInternalParameterDetails) {
                if (kvp.Value.ParamType == paramType && !addedKeys.Contains(kvp.Key)) {
                    if (kvp.Key == "media_family") {
                        Dus.Trace3("media_family was not in set");
                    }

                    // A missing critical parameter is added with its default value but reported as
                    // not defined. A missing non-critical one is defined at once.
                    Parameter param = new Parameter {
                        Key = kvp.Key,
                        Value = kvp.Value.ParameterDetail.Defaultvalue,
                        IsDefined = !kvp.Value.ParameterDetail.Critical
                    };
                    parameters.Add(param);
                    addedKeys.Add(param.Key);

                    // Written with the same key, value and defined-flag attributes as
                    // StoreDynamicParameterListResource, so the next load keeps it instead of
                    // adding it again.
                    var pr = persistSession.CreateResource((int)Resources.RES_PARAMETER, new ResourceProperties {
                        Access = AccessType.READ_WRITE,
                        Backup = BackupType.STORE_NORMAL,
                        DynamicList = false,
                        Temporary = false
                    }, out var success);
                    Dus.Assert(success, "Failed to create resource: RES_PARAMETER");

                    CreateAttribute(pr, Attributes.RA_KEY, param.Key);
                    CreateAttribute(pr, Attributes.RA_VALUE, param.Value);
                    CreateAttribute(pr, Attributes.RA_MEDMNGR_PARAM_DEFINED, Convert.ToString(param.IsDefined ? 1 : 0));
                    Dus.Assert(paramList.AddChildResource(pr), "Couldn't add new parameter: " + param.Key);
                }
            }

            return parameters;
        }

        /// <summary>
        /// Every attribute built by these two helpers has parent 0. They differ only in their
        /// access properties.
        /// </summary>
        private static AttributeItem CreateReadOnlyAi(int id, int parent, string value)
        {
            return new AttributeItem { Id = id, ParentId = parent, Value = value, Properties = ReadOnlyAttributeProperties };
        }

        private static AttributeItem CreateReadWriteAi(int id, int parent, string value)
        {
            return new AttributeItem { Id = id, ParentId = parent, Value = value, Properties = ReadWriteAttributeProperties };
        }

        /// <summary>
        /// List resources are dynamic lists and single resources are not. Both kinds are
        /// read-write, stored with normal backup and not temporary.
        /// </summary>
        private static readonly ResourceProperties ListResourceProperties = new ResourceProperties {
            Access = AccessType.READ_WRITE,
            Backup = BackupType.STORE_NORMAL,
            DynamicList = true,
            Temporary = false
        };
        
        private static readonly ResourceProperties SingleResourceProperties = new ResourceProperties {
            Access = AccessType.READ_WRITE,
            Backup = BackupType.STORE_NORMAL,
            DynamicList = false,
            Temporary = false
        };

        /// <summary>
        /// Attributes are created without change notification, whether read-only or read-write.
        /// </summary>
        private static readonly AttributeProperties ReadOnlyAttributeProperties = new AttributeProperties {
            Access = AccessType.READ_ONLY,
            Backup = BackupType.STORE_NORMAL,
            Notification = false,
            Temporary = false
        };

        private static readonly AttributeProperties ReadWriteAttributeProperties = new AttributeProperties {
            Access = AccessType.READ_WRITE,
            Backup = BackupType.STORE_NORMAL,
            Notification = false,
            Temporary = false
        };
    }
}
