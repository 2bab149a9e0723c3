/*
 * Converts media print modes and media families between their stored form, which keeps only ids,
 * names, flags and parameters, and their internal form, whose colour data is read back from the cm
 * set named by the print mode id. Loading converts each print mode first, then takes the family
 * calibration settings from the default print mode's cm set. Saving drops every value derived from
 * cm sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixvera.Ctlrsvc.Mcat2.InternalDataModel;
using Ixvera.Ctlrsvc.Mcat2.Services;
using Ixvera.IFace.Colori;
using Ixvera.IFace.Mcat;
using Ixvera.Proglibs.Dus;
using Mcat2PersistData = Ixvera.Ctlrsvc.Mcat2.Mcat2PersistData;

namespace Ixvera.Ctlrsvc.Mcat2.Utils
{
  internal static class Extensions
  {
    #region Our Methods

    /// <summary>
    /// Cm sets are named by the decimal print mode id, so id 12 maps to set "12". Id 0 is asserted
    /// never to occur.
    /// </summary>
    internal static string ToCmSetName(this int printModeId)
    {
      Dus.Assert(printModeId != 0, "This is not expected to happen.");
      return printModeId.ToString();
    }

    /// <summary>
    /// A string already within length is returned as is, while "Glossy" with 3 gives "Glo".
    /// </summary>
    internal static string Truncate(this string str, int length)
    {
      return str.Length <= length ? str : str.Substring(0, length);
    }

    /// <summary>
    /// A halftone absent from orderedHalftoneNames gets index -1 and sorts first, and OrderBy is
    /// stable, so ties keep their order. With order [A, B] and profiles for B, X, A, the result is
    /// X, A, B.
    /// </summary>
    internal static List<string> GetProfilesInHalftoneOrder(this MediaPrintModeDescriptor descriptor, IList<string> orderedHalftoneNames)
    {
      return descriptor.HalftoneProfiles.OrderBy(halftoneProfile => orderedHalftoneNames.IndexOf(halftoneProfile.Halftone)).Select(halftoneProfile => halftoneProfile.Profile)
                       .ToList();
    }

    /// <summary>
    /// G7, halftone profiles and calibration info are not stored, because ToInternalType rebuilds
    /// them from the cm set.
    /// </summary>
    internal static Mcat2PersistData.MediaPrintModeDescriptor ToPersistType(this MediaPrintModeInfo mediaPrintModeInfo)
    {
      return new Mcat2PersistData.MediaPrintModeDescriptor
             {
               Id = mediaPrintModeInfo.Id,
               DefaultPrintMode = mediaPrintModeInfo.Descriptor.DefaultPrintMode,
               Description = mediaPrintModeInfo.Descriptor.Description,
               Name = mediaPrintModeInfo.Descriptor.Name,
               FactoryInstalled = mediaPrintModeInfo.Descriptor.FactoryInstalled,
               Parameters = mediaPrintModeInfo.Descriptor.Parameters,
               Enabled = mediaPrintModeInfo.Descriptor.Enabled
             };
    }

    /// <summary>
    /// The cm set named by the id must exist. G7, the halftone profiles and the calibration info
    /// are all read from it through a PrintModeService built over the same sets and halftones.
    /// </summary>
    internal static MediaPrintModeInfo ToInternalType(this Mcat2PersistData.MediaPrintModeDescriptor persistDescriptor, ICMSets cmSets, List<string> availableHalftones)
    {
      var cmSetName = persistDescriptor.Id.ToCmSetName();
      Dus.Assert(cmSets.Contains(cmSetName), $"No cm set with name {cmSetName} is available on colori. Inconsistency between persist and colori.");
      var cmSet = cmSets.Get(persistDescriptor.Id.ToCmSetName());

      var printModeService = new PrintModeService(cmSets, availableHalftones);
      var descriptor = new MediaPrintModeDescriptor
                       {
                         DefaultPrintMode = persistDescriptor.DefaultPrintMode,
                         Enabled = persistDescriptor.Enabled,
                         Name = persistDescriptor.Name,
                         Description = persistDescriptor.Description,
                         G7 = cmSet.IsG7(),
                         FactoryInstalled = persistDescriptor.FactoryInstalled,
                         Parameters = persistDescriptor.Parameters,
                         HalftoneProfiles = printModeService.GetHalftoneProfilesFromCmSet(cmSet)
                       };
      ProductSpecificConverter.FillProductSpecificStruct(descriptor);
      return new MediaPrintModeInfo
             {
               Id = persistDescriptor.Id,
               Descriptor = descriptor,
               ColorCalibrationInfo = printModeService.GetColorCalibrationInfoFromCmSet(cmSet)
             };
    }

    /// <summary>
    /// orderedHalftoneNames is handed to each print mode conversion as its available halftone list.
    /// </summary>
    internal static MediaFamilyInfo ToInternalType(this Mcat2PersistData.MediaFamilyDescriptor persistDescriptor, ICMSets cmSets, List<string> orderedHalftoneNames)
    {
      var mediaPrintModes = persistDescriptor.Printmodes.Select(persistPrintMode => persistPrintMode.ToInternalType(cmSets, orderedHalftoneNames)).ToList();
      // Find returns the first print mode flagged as default, and that mode's cm set supplies the
      // family calibration settings.
      var printmodeForCalibration = mediaPrintModes.Find(p => p.Descriptor.DefaultPrintMode);
      // this should NEVER happen.
      Dus.Assert(printmodeForCalibration != null, "A family MUST have a default print mode. If this is not the case it means that an error was made during storing of families and print modes.");

      var pmId = printmodeForCalibration.Id.ToCmSetName();
      Dus.Assert(cmSets.Contains(pmId), "");
      var cmSet = cmSets.Get(pmId);
      // CalibrationMedia stays null when that cm set has no calibration media.
      return new MediaFamilyInfo
             {
               Id = persistDescriptor.Id,
               MediaPrintModes = mediaPrintModes,
               Descriptor = new MediaFamilyDescriptor
                            {
                              Name = persistDescriptor.Name,
                              Description = persistDescriptor.Description,
                              CalibrationInterval = cmSet.GetCalibrationInterval(),
                              CalibrationMedia = cmSet.HasMediaForCalibration() ? cmSet.GetMediaForCalibration() : null,
                              FactoryInstalled = persistDescriptor.FactoryInstalled,
                              DefaultMediaFamily = persistDescriptor.DefaultMediaFamily
                            }
             };
    }
    #endregion

    /// <summary>
    /// Parameter details come from the family rather than its descriptor. Calibration settings are
    /// not stored, because loading reads them again from the default print mode's cm set.
    /// </summary>
    internal static Mcat2PersistData.MediaFamilyDescriptor ToPersistType(this InternalMediaFamily internalMediaFamily)
    {
      return new Mcat2PersistData.MediaFamilyDescriptor
             {
               DefaultMediaFamily = internalMediaFamily.Descriptor.DefaultMediaFamily,
               Description = internalMediaFamily.Descriptor.Description,
               Name = internalMediaFamily.Descriptor.Name,
               ParameterDetails = internalMediaFamily.ParameterDetails,
               Id = internalMediaFamily.Id,
               FactoryInstalled = internalMediaFamily.Descriptor.FactoryInstalled,
               Printmodes = internalMediaFamily.Info.MediaPrintModes.Select(p => p.ToPersistType()).ToList()
             };
    }
  }
}
