/*
 * Creates, copies and updates print modes together with their colour management sets through
 * ICMSets, and reads calibration and profile data back from a set. A print mode's CM set name
 * comes from its id via ToCmSetName, so the id must be fixed before the set is created or copied.
 * availableHalftoneNames drives every per-halftone loop: the order of profiles passed to a new
 * set, the profile list read back, and the halftones probed for calibration. Static helpers write
 * the calibration interval, calibration media, G7 flag and description onto a set, and the
 * instance methods wrap the set in an InternalMediaPrintMode.
 */
using System.Collections.Generic;
using System.Linq;
using Ixvera.Ctlrsvc.Mcat2.InternalDataModel;
using Ixvera.Ctlrsvc.Mcat2.Utils;
using Ixvera.Ctlrsvc.MCat2.Exceptions;
using Ixvera.IFace.Colori;
using Ixvera.IFace.Mcat;

namespace Ixvera.Ctlrsvc.Mcat2.Services
{
    public class PrintModeService
    {
        private readonly ICMSets cmSets;
        private readonly List<string> availableHalftoneNames;

        public PrintModeService(ICMSets cmSets, List<string> availableHalftoneNames)
        {
            this.cmSets = cmSets;
            this.availableHalftoneNames = availableHalftoneNames;
        }

        /// <summary>
        /// Ids are unique across all families, not per family. The result is one above the highest
        /// id in use: print modes 1, 3 and 7 give 8, so gaps are never reused. No print modes at
        /// all gives 1.
        /// </summary>
        public int CalculateNextFreePrintModeId(IEnumerable<InternalMediaFamily> existingFamilies)
        {
            List<InternalMediaPrintMode> internalPrintModes = existingFamilies.SelectMany(f => f.PrintModes).ToList();

            if (internalPrintModes.Count==0)
            {
                return 1;
            }
            else
            {
                return internalPrintModes.Max(p => p.Info.Id) + 1;
            }
        }

        public InternalMediaPrintMode CreateNewPrintModeOnColori(int printModeId, int calibrationInterval, MediaSpecification mediaForCalibration, MediaPrintModeDescriptor descriptor)
        {
            string cmSetName = printModeId.ToCmSetName();
            List<string> profilesInHalftoneOrder = descriptor.GetProfilesInHalftoneOrder(availableHalftoneNames);

            // A false result from Add raises FailedToCreateCmSetException. Only on success is the
            // set fetched by name and configured.
            if (!cmSets.Add(cmSetName, profilesInHalftoneOrder))
            {
                throw new FailedToCreateCmSetException();
            }

            ICMSet cmSet = cmSets.Get(cmSetName);
            UpdateCmSetWithUpdatedFamilyAndPrintMode(cmSet, calibrationInterval, mediaForCalibration, descriptor);
            return CreateInternalMediaPrintMode(printModeId, descriptor, cmSet);
        }

        public InternalMediaPrintMode CopyPrintModeOnColori(int sourcePrintModeId, MediaPrintModeDescriptor sourcePrintModeDescriptor, int targetPrintModeId)
        {
            string sourceCmSetName = sourcePrintModeId.ToCmSetName();
            string targetCmSetName = targetPrintModeId.ToCmSetName();

            // A failed copy returns null rather than throwing, so callers must check the result.
            if (!cmSets.Copy(sourceCmSetName, targetCmSetName))
            {
                return null;
            }

            ICMSet targetCmSet = cmSets.Get(targetCmSetName);

            InternalMediaPrintMode newInternalPrintMode = CreateInternalMediaPrintMode(targetPrintModeId, sourcePrintModeDescriptor, targetCmSet);

            // Copied print modes should never be considered factory installed
            newInternalPrintMode.Info.Descriptor.FactoryInstalled = false;
            return newInternalPrintMode;
        }

        public void UpdatePrintModeOnColori(InternalMediaPrintMode printMode, int calibrationInterval, MediaSpecification mediaForCalibration, MediaPrintModeDescriptor descriptor)
        {
            // Profiles are overwritten halftone by halftone from the descriptor; halftones the
            // descriptor does not list keep their current profile.
            descriptor.HalftoneProfiles.ForEach(halftoneProfile => printMode.CmSet.SetProfile(halftoneProfile.Halftone, halftoneProfile.Profile));
            UpdateCmSetWithUpdatedFamilyAndPrintMode(printMode.CmSet, calibrationInterval, mediaForCalibration, descriptor);
        }

        public static void UpdateCmSetWithUpdatedFamily(ICMSet cmSet, int calibrationInterval,
            MediaSpecification mediaForCalibration)
        {
            UpdateCmSetWithUpdatedCalibrationInterval(cmSet, calibrationInterval);

            // A null calibration media clears any media set earlier, so passing null resets it
            // rather than leaving it unchanged.
            if (mediaForCalibration != null)
            {
                cmSet.SetMediaForCalibration(mediaForCalibration);
            }
            else
            {
                cmSet.ClearMediaForCalibration();
            }
        }

        public static void UpdateCmSetWithUpdatedCalibrationInterval(ICMSet cmSet, int calibrationInterval)
        {
            cmSet.SetCalibrationInterval(calibrationInterval);
        }

        private static void UpdateCmSetWithUpdatedFamilyAndPrintMode(ICMSet cmSet, int calibrationInterval,
            MediaSpecification mediaForCalibration, MediaPrintModeDescriptor descriptor)
        {
            UpdateCmSetWithUpdatedFamily(cmSet, calibrationInterval, mediaForCalibration);
            cmSet.SetG7(descriptor.G7);
            cmSet.SetDescription(descriptor.Description);}

        private InternalMediaPrintMode CreateInternalMediaPrintMode(int id, MediaPrintModeDescriptor descriptor, ICMSet cmSet)
        {
            ColorCalibrationInfo colorCalibrationInfo = GetColorCalibrationInfoFromCmSet(cmSet);

            InternalMediaPrintMode internalPrintMode = new InternalMediaPrintMode(new MediaPrintModeInfo
            {
                Id = id,
                Descriptor = descriptor,
                ColorCalibrationInfo = colorCalibrationInfo
            }, cmSet);
            return internalPrintMode;
        }

        internal void UpdatePrintModeAfterCalibration(InternalMediaPrintMode printMode)
        {
            // Calibration info is refreshed first, then the halftone profiles are reread from the
            // set, so Info matches the set on both counts.
            printMode.Info.ColorCalibrationInfo = GetColorCalibrationInfoFromCmSet(printMode.CmSet);
            UpdatePrintModeAfterProfilesChanged(printMode);
        }

        internal void UpdatePrintModeAfterProfilesChanged(InternalMediaPrintMode printMode)
        {
            printMode.Info.Descriptor.HalftoneProfiles = GetHalftoneProfilesFromCmSet(printMode.CmSet);
        }

        internal List<HalftoneProfile> GetHalftoneProfilesFromCmSet(ICMSet cmSet)
        {
            // Yields one entry per available halftone, in list order, holding whatever profile
            // GetProfile returns for it.
            return availableHalftoneNames.Select(halftoneName => new HalftoneProfile
            {
                Halftone = halftoneName,
                Profile = cmSet.GetProfile(halftoneName)
            }).ToList();
        }

        internal ColorCalibrationInfo GetColorCalibrationInfoFromCmSet(ICMSet cmSet)
        {
            // Calibration dates are listed for every available halftone, using a HalftoneSheetSide
            // with only Halftone set, so its SheetSide stays at the default value. Calibration
            // curves are listed only for halftone and sheet side pairs that have one.
            List<HalftoneSheetSide> availableHalftoneSheetSides = availableHalftoneNames.Select(halftoneName => new HalftoneSheetSide { Halftone = halftoneName }).ToList();

            var halftoneSheetSidesThatHaveCalibration = GetHalftoneSheetSidesThatHaveCalibration(cmSet);

            ColorCalibrationInfo colorCalibrationInfo = new ColorCalibrationInfo
            {
                HalftoneSheetSideCalibrations = halftoneSheetSidesThatHaveCalibration.Select(halftoneSheetSide => new HalftoneSheetSideCalibration
                {
                    HalftoneSheetSide = halftoneSheetSide,
                    CMYKCurves = cmSet.GetCalibration(halftoneSheetSide)
                }).ToList(),
                CalibrationDates = availableHalftoneSheetSides.Select(halftoneSheetSide => new HalftoneSheetSideCalibrationDate
                {
                    HalftoneSheetSide = halftoneSheetSide,
                    Date = cmSet.GetCalibrationDate(halftoneSheetSide)
                }).ToList()
            };
            return colorCalibrationInfo;
        }

        private IEnumerable<HalftoneSheetSide> GetHalftoneSheetSidesThatHaveCalibration(ICMSet cmSet)
        {
            // Pairs every available halftone with each SheetSide enum value and keeps the pairs
            // for which HasCalibration is true; for example, two halftones and a two-value enum
            // give four candidates. The result is lazy, so HasCalibration runs only when the
            // caller enumerates it.
            return availableHalftoneNames
                .SelectMany(halftone => (SheetSide[]) SheetSide.GetValues(typeof(SheetSide)),
                    (halftone, sheetSide) => new {halftone, sheetSide})
                .Select(a => new {a, halftoneSheetSide = new HalftoneSheetSide
                {
                    Halftone = a.halftone,
                    SheetSide = a.sheetSide
                }}).Where(a => cmSet.HasCalibration(a.halftoneSheetSide)).Select(a => a.halftoneSheetSide);
        }
    }
}
