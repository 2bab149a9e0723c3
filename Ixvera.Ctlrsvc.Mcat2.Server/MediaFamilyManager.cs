/*
 * Keeps the media families in a name-keyed dictionary owned by an active object, and carries out
 * add, copy, edit, delete, default change and factory restore on it, keeping the persist store,
 * the print modes and CM sets on Colori, and listeners in step. Interface methods that touch the
 * dictionary run their work through activeObject.RunSynchronously, while internal methods expect
 * to run inside the active object already. Register fills the dictionary from persist without
 * notifying. Prepare then records the parameter details, marks in-use families and sends the first
 * "added" notification, and changed-for-all notifications stay silent until Prepare has run.
 * Family ids are derived from the largest existing id, and print mode ids come from the print mode
 * service over all families.
 */
using Ixvera.Ctlrsvc.Mcat2.Mcat2PersistData;
using Ixvera.Ctlrsvc.Mcat2.Services;
using Ixvera.Ctlrsvc.Mcat2.Utils;
using Ixvera.Ctlrsvc.MCat2.Exceptions;
using Ixvera.IFace.Colori;
using Ixvera.IFace.Mcat;
using Ixvera.Proglibs.AO;
using Ixvera.Proglibs.Dus;
using System;
using System.Collections.Generic;
using System.Linq;
using Halftone = System.String;
using ParamList = System.Collections.Generic.IEnumerable<Ixvera.IFace.Mcat.ParameterDetail>;
using ChangedMediaFamilies = System.Collections.Generic.List<Ixvera.IFace.Mcat.ChangedMediaFamily>;
using AddedMediaFamilies = System.Collections.Generic.List<Ixvera.IFace.Mcat.AddedMediaFamily>;
using MediaFamilyDescriptor = Ixvera.IFace.Mcat.MediaFamilyDescriptor;
using MediaPrintModeDescriptor = Ixvera.IFace.Mcat.MediaPrintModeDescriptor;

namespace Ixvera.Ctlrsvc.Mcat2
{
    /// <summary>
    /// Implements IMediaFamilyManager. The dictionary and the descriptors and print modes it
    /// reaches may only be read or changed inside activeObject.
    /// </summary>
    class MediaFamilyManager : IMediaFamilyManager
    {
        /// <summary>
        /// Every call in this class passes full as false, and passes the key list as it stands
        /// after the change, so removed names are gone and added or renamed ones are present.
        /// </summary>
        internal delegate void MediaFamiliesChangedCallback(string reason, MediaFamilyChanges changes, bool full, List<string> allMediaFamilyNames);
        /// <summary>
        /// Invoked only after a controller accepts new parameter details, with the family name and
        /// its details after the update.
        /// </summary>
        internal delegate void ParameterDetailsChangedCallback(string familyName, IEnumerable<ParameterDetail> parameterDetails);

        readonly IActiveObject activeObject;
        readonly List<Halftone> availableHalftones;
        readonly IMcat2Persist persist;
        readonly ICMSets cmSets;
        readonly IColorDefaults colorDefaults;
        readonly IConversionData conversionData;
        readonly PrintModeService printModeService;
        readonly IFunctionalLogging flog;
        /// <summary>
        /// Keyed by descriptor name. EditMediaFamily re-keys on rename, so key and name stay equal,
        /// and Dictionary.Add keeps names unique by throwing on a taken key.
        /// </summary>
        readonly IInner<Dictionary<string, MediaFamilyController>> mediaFamiliesByName; // protected by active object
        /// <summary>
        /// Null until Prepare runs. AddMediaFamily builds a new ParameterDetail from each entry for
        /// every family it creates.
        /// </summary>
        List<ParameterDetail> defaultParameterDetails;
        /// <summary>
        /// The Adjust-typed subset of the details given to Prepare.
        /// GetSystemLevelAdjustParameterDetails hands it out as is.
        /// </summary>
        List<ParameterDetail> adjustParameterDetails;
        /// <summary>
        /// Set at the end of Prepare. FireAllMediaFamiliesChanged sends nothing while it is false.
        /// </summary>
        bool isPrepareDone = false;
        readonly MediaFamiliesChangedCallback mediaFamiliesChangedCallback;
        readonly ParameterDetailsChangedCallback parameterDetailsChangedCallback;

        public MediaFamilyManager (IActiveObject activeObject, List<Halftone> availableHalftones,
                                    IMcat2Persist persist, ICMSets cmSets, IColorDefaults colorDefaults, IConversionData conversionData, PrintModeService printModeService, IFunctionalLogging flog,
                                    MediaFamiliesChangedCallback mediaFamiliesChangedCallback,
                                    ParameterDetailsChangedCallback parameterDetailsChangedCallback)
        {
            this.activeObject = activeObject;
            this.availableHalftones = availableHalftones;
            this.persist = persist;
            this.cmSets = cmSets;
            this.colorDefaults = colorDefaults;
            this.conversionData = conversionData;
            this.printModeService = printModeService;
            this.flog = flog;

            // The dictionary is wrapped by the active object and is reached through .Value.
            this.mediaFamiliesByName = activeObject.CreateInner<Dictionary<string, MediaFamilyController>>(new Dictionary<string, MediaFamilyController>());

            this.mediaFamiliesChangedCallback = mediaFamiliesChangedCallback;
            this.parameterDetailsChangedCallback = parameterDetailsChangedCallback;
        }

        internal void Register()
        {
            // creates initial controllers and schedules no notification (this is allowed from the constructor)
            // internal state of active object is not yet filled at this point
            UpdateMediaFamiliesWithAddedMediaFamiliesWithoutSendingNotifications(ReadMediaFamiliesFromPersistAndColori());
        }

        internal void Prepare (ICollection<string> inUseMediaFamilies, IEnumerable<InternalParameterDetail> internalParameterDetails)
        {
            // Defaults take every given detail, while the adjust list keeps only those with
            // ParamType.Adjust.
            CreateDefaultParameterDetails(internalParameterDetails);
            adjustParameterDetails =
                internalParameterDetails
                .Where(ipd => ipd.ParamType == ParamType.Adjust)
                .Select(ipd => ipd.ParameterDetail)
                .ToList();

            var mediaFamilyControllers = mediaFamiliesByName.Value.Values;
            // This loop only sets InUse to true and never clears it. UpdateInUseMediaFamilies is
            // the method that also clears the flag.
            foreach (var mediaFamilyController in mediaFamilyControllers)
            {
                var mediaFamilyDescriptor = mediaFamilyController.InternalMediaFamily.Value.Descriptor;
                if (inUseMediaFamilies.Contains(mediaFamilyDescriptor.Name))
                {
                    mediaFamilyDescriptor.InUse = true;
                }
            }

            // One "added" notification carries every family loaded by Register, giving listeners
            // their first complete set.
            FireMediaFamiliesAdded(mediaFamilyControllers);
            // Set after the notification, so a changed-for-all notification can only follow the
            // initial "added" one.
            isPrepareDone = true;
        }

        internal void RestoreFactoryDefaults()
        {
            // The matches are copied into a new list before the loop, because DoDeleteMediaFamily
            // removes entries from the dictionary and changing it while enumerating it would
            // throw. No notification is sent here.
            var nonFactoryInstalledMediaFamilies = new List<MediaFamilyController>(mediaFamiliesByName.Value.Values.Where(family => !family.InternalMediaFamily.Value.Descriptor.FactoryInstalled));
            foreach (var mediaFamilyController in nonFactoryInstalledMediaFamilies)
            {
                DoDeleteMediaFamily(mediaFamilyController);
            }
        }

        /// <summary>
        /// Must run inside the active object. Leaves the factory installed families with only their
        /// factory installed print modes, the first of them the default, and the given family the
        /// default family, whose default print mode becomes the default CM set. The persist does the
        /// same in its own restore. Listeners hear of the deleted and the changed families.
        /// </summary>
        internal void RestoreColorFactoryDefaults(string defaultMediaFamilyName)
        {
            var families = mediaFamiliesByName.Value.Values.Select(f => f.InternalMediaFamily.Value).ToList();
            // Each factory installed family must keep at least one print mode after
            // RestoreFactoryInstalledPrintModes, or it could not have a default print mode.
            Dus.Assert(families.All(f => !f.Descriptor.FactoryInstalled || f.PrintModes.Exists(p => p.Info.Descriptor.FactoryInstalled)), "Every factory installed media family should have at least one factory installed print mode");
            // Ids are taken before deleting, since the controllers leave the dictionary during
            // RestoreFactoryDefaults.
            var deletedFamilyIds = families.Where(f => !f.Descriptor.FactoryInstalled).Select(f => f.Id).ToList();
            RestoreFactoryDefaults();
            // Only factory installed families remain at this point.
            foreach (var mediaFamilyController in mediaFamiliesByName.Value.Values)
            {
                mediaFamilyController.RestoreFactoryInstalledPrintModes();
                var descriptor = mediaFamilyController.InternalMediaFamily.Value.Descriptor;
                // Only the family whose name equals defaultMediaFamilyName gets the flag. If no
                // name matches, no family is default and GetDefaultMediaFamily asserts below.
                descriptor.DefaultMediaFamily = descriptor.Name == defaultMediaFamilyName;
            }
            // The default CM set name is derived from the id of the new default family's default
            // print mode.
            colorDefaults.SetDefaultCMSet(GetDefaultMediaFamily().InternalMediaFamily.Value.GetDefaultPrintMode().Info.Id.ToCmSetName());
            persist.RestoreColorFactoryDefaults(defaultMediaFamilyName);
            // Deletions are reported before the changes, and the change report is skipped when
            // Prepare has not run yet.
            FireMediaFamiliesDeleted(deletedFamilyIds);
            FireAllMediaFamiliesChanged("Color factory defaults restored");
        }

        internal void UpdateAfterProfilesChanged()
        {
            // The work is queued on the active object instead of run here, because it touches the
            // dictionary and the controllers.
            activeObject.Schedule(() =>
            {
                foreach (var mf in mediaFamiliesByName.Value.Values)
                {
                    mf.UpdateMediaFamilyAfterProfilesChanged();
                }
                FireAllMediaFamiliesChanged("Updated after profiles changed");
            });
        }

        void CreateDefaultParameterDetails(IEnumerable<InternalParameterDetail> internalParameterDetails)
        {
            defaultParameterDetails = internalParameterDetails.Select(p => p.ParameterDetail).ToList();
        }

        IEnumerable<MediaFamilyController> ReadMediaFamiliesFromPersistAndColori()
        {
            // Lazy: each persisted family is converted to the internal type, and each of its print
            // modes is paired with the CM set whose name is derived from the print mode id.
            return persist.GetMediaFamilies().Select(persistMediaFamily =>
            {
                var medFamInfo = persistMediaFamily.ToInternalType(cmSets, availableHalftones);
                var medPrintModes = medFamInfo.MediaPrintModes.Select(printMode => new InternalDataModel.InternalMediaPrintMode(printMode, cmSets.Get(printMode.Id.ToCmSetName()))).ToList();
                var internalMediaFamily = new InternalDataModel.InternalMediaFamily(medFamInfo.Id, medFamInfo.Descriptor, medPrintModes, persistMediaFamily.ParameterDetails);
                // Controllers report their changes through MediaFamilyChanged and get print mode
                // ids from the manager, so ids are computed over all families and not just their
                // own.
                var mediaFamilyController = new MediaFamilyController(activeObject, internalMediaFamily, persist, cmSets, availableHalftones, printModeService, flog,
                                                                      mediaFamiliesChangedCallback: this.MediaFamilyChanged, calculateNextFreePrintModeIdCallback: this.CalculateNextFreePrintModeId);

                return mediaFamilyController;
            });
        }

        internal void MediaFamilyChanged(string reason, ChangedMediaFamily changedMediaFamily)
        {
            // Wraps one controller's change into a changes object with a single Changed entry.
            var mediaFamilyChanges = new MediaFamilyChanges { Changed = new ChangedMediaFamilies { changedMediaFamily } };
            mediaFamiliesChangedCallback(reason, mediaFamilyChanges, full: false, allMediaFamilyNames: GetMediaFamilyNames()); // is called from active object thread
        }

        internal int CalculateNextFreePrintModeId()
        {
            // Passes every family's internal model, so the service sees the print mode ids of all
            // families.
            return printModeService.CalculateNextFreePrintModeId(mediaFamiliesByName.Value.Select(f => f.Value.InternalMediaFamily.Value).ToList());
        }

        bool IMediaFamilyManager.CreateFromGeneric (string genericFamilyName, string newFamilyName)
        {
            Dus.Fatal("Generic media families are not supported");
            return false;
        }

        MediaFamilyActionResult IMediaFamilyManager.AddMediaFamily(MediaFamilyDescriptor mediaFamilyDescriptor, MediaPrintModeDescriptor mediaPrintModeDescriptor)
        {
            // Only a taken name is turned into a result code, and any other exception leaves this
            // method.
            return activeObject.RunSynchronously(() =>
            {
                try
                {
                    // Each new family gets its own ParameterDetail objects, built from the
                    // defaults recorded in Prepare.
                    var mediaFamilyController = DoAddMediaFamily(mediaFamilyDescriptor, mediaPrintModeDescriptor, defaultParameterDetails.Select(pd => new ParameterDetail(pd)).ToList());
                    // DoAddMediaFamily does not notify, so the "added" report is sent here.
                    FireMediaFamiliesAdded(Enumerable.Repeat(mediaFamilyController, 1));
                    return MediaFamilyActionResult.Ok;
                }
                catch (MediaFamilyAlreadyExistsException e)
                {
                    Dus.Trace1(e.Message);
                    return MediaFamilyActionResult.MediaFamilyAlreadyExistsError;
                }
            });
        }

        internal MediaFamilyController AddMediaFamilyFromMediaPack(MediaFamilyDescriptor mediaFamilyDescriptor, List<MediaPrintModeDescriptor> mediaPrintModeDescriptors, List<ParameterDetail> parameterDetails)
        {
            // Exactly one descriptor must be the default print mode, because DoAddMediaFamily
            // creates the family with it.
            Dus.Assert(mediaPrintModeDescriptors.FindAll(p => p.DefaultPrintMode).Count == 1, "There should be exactly one default print mode");
            var defaultPrintModeDescriptor = mediaPrintModeDescriptors.Find(p => p.DefaultPrintMode);
            Dus.Assert(defaultPrintModeDescriptor != null, "There should always be a default print mode");

            // All descriptors except the default one, added to the family after it exists.
            var secondaryPrintModesDescriptors = mediaPrintModeDescriptors.Except(new List<MediaPrintModeDescriptor> { defaultPrintModeDescriptor });

            // A taken name throws MediaFamilyAlreadyExistsException out of this method, since no
            // catch is present here.
            var newMediaFamilyController = DoAddMediaFamily(mediaFamilyDescriptor, defaultPrintModeDescriptor, parameterDetails);

            foreach (var printMode in secondaryPrintModesDescriptors)
            {
                newMediaFamilyController.AddMediaPrintModeFromMediaPack(printMode);
            }

            // One notification is sent after all print modes are added, so listeners see the
            // complete family.
            FireMediaFamiliesAdded(new List<MediaFamilyController> { newMediaFamilyController });
            return newMediaFamilyController;
        }

        /// <summary>
        /// Throws MediaFamilyAlreadyExistsException when the name is already taken, and asserts a
        /// default print mode, before any id is reserved or anything is created on Colori. This
        /// method does not notify; its callers do.
        /// </summary>
        MediaFamilyController DoAddMediaFamily(MediaFamilyDescriptor mediaFamilyDescriptor, MediaPrintModeDescriptor mediaPrintModeDescriptor, List<ParameterDetail> parameterDetails)
        {
            if (ExistsFamilyWithName(mediaFamilyDescriptor.Name))
            {
                throw new MediaFamilyAlreadyExistsException(mediaFamilyDescriptor.Name);
            }
            Dus.Assert(mediaPrintModeDescriptor.DefaultPrintMode, "Cannot create a media family without a default print mode");

            // The family id is the largest existing id plus one (see CalculateNextFreeFamilyId).
            var mediaFamilyId = CalculateNextFreeFamilyId();

            var newPrintModeId = CalculateNextFreePrintModeId();
            // The default print mode is created on Colori with the family's calibration interval
            // and calibration media.
            var printMode = printModeService.CreateNewPrintModeOnColori(newPrintModeId, mediaFamilyDescriptor.CalibrationInterval, mediaFamilyDescriptor.CalibrationMedia, mediaPrintModeDescriptor);

            var internalMediaFamily = new InternalDataModel.InternalMediaFamily(mediaFamilyId, mediaFamilyDescriptor, printMode, parameterDetails);

            var mediaFamilyController = new MediaFamilyController(activeObject, internalMediaFamily, persist, cmSets, availableHalftones, printModeService, flog,
                                                                    mediaFamiliesChangedCallback: this.MediaFamilyChanged, calculateNextFreePrintModeIdCallback: this.CalculateNextFreePrintModeId);
            // The family is written to persist first, then added to the dictionary without a
            // notification.
            persist.AddMediaFamily(internalMediaFamily.ToPersistType());
            UpdateMediaFamiliesWithAddedMediaFamiliesWithoutSendingNotifications(Enumerable.Repeat(mediaFamilyController, 1));

            return mediaFamilyController;
        }

        bool ExistsOtherFamilyWithName(int currentFamilyId, string mediaFamilyName)
        {
            // True only when the name belongs to a family with a different id. Renaming a family
            // to its own name therefore passes.
            return ExistsFamilyWithName(mediaFamilyName) && mediaFamiliesByName.Value[mediaFamilyName].InternalMediaFamily.Value.Id != currentFamilyId;
        }

        internal bool ExistsFamilyWithName(string mediaFamilyName)
        {
            return mediaFamiliesByName.Value.ContainsKey(mediaFamilyName);
        }

        int CalculateNextFreeFamilyId()
        {
            // Example: with ids 1, 4 and 7 the result is 8. Gaps left by deletions are not reused,
            // and an empty dictionary gives 1.
            if (mediaFamiliesByName.Value.Count == 0)
            {
                return 1; // first family
            }
            return mediaFamiliesByName.Value.Max(mf => mf.Value.InternalMediaFamily.Value.Id) + 1;
        }

        void UpdateMediaFamiliesWithAddedMediaFamily(MediaFamilyController mediaFamilyController)
        {
            // Adds one controller and sends an "added" notification for it.
            UpdateMediaFamiliesWithAddedMediaFamilies(Enumerable.Repeat(mediaFamilyController, 1));
        }


        void UpdateMediaFamiliesWithAddedMediaFamiliesWithoutSendingNotifications (IEnumerable<MediaFamilyController> addedMediaFamilyControllers)
        {
            // Only adds entries. A name that is already present makes Dictionary.Add throw, and
            // entries added before it stay in the dictionary.
            var mfsByName = mediaFamiliesByName.Value;
            foreach (var mfController in addedMediaFamilyControllers)
            {
                var name = mfController.InternalMediaFamily.Value.Descriptor.Name;
                mfsByName.Add(name, mfController);
            }
        }

        void FireMediaFamiliesAdded(IEnumerable<MediaFamilyController> addedMediaFamilyControllers)
        {
            // Each entry carries the controller itself as MediaFamilyInterface, plus its info and
            // parameter details.
            var mediaFamilyChanges = new MediaFamilyChanges
            {
                Added = addedMediaFamilyControllers.Select(mf => new AddedMediaFamily { MediaFamilyInterface = mf,
                                                                                        MediaFamily = mf.InternalMediaFamily.Value.Info,
                                                                                        ParamDetails = mf.InternalMediaFamily.Value.ParameterDetails
                                                                                      }).ToList()
            };
            mediaFamiliesChangedCallback("Media families added", mediaFamilyChanges, full: false, allMediaFamilyNames: GetMediaFamilyNames());
        }

        void FireMediaFamiliesDeleted(List<int> deletedFamilyIds)
        {
            // The notification is sent even when the list is empty, as DeleteMediaFamilies can
            // pass one.
            var mediaFamilyChanges = new MediaFamilyChanges { Deleted = deletedFamilyIds };
            mediaFamiliesChangedCallback("Media families deleted", mediaFamilyChanges, full: false, allMediaFamilyNames: GetMediaFamilyNames());
        }

        void UpdateMediaFamiliesWithAddedMediaFamilies(IEnumerable<MediaFamilyController> addedMediaFamilyControllers)
        {
            UpdateMediaFamiliesWithAddedMediaFamiliesWithoutSendingNotifications(addedMediaFamilyControllers);
            FireMediaFamiliesAdded(addedMediaFamilyControllers);
        }

        MediaFamilyActionResult IMediaFamilyManager.EditMediaFamily(int familyId, MediaFamilyDescriptor descriptor, MediaPrintModeDescriptor printModeDescriptor)
        {
            return activeObject.RunSynchronously(() =>
            {
                // The dictionary is keyed by name, so lookup by id is a linear scan. When no id
                // matches, FirstOrDefault returns a default pair whose Value is null.
                var kvp = mediaFamiliesByName.Value.FirstOrDefault(mf => mf.Value.InternalMediaFamily.Value.Id == familyId);
                var mediaFamilyController = kvp.Value;
                if (mediaFamilyController == null)
                {
                    return MediaFamilyActionResult.MediaFamilyUnknownError;
                }

                if (ExistsOtherFamilyWithName(familyId, descriptor.Name))
                {
                    return MediaFamilyActionResult.MediaFamilyAlreadyExistsError;
                }

                // Only the default print mode gets the new print mode descriptor and is updated on
                // Colori. The other print modes only take the new calibration interval and media
                // into their CM set.
                foreach (var printMode in mediaFamilyController.InternalMediaFamily.Value.PrintModes)
                {
                    if (printMode.Info.Descriptor.DefaultPrintMode)
                    {
                        printModeService.UpdatePrintModeOnColori(printMode, descriptor.CalibrationInterval, descriptor.CalibrationMedia, printModeDescriptor);
                        printMode.Info.Descriptor = printModeDescriptor;
                    }
                    else
                    {
                        Services.PrintModeService.UpdateCmSetWithUpdatedFamily(printMode.CmSet, descriptor.CalibrationInterval, descriptor.CalibrationMedia);
                    }
                }

                var oldName = mediaFamilyController.InternalMediaFamily.Value.Descriptor.Name;
                mediaFamilyController.InternalMediaFamily.Value.Descriptor = descriptor;

                var newName = descriptor.Name;

                // Remove comes before Add, so an unchanged name re-keys cleanly. In the reverse
                // order, Add would throw on the existing key.
                mediaFamiliesByName.Value.Remove(oldName);
                mediaFamiliesByName.Value.Add(newName, mediaFamilyController);

                // Persist is written after the in-memory model and the key are updated.
                persist.EditMediaFamily(mediaFamilyController.InternalMediaFamily.Value.ToPersistType());

                FireMediaFamilyChanged("Media family edited", mediaFamilyController);
                return MediaFamilyActionResult.Ok;
            });
        }

        void FireAllMediaFamiliesChanged(string reason)
        {
            // Before Prepare, changed-for-all reports are dropped, for example from a profile
            // update or a color factory restore.
            if (isPrepareDone)
            {
                FireMediaFamiliesChanged(reason, mediaFamiliesByName.Value.Values);
            }
        }

        void FireMediaFamilyChanged(string reason, MediaFamilyController mediaFamilyController)
        {
            FireMediaFamiliesChanged(reason, new List<MediaFamilyController> { mediaFamilyController });
        }

        void FireMediaFamiliesChanged(string reason, IEnumerable<MediaFamilyController> mediaFamilyControllers)
        {
            FireMediaFamiliesChanged(reason, mediaFamilyControllers.Select(c => c.InternalMediaFamily.Value));
        }

        void FireMediaFamiliesChanged(string reason, IEnumerable<InternalDataModel.InternalMediaFamily> internalMediaFamilies)
        {
            // Each Changed entry carries the family's info and its parameter details.
            var mediaFamilyChanges = new MediaFamilyChanges
            {
                Changed = internalMediaFamilies.Select(internalMediaFamily => new ChangedMediaFamily
                {
                    MediaFamily = internalMediaFamily.Info,
                    ParamDetails = internalMediaFamily.ParameterDetails
                }).ToList()
            };
            mediaFamiliesChangedCallback(reason, mediaFamilyChanges, full: false, allMediaFamilyNames: GetMediaFamilyNames());
        }

        List<IdentifiedMediaFamilyActionResult> IMediaFamilyManager.DeleteMediaFamilies(List<int> ids)
        {
            return activeObject.RunSynchronously(() =>
            {
                var result = new List<IdentifiedMediaFamilyActionResult>();
                var deletedFamilyIds = new List<int>();
                // Each id gets its own result, and deletions go ahead one by one. Example: ids [3,
                // 3] with family 3 deletable give [Ok, MediaFamilyUnknownError], because the
                // second lookup no longer finds it.
                foreach (var id in ids)
                {
                    var mediaFamilyController = mediaFamiliesByName.Value.FirstOrDefault(f => f.Value.InternalMediaFamily.Value.Id == id).Value;
                    var actionResult = DetermineDeleteMediaFamilyActionResult(mediaFamilyController);
                    if (actionResult == MediaFamilyActionResult.Ok)
                    {
                        deletedFamilyIds.Add(id);
                        DoDeleteMediaFamily(mediaFamilyController);
                    }
                    result.Add(new IdentifiedMediaFamilyActionResult { Id = id, Result = actionResult });
                }
                // A single "deleted" notification lists every id actually removed, and is sent
                // even when none were.
                FireMediaFamiliesDeleted(deletedFamilyIds);
                return result;
            });
        }

        void DoDeleteMediaFamily(MediaFamilyController mediaFamilyController)
        {
            var familyId = mediaFamilyController.InternalMediaFamily.Value.Id;

            // Removes, in order, the print modes from persist and Colori, the ILS conversion data
            // stored under the family name, the dictionary entry, and finally the persisted
            // family. No notification is sent here.
            mediaFamilyController.ForceDeleteAllPrintModesFromPersistAndColori();

            var mediaFamilyName = mediaFamilyController.InternalMediaFamily.Value.Descriptor.Name;
            conversionData.ClearIlsConversionData(mediaFamilyName);
            // The removal is the Assert's own argument, and its false result means the name was
            // not in the dictionary.
            Dus.Assert(mediaFamiliesByName.Value.Remove(mediaFamilyName), string.Format ("Race condition! Did not find family with name {0} in dictionary with keys: {1}", mediaFamilyName, mediaFamiliesByName.Value.Keys));

            persist.DeleteMediaFamily(familyId);
        }

        static MediaFamilyActionResult DetermineDeleteMediaFamilyActionResult(MediaFamilyController mediaFamilyController)
        {
            // Checks run in order: unknown, then in use, then default, then factory installed.
            // Example: a family that is both in use and default gets MediaFamilyInUse.
            if (mediaFamilyController == null)
            {
                return MediaFamilyActionResult.MediaFamilyUnknownError;
            }
            var mfi = mediaFamilyController.InternalMediaFamily.Value.Info.Descriptor;
            if (mfi.InUse)
            {
                return MediaFamilyActionResult.MediaFamilyInUse;
            }
            if (mfi.DefaultMediaFamily)
            {
                return MediaFamilyActionResult.MediaFamilyNotDeletable;
            }
            if (mfi.FactoryInstalled)
            {
                return MediaFamilyActionResult.MediaFamilyNotDeletable;
            }
            return MediaFamilyActionResult.Ok;
        }


        internal MediaFamilyInfo GetMediaFamilyInfo (string name)
        {
            // Must run inside the active object, and the name must exist, as asserted below.
            var mediaFamilyController = GetMediaFamilyWithLock(name);
            Dus.Assert(mediaFamilyController != null);
            // Returns a new MediaFamilyInfo built from the stored info.
            return new MediaFamilyInfo(mediaFamilyController.InternalMediaFamily.Value.Info);
        }

        internal ParamList GetMediaFamilyParameterDetails(string familyName)
        {
            // Gives null for an unknown name.
            return GetMediaFamilyWithLock(familyName)?.InternalMediaFamily.Value.ParameterDetails;
        }

        /// <summary>
        /// Only to be used from methods that already execute inside the active object!!!
        /// Returns the media family controller, or null in case of failure
        /// </summary>
        MediaFamilyController GetMediaFamilyWithLock(string name)
        {
            // Matches on the descriptor name by scanning. This gives the same controller as a key
            // lookup while keys and names agree.
            return mediaFamiliesByName.Value.FirstOrDefault(m => m.Value.InternalMediaFamily.Value.Descriptor.Name == name).Value;
        }

        MediaFamilyInterfaceResult IMediaFamilyManager.GetMediaFamilyInterface(string name)
        {
            return activeObject.RunSynchronously(() => GetMediaFamilyInterfaceWithLock(name));
        }

        /// <summary>
        /// Only to be used from methods that already execute inside the active object!!!
        /// </summary>
        internal MediaFamilyInterfaceResult GetMediaFamilyInterfaceWithLock (string name)
        {
            bool overruled;
            MediaFamilyController mediaFamilyController;
            // An unknown name falls back to the default family. Example: asking for a name that is
            // absent returns the default family's name with OverruledToDefault set to true.
            if (mediaFamiliesByName.Value.ContainsKey(name))
            {
                mediaFamilyController = mediaFamiliesByName.Value[name];
                overruled = false;
            }
            else // fallback to default device
            {
                mediaFamilyController = GetDefaultMediaFamily();
                overruled = true;
            }

            return new MediaFamilyInterfaceResult
            {
                OverruledToDefault = overruled,
                MediaFamilyInterface = mediaFamilyController,
                MediaFamilyName = mediaFamilyController.InternalMediaFamily.Value.Info.Descriptor.Name
            };
        }

        /// <summary>
        /// Only to be used from methods that already execute inside the active object!!!
        /// </summary>
        MediaFamilyController GetDefaultMediaFamily()
        {
            // Takes the first family flagged as default. If several were flagged, which one comes
            // first follows the dictionary's enumeration order.
            var defaultFamilyPair = mediaFamiliesByName.Value.FirstOrDefault(f => f.Value.InternalMediaFamily.Value.Descriptor.DefaultMediaFamily);
            var defaultFamily = defaultFamilyPair.Value;
            Dus.Assert(defaultFamily != null, "There should always be a default media family.");
            return defaultFamily;
        }

        internal string GetDefaultMediaFamilyName()
        {
            return GetDefaultMediaFamily().InternalMediaFamily.Value.Descriptor.Name;
        }

        /// <summary>
        /// Must run inside the active object. The same name does nothing, and an unknown name is
        /// only traced.
        /// </summary>
        internal void SetDefaultMediaFamilyName(string defaultMediaFamilyName)
        {
            var oldMediaFamily = GetDefaultMediaFamily().InternalMediaFamily.Value;
            if (oldMediaFamily.Descriptor.Name == defaultMediaFamilyName)
            {
                return; // nothing to change
            }
            var newDefaultMediaFamily = GetMediaFamilyWithLock(defaultMediaFamilyName)?.InternalMediaFamily?.Value;
            if (newDefaultMediaFamily != null)
            {
                var newDefaultCMSetName = newDefaultMediaFamily.GetDefaultPrintMode().Info.Id.ToCmSetName();
                // The default CM set follows the new family's default print mode. The flags are
                // then swapped, both families are persisted, and one notification covers both.
                colorDefaults.SetDefaultCMSet(newDefaultCMSetName);
                oldMediaFamily.Descriptor.DefaultMediaFamily = false;
                newDefaultMediaFamily.Descriptor.DefaultMediaFamily = true;

                var oldPersistFamily = oldMediaFamily.ToPersistType();
                var newPersistFamily = newDefaultMediaFamily.ToPersistType();

                persist.EditMediaFamily(oldPersistFamily);
                persist.EditMediaFamily(newPersistFamily);
                FireMediaFamiliesChanged("Default media family name changed", new List<InternalDataModel.InternalMediaFamily> { oldMediaFamily, newDefaultMediaFamily });
            }
            else
            {
                Dus.Trace2($"Could not find a family with name '{defaultMediaFamilyName}'");
            }
        }

        bool IMediaFamilyManager.Copy(int sourceMediaFamilyId, string targetMediaFamilyName)
        {
            return activeObject.RunSynchronously(() =>
            {
                var sourcePair = mediaFamiliesByName.Value.FirstOrDefault(m => m.Value.InternalMediaFamily.Value.Id == sourceMediaFamilyId);
                var sourceInternalFamily = sourcePair.Value?.InternalMediaFamily.Value;
                // Fails with false for an unknown source or a taken target name, before anything
                // is created on Colori.
                if (sourceInternalFamily == null || ExistsFamilyWithName(targetMediaFamilyName))
                {
                    return false;
                }

                var targetPrintModes = new List<InternalDataModel.InternalMediaPrintMode>();
                // Print mode ids are consecutive from the next free id. Example: with next free id
                // 12 and three source print modes, the copies get 12, 13 and 14.
                var newPrintModeId = CalculateNextFreePrintModeId();
                foreach (var sourcePrintMode in sourceInternalFamily.PrintModes)
                {
                    var sourcePrintModeId = sourcePrintMode.Info.Id;
                    var sourcePrintModeDescriptor = sourcePrintMode.Info.Descriptor;
                    var newInternalPrintMode = printModeService.CopyPrintModeOnColori(sourcePrintModeId, sourcePrintModeDescriptor, newPrintModeId);
                    targetPrintModes.Add(newInternalPrintMode);
                    newPrintModeId += 1;
                }
                var targetParameterDetails = sourceInternalFamily.ParameterDetails.Select(pd => new ParameterDetail(pd)).ToList();
                // The copy takes the source descriptor with the new name and with factory, in-use
                // and default flags cleared, so it starts out deletable and not default.
                var targetDescriptor = new MediaFamilyDescriptor(sourceInternalFamily.Descriptor) { Name = targetMediaFamilyName, FactoryInstalled = false, InUse = false, DefaultMediaFamily = false };
                var mediaFamily = new InternalDataModel.InternalMediaFamily(CalculateNextFreeFamilyId(), targetDescriptor, targetPrintModes, targetParameterDetails);
                var newMediaFamilyController = new MediaFamilyController(activeObject, mediaFamily, persist, cmSets, availableHalftones, printModeService, flog,
                                                                          mediaFamiliesChangedCallback: this.MediaFamilyChanged, calculateNextFreePrintModeIdCallback: this.CalculateNextFreePrintModeId);
                persist.AddMediaFamily(mediaFamily.ToPersistType());
                // Adds the copy to the dictionary and sends an "added" notification for it.
                UpdateMediaFamiliesWithAddedMediaFamily(newMediaFamilyController);
                return true;
            });
        }

        List<string> IMediaFamilyManager.GetHalftoneNames()
        {
            // ToList gives callers a new list, not the stored one.
            return availableHalftones.ToList();
        }

        internal List<string> GetMediaFamilyNames()
        {
            // The keys as a new list, in the dictionary's enumeration order.
            return mediaFamiliesByName.Value.Keys.ToList();
        }

        internal void UpdateInUseMediaFamilies (ICollection<string> inUseMediaFamilies)
        {
            var changedMediaFamilies = new List<MediaFamilyController>();
            var mediaFamilies = mediaFamiliesByName.Value.Values;
            foreach (var mediaFamilyController in mediaFamilies)
            {
                var mediaFamilyDescriptor = mediaFamilyController.InternalMediaFamily.Value.Descriptor;
                var oldInUse = mediaFamilyDescriptor.InUse;
                // Unlike Prepare, this sets and also clears InUse. The flag is not written to
                // persist here.
                var newInUse = inUseMediaFamilies.Contains(mediaFamilyDescriptor.Name);
                if (newInUse != oldInUse)
                {
                    mediaFamilyDescriptor.InUse = newInUse;
                    changedMediaFamilies.Add(mediaFamilyController);
                }
            }
            // Only families whose flag flipped are reported, and nothing is sent when none did.
            if (changedMediaFamilies.Count > 0)
            {
                FireMediaFamiliesChanged("In use media families updated", changedMediaFamilies);
            }
        }

        internal List<CmSetNameMapping> GetCmSetReportNames()
        {
            // One mapping per print mode. The presentation name is "Family|PrintMode" when the
            // family has any parameter with ScopeType.PrintMode, and the family name alone
            // otherwise. Example: family "Gloss" with print modes "Fast" and "Fine" gives
            // "Gloss|Fast" and "Gloss|Fine", or "Gloss" twice without such a parameter.
            return mediaFamiliesByName.Value
                                      .Select(family => new { family, internalFamily = family.Value.InternalMediaFamily.Value })
                                      .Select(family => new { family, hasPrintModeParameters = family.internalFamily.ParameterDetails.Exists (p => p.Scope == ScopeType.PrintMode) })
                                      .SelectMany (family => family.family.internalFamily.PrintModes,
                                                   (family,printMode) => new CmSetNameMapping
                                                   {
                                                       InternalName = printMode.Info.Id.ToCmSetName(),
                                                       PresentationName = family.hasPrintModeParameters ? $"{family.family.internalFamily.Info.Descriptor.Name}|{printMode.Info.Descriptor.Name}" : family.family.internalFamily.Info.Descriptor.Name
                                                   }
                                                  )
                                      .ToList();
        }

        List<ParameterDetail> IMediaFamilyManager.GetSystemLevelAdjustParameterDetails()
        {
            // Returns the list built in Prepare itself, and null before Prepare runs.
            return adjustParameterDetails;
        }

        List<IdentifiedMediaFamilyActionResult> IMediaFamilyManager.UpdateParameterDetailsForMediaFamily (int mfId, List<ParameterDetail> parameterDetails)
        {
            return activeObject.RunSynchronously(() =>
            {
                // An unknown id keeps MediaFamilyUnknownError. Otherwise the controller decides
                // the result, and listeners hear only of an Ok update.
                var mediaFamilyController = mediaFamiliesByName.Value.FirstOrDefault(m => m.Value.InternalMediaFamily.Value.Id == mfId).Value;

                var actionResult = MediaFamilyActionResult.MediaFamilyUnknownError;
                if (mediaFamilyController != null)
                {
                    actionResult = mediaFamilyController.UpdateParameterDetails(parameterDetails);
                    if (actionResult == MediaFamilyActionResult.Ok)
                    {
                        var internalMediaFamily = mediaFamilyController.InternalMediaFamily.Value;
                        parameterDetailsChangedCallback(internalMediaFamily.Descriptor.Name, internalMediaFamily.ParameterDetails);
                    }
                }

                // Always a one-entry list for the given id.
                return new List<IdentifiedMediaFamilyActionResult> { new IdentifiedMediaFamilyActionResult {Id = mfId, Result = actionResult} };
            });

        }
    }
}
