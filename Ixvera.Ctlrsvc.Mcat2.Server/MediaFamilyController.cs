/*
 * Manages one media family's print modes and their colour management sets. The public interface
 * methods run their work through the activeObject, either with RunSynchronously, which hands the
 * caller a result, or with Schedule, which returns nothing. Adding, editing and deleting print
 * modes are checked against the family's parameter details and flags. Changes go first to the CM
 * set side (printModeService or cmSets), then to persist, then to the in-memory family. Most
 * successful changes end with FireFamilyChanged, which reports the family's current info through
 * mediaFamiliesChangedCallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixvera.Ctlrsvc.Mcat2.InternalDataModel;
using Ixvera.Ctlrsvc.Mcat2.Services;
using Ixvera.Ctlrsvc.Mcat2.Utils;
using Ixvera.Ctlrsvc.MCat2.Exceptions;
using Ixvera.IFace.Colori;
using Ixvera.IFace.Mcat;
using Ixvera.Proglibs.AO;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.Mcat2
{
  // Interface implementation made `internal` by DUPJ-962.
  // Only the intended `IMediaFamilies` may access it. Any client application should only use the proxy interface.
  internal class MediaFamilyController : IMediaFamily
  {
    private readonly IActiveObject activeObject;
    private readonly ICMSets cmSets;
    private readonly IMcat2Persist persist;
    /// <summary>
    /// Halftones that an edited print mode must cover exactly, one profile for each.
    /// </summary>
    private readonly ICollection<string> availableHalftones;
    private readonly PrintModeService printModeService;
    private readonly IFunctionalLogging flog;
    private readonly MediaFamiliesChangedCallback mediaFamiliesChangedCallback;
    /// <summary>
    /// Supplies the id for a newly added print mode, so this class never picks ids itself.
    /// </summary>
    private readonly CalculateNextFreePrintModeIdCallback calculateNextFreePrintModeIdCallback;
    /// <summary>
    /// Every read and write of the family in this class goes through Value on this wrapper.
    /// </summary>
    public IInner<InternalMediaFamily> InternalMediaFamily { get; }

    // The given InternalMediaFamily is wrapped in an IInner and should be the only way to access the InternalMediaFamily.
    internal MediaFamilyController(IActiveObject activeObject, InternalMediaFamily internalMediaFamily, IMcat2Persist persist, ICMSets cmSets,
      ICollection<string> availableHalftones, PrintModeService printModeService, IFunctionalLogging flog, MediaFamiliesChangedCallback mediaFamiliesChangedCallback,
      CalculateNextFreePrintModeIdCallback calculateNextFreePrintModeIdCallback)
    {
      this.activeObject = activeObject;
      // The activeObject has to be assigned first, because the wrapper is created from it here.
      InternalMediaFamily = this.activeObject.CreateInner(internalMediaFamily);
      this.persist = persist;
      this.cmSets = cmSets;
      this.availableHalftones = availableHalftones;
      this.printModeService = printModeService;
      this.flog = flog;
      this.mediaFamiliesChangedCallback = mediaFamiliesChangedCallback;
      this.calculateNextFreePrintModeIdCallback = calculateNextFreePrintModeIdCallback;
    }

    #region IMediaFamily

    /// <summary>
    /// Only the three exception types below are turned into result codes; any other exception is
    /// not caught here. The change event fires only when the add succeeds.
    /// </summary>
    MediaPrintModeActionResult IMediaFamily.AddMediaPrintMode(MediaPrintModeDescriptor descriptor)
    {
      return activeObject.RunSynchronously(() =>
      {
        try
        {
          DoAddMediaPrintMode(descriptor);
          FireFamilyChanged("Added media print mode");
          return MediaPrintModeActionResult.OK;
        }
        catch (PrintModeAlreadyExistsException e)
        {
          Dus.Trace1(e.Message);
          return MediaPrintModeActionResult.PrintmodeNameAlreadyExists;
        }
        catch (PrintModeMissingParametersException e)
        {
          Dus.Trace1(e.Message);
          return MediaPrintModeActionResult.InvalidParameter;
        }
        catch (FailedToCreateCmSetException e)
        {
          Dus.Trace1(e.Message);
          return MediaPrintModeActionResult.InvalidParameter;
        }
      });
    }

    /// <summary>
    /// Unlike the interface method, this path does not map exceptions to result codes and fires no
    /// change event, so both are left to the caller.
    /// </summary>
    internal void AddMediaPrintModeFromMediaPack(MediaPrintModeDescriptor descriptor)
    {
      DoAddMediaPrintMode(descriptor);
    }

    private void DoAddMediaPrintMode(MediaPrintModeDescriptor descriptor)
    {
      // Names are compared with ordinary string equality, so names that differ only in case count
      // as different print modes.
      bool printModeExists =
        InternalMediaFamily.Value.PrintModes.Exists(mpm => mpm.Info.Descriptor.Name == descriptor.Name);
      if (printModeExists)
        throw new PrintModeAlreadyExistsException(descriptor.Name);

      // Every print-mode-scoped parameter key must appear in the descriptor, and extra keys are
      // allowed. For example, with scoped keys {a, b}, parameters {a, b, x} pass and {a} throws.
      bool hasMissingParameters = InternalMediaFamily.Value.ParameterDetails.Where(pd => pd.Scope == ScopeType.PrintMode)
        .Any(pd => !descriptor.Parameters.Exists(p => p.Key == pd.Key));
      if (hasMissingParameters)
        throw new PrintModeMissingParametersException(descriptor.Name);

      ProductSpecificConverter.FillProductSpecificStruct(descriptor);

      // The id is taken before the Colori call, so every add asks the callback for an id even if a
      // later step throws.
      var mpmId = calculateNextFreePrintModeIdCallback();
      var defaultInternalMediaPrintMode = InternalMediaFamily.Value.GetDefaultPrintMode();
      // The new mode takes its calibration interval and calibration media from the current default
      // mode, and it passes null as the media when the default has none.
      var newInternalMediaPrintMode = printModeService.CreateNewPrintModeOnColori(mpmId,
        defaultInternalMediaPrintMode.CmSet.GetCalibrationInterval(),
        defaultInternalMediaPrintMode.CmSet.HasMediaForCalibration()
          ? defaultInternalMediaPrintMode.CmSet.GetMediaForCalibration()
          : null, descriptor);

      // Do the persisting after changing the CMSet on Colori so at least the CMSet is correct.
      // In case persisting missed out, this gets send when it starts again.
      var mediaPrintModeDescriptor = newInternalMediaPrintMode.Info.ToPersistType();
      // Persist is written before the in-memory list is changed, so if persist throws the family
      // in memory stays unchanged.
      persist.AddMediaPrintMode(InternalMediaFamily.Value.Id, mediaPrintModeDescriptor);
      InternalMediaFamily.Value.AddMediaPrintMode(newInternalMediaPrintMode);

      // The new mode is already in the list with its own default flag, so here the former default
      // is cleared and persisted again. This leaves a single default.
      if (descriptor.DefaultPrintMode)
      {
        defaultInternalMediaPrintMode.Info.Descriptor.DefaultPrintMode = false;
        persist.EditMediaPrintMode(InternalMediaFamily.Value.Id, defaultInternalMediaPrintMode.Info.ToPersistType());
      }
    }

    /// <summary>
    /// The optional paramDetails are passed through unchanged. Only UpdateParameterDetails supplies
    /// them, so the other callers send null.
    /// </summary>
    private void FireFamilyChanged(string reason, List<ParameterDetail> paramDetails = null)
    {
      var changedFamily = new ChangedMediaFamily
      {
        MediaFamily = InternalMediaFamily.Value.Info,
        ParamDetails = paramDetails
      };
      var name = InternalMediaFamily.Value.Descriptor.Name;
      // The family name is put in front of the reason. A family named "Gloss" firing "Adjustment
      // set" reports "Gloss: Adjustment set".
      mediaFamiliesChangedCallback($"{name}: {reason}", changedFamily);
    }

    MediaPrintModeActionResult IMediaFamily.EditMediaPrintMode(int id, MediaPrintModeDescriptor descriptor, bool isEditFactoryInstalledAllowed)
    {
      return activeObject.RunSynchronously(() =>
      {
        var mpmToEdit = InternalMediaFamily.Value.PrintModes.Find(mpm => mpm.Info.Id == id);
        if (mpmToEdit == null)
        {
          Dus.Trace2($"Print mode with id {id} not found");
          return MediaPrintModeActionResult.PrintModeNotFound;
        }

        // Changes made in QM to factory installed print modes are not allowed by default.
        // The QM has to set the editFactoryInstallAllowed flag to true. If the flag is not true and
        //  the print mode that will be edited is factory installed an invalid parameter is returned.
        //  Invalid parameterchanges are name, description, factoryInstalled en g7 (For full backwards compatibility with QM 2.2 (DUPJ-514)).
        if (!isEditFactoryInstalledAllowed)
        {
          // The check is skipped completely when the flag is set, so any field may then change.
          if (InvalidSettingsEditedForFactoryInstalledPrintMode(mpmToEdit.Info.Descriptor, descriptor))
          {
            Dus.Trace2($"Invalid settings edited for print mode with id {id}");
            return MediaPrintModeActionResult.InvalidParameter;
          }
        }

        var parameterDetails = InternalMediaFamily.Value.ParameterDetails.Where(pd => pd.Scope == ScopeType.PrintMode).ToList();
        // Edit is stricter than add: the count must match as well as the keys. With scoped keys
        // {a, b}, parameters {a, b, x} fail here because 2 is not 3.
        var hasInvalidParameterCount = parameterDetails.Count != descriptor.Parameters.Count;
        var hasAllPrintModeParameters = parameterDetails.All(pd => descriptor.Parameters.Exists(p => p.Key == pd.Key));
        var hasMissingParameters = hasInvalidParameterCount || !hasAllPrintModeParameters;
        if (hasMissingParameters)
        {
          Dus.Trace2($"Invalid parameters for print mode with id {id}");
          return MediaPrintModeActionResult.InvalidParameter;
        }

        // Matching the count and also finding each available halftone rejects repeats. With
        // available {A, B}, profiles for A and A have the right count of 2 but lack B, so they are
        // invalid.
        var hasInvalidHalftoneProfileCombination = availableHalftones.Count != descriptor.HalftoneProfiles.Count || !availableHalftones.All(h => descriptor.HalftoneProfiles.Exists(hp => hp.Halftone == h));
        if (hasInvalidHalftoneProfileCombination)
        {
          Dus.Trace2($"Invalid halftone/profiles for print mode with id {id}");
          return MediaPrintModeActionResult.InvalidParameter;
        }

        // SequenceEqual depends on order, so the same parameters given in a different order count
        // as changed settings.
        var isSameSettings = descriptor.Parameters.SequenceEqual(mpmToEdit.Info.Descriptor.Parameters) &&
                             descriptor.HalftoneProfiles.SequenceEqual(mpmToEdit.Info.Descriptor.HalftoneProfiles);
        // When the settings change, FactoryInstalled survives only if the family is factory
        // installed too. For example, true for the mode with false for the family gives false.
        if (!isSameSettings)
        {
          // Idem as in C++ version
          descriptor.FactoryInstalled = descriptor.FactoryInstalled && InternalMediaFamily.Value.Descriptor.FactoryInstalled;
        }

        ProductSpecificConverter.FillProductSpecificStruct(descriptor);
        var defaultMpm = InternalMediaFamily.Value.GetDefaultPrintMode();
        // The current default cannot drop its own flag here. A new default can only be chosen by
        // setting the flag on another mode, which clears the old one below.
        var isUnsettingDefaultFlagForCurrentDefaultMpm = id == defaultMpm.Info.Id && !descriptor.DefaultPrintMode;
        if (isUnsettingDefaultFlagForCurrentDefaultMpm)
        {
          return MediaPrintModeActionResult.InvalidParameter;
        }

        // The old descriptor is logged before it is replaced on the next line.
        flog.LogMpmEdit(InternalMediaFamily.Value.Descriptor.Name, mpmToEdit.Info.Descriptor, descriptor);
        mpmToEdit.Info.Descriptor = descriptor;
        printModeService.UpdatePrintModeOnColori(mpmToEdit, defaultMpm.CmSet.GetCalibrationInterval(),
          defaultMpm.CmSet.HasMediaForCalibration()
            ? defaultMpm.CmSet.GetMediaForCalibration()
            : null, descriptor);

        // Do the persisting after changing the CMSet on Colori so at least the CMSet is correct.
        // In case persisting missed out, this gets send when it starts again.
        var mediaPrintModeDescriptor = mpmToEdit.Info.ToPersistType();
        persist.EditMediaPrintMode(InternalMediaFamily.Value.Id, mediaPrintModeDescriptor);

        // The edited mode is persisted first, and only then is the former default demoted and
        // persisted.
        if (descriptor.DefaultPrintMode && (id != defaultMpm.Info.Id))
        {
          defaultMpm.Info.Descriptor.DefaultPrintMode = false;
          persist.EditMediaPrintMode(InternalMediaFamily.Value.Id, defaultMpm.Info.ToPersistType());
        }

        FireFamilyChanged("Media print mode edited");
        return MediaPrintModeActionResult.OK;
      });
    }

    /// <summary>
    /// Returns false whenever the old descriptor is not factory installed, no matter what changed.
    /// Other fields, such as parameters or Enabled, never cause a true result.
    /// </summary>
    private static bool InvalidSettingsEditedForFactoryInstalledPrintMode(MediaPrintModeDescriptor oldDescriptor, MediaPrintModeDescriptor newDescriptor)
    {
      return (oldDescriptor.FactoryInstalled &&
              (oldDescriptor.FactoryInstalled != newDescriptor.FactoryInstalled ||
               oldDescriptor.G7 != newDescriptor.G7 ||
               oldDescriptor.Description != newDescriptor.Description ||
               oldDescriptor.Name != newDescriptor.Name));
    }

    /// <summary>
    /// The results keep the order of the input and hold one entry for each id given. An id that
    /// appears twice gets two entries and is passed on twice for deletion.
    /// </summary>
    List<IdentifiedMediaPrintModeActionResult> IMediaFamily.DeleteMediaPrintModes(List<int> printModeIds)
    {
      return activeObject.RunSynchronously(() =>
      {
        var results = new List<IdentifiedMediaPrintModeActionResult>(printModeIds.Count);
        var deletableMpmIds = new List<int>();

        foreach (int id in printModeIds)
        {
          // If no print mode is found, no problem, then we do not need to call DeletePrintMode.
          var mpm = InternalMediaFamily.Value.PrintModes.Find(pm => pm.Info.Id == id);
          var actionResult = DetermineDeleteMediaPrintModeActionResult(mpm);
          results.Add(new IdentifiedMediaPrintModeActionResult() { Id = id, Result = actionResult });
          if (actionResult == MediaPrintModeActionResult.OK)
            deletableMpmIds.Add(id);
        }
        // Only ids that gave OK are deleted. The change event fires even when none did, including
        // for an empty input list.
        ForceDeletePrintModes(deletableMpmIds);

        FireFamilyChanged("Media print mode deleted");
        return results;
      });
    }

    /// <summary>
    /// Neither the default mode nor a factory installed mode can be deleted, and both give
    /// InvalidParameter rather than a dedicated code.
    /// </summary>
    private MediaPrintModeActionResult DetermineDeleteMediaPrintModeActionResult(InternalMediaPrintMode internalMediaPrintMode)
    {
      MediaPrintModeActionResult mediaPrintModeActionResult;
      if (internalMediaPrintMode == null)
        mediaPrintModeActionResult = MediaPrintModeActionResult.PrintModeNotFound;
      else if (internalMediaPrintMode.Info.Descriptor.DefaultPrintMode || internalMediaPrintMode.Info.Descriptor.FactoryInstalled)
        mediaPrintModeActionResult = MediaPrintModeActionResult.InvalidParameter;
      else
        mediaPrintModeActionResult = MediaPrintModeActionResult.OK;
      return mediaPrintModeActionResult;
    }

    /// <summary>
    /// For each id, the CM set named by ToCmSetName is removed first. Then the ids are deleted from
    /// persist and finally from the family in memory, and no checks are made on the way.
    /// </summary>
    private void ForceDeletePrintModes(List<int> printModeIds)
    {
      printModeIds.ForEach(id => cmSets.Remove(id.ToCmSetName()));
      persist.DeleteMediaPrintModes(InternalMediaFamily.Value.Id, printModeIds);
      InternalMediaFamily.Value.DeletePrintModes(printModeIds);
    }

    /// <summary>
    /// Every print mode is removed with no default or factory checks and no change event.
    /// </summary>
    internal void ForceDeleteAllPrintModesFromPersistAndColori()
    {
      ForceDeletePrintModes(InternalMediaFamily.Value.PrintModes.Select(p => p.Info.Id).ToList());
    }

    /// <summary>
    /// Drops the print modes that are not factory installed (CM sets, persist, memory); the first
    /// print mode left becomes the default and is enabled.
    /// </summary>
    internal void RestoreFactoryInstalledPrintModes()
    {
      // This holds the family's own list, so after the delete it holds only the factory installed
      // modes that remain.
      var printModes = InternalMediaFamily.Value.PrintModes;
      ForceDeletePrintModes(printModes.Where(mpm => !mpm.Info.Descriptor.FactoryInstalled).Select(mpm => mpm.Info.Id).ToList());
      // Clearing every flag before setting index 0 leaves exactly one default. The Enabled flags
      // of the other modes are not changed.
      printModes.ForEach(mpm => mpm.Info.Descriptor.DefaultPrintMode = false);
      printModes[0].Info.Descriptor.DefaultPrintMode = true;
      printModes[0].Info.Descriptor.Enabled = true;
    }

    /// <summary>
    /// A name that is unknown or belongs to a disabled mode silently gives the default mode, and
    /// OverruledToDefault tells the caller this happened.
    /// </summary>
    CmsetMediaPrintModeResult IMediaFamily.GetCmsetForMediaPrintMode(string printModeName)
    {
      return activeObject.RunSynchronously(() =>
      {
        var overruledToDefault = false;

        var internalMediaPrintMode = InternalMediaFamily.Value.GetPrintMode(printModeName);
        if ((internalMediaPrintMode == null) || (!internalMediaPrintMode.Info.Descriptor.Enabled))
        {
          internalMediaPrintMode = InternalMediaFamily.Value.GetDefaultPrintMode();
          overruledToDefault = true;
        }

        var cmSetInterface = internalMediaPrintMode.CmSet;

        // The CM set name comes from the id of the mode actually returned, which after a fallback
        // is the default mode and not the one asked for.
        return new CmsetMediaPrintModeResult { CmSetName = internalMediaPrintMode.Info.Id.ToCmSetName(), CMSet = cmSetInterface, OverruledToDefault = overruledToDefault, MediaPrintModeName = internalMediaPrintMode.Info.Descriptor.Name };
      });
    }

    void IMediaFamily.CalibrationDone()
    {
      // Make sure this runs after flushing cmsets (done when this interface method is async and flushed before next calls).
      activeObject.Schedule(() =>
      {
        // Every mode is updated, and a single change event fires after all of them.
        foreach (var mpm in InternalMediaFamily.Value.PrintModes)
          printModeService.UpdatePrintModeAfterCalibration(mpm);
        FireFamilyChanged("Calibration done");
      });
    }

    internal void UpdateMediaFamilyAfterProfilesChanged()
    {
      foreach (var mpm in InternalMediaFamily.Value.PrintModes)
        printModeService.UpdatePrintModeAfterProfilesChanged(mpm);
    }

    /// <summary>
    /// Each mode's CM set is updated before the family descriptor records the media.
    /// </summary>
    void IMediaFamily.SetMediaForCalibration(MediaSpecification mediaForCalibration)
    {
      activeObject.Schedule(() =>
      {
        InternalMediaFamily.Value.PrintModes.ForEach(mpm => mpm.CmSet.SetMediaForCalibration(mediaForCalibration));
        InternalMediaFamily.Value.Descriptor.CalibrationMedia = mediaForCalibration;
        FireFamilyChanged("Media for calibration set");
      });
    }

    void IMediaFamily.ClearMediaForCalibration()
    {
      activeObject.Schedule(() =>
      {
        // When no media is set, nothing happens and no change event fires.
        var isCurrentMediaForCalibrationNotEmpty = (InternalMediaFamily.Value.Descriptor.CalibrationMedia != null);

        if (isCurrentMediaForCalibrationNotEmpty)
        {
          InternalMediaFamily.Value.PrintModes.ForEach(mpm => mpm.CmSet.ClearMediaForCalibration());
          InternalMediaFamily.Value.Descriptor.CalibrationMedia = null;
          FireFamilyChanged("Media for calibration cleared");
        }
      });
    }

    ColorManagementActionResult IMediaFamily.ClearAdjustment(int id, string halftone)
    {
      return activeObject.RunSynchronously(() =>
      {
        // The print mode is checked before the halftone, so when both are unknown the result is
        // UnknownPrintMode.
        if (!(InternalMediaFamily.Value.IsValidPrintModeId(id)))
          return ColorManagementActionResult.UnknownPrintMode;
        if (!(InternalMediaFamily.Value.IsValidHalftone(halftone)))
          return ColorManagementActionResult.UnknownHalftone;

        InternalMediaFamily.Value.GetPrintMode(id).CmSet.ClearAdjustment(halftone);
        FireFamilyChanged("Adjustment cleared");
        return ColorManagementActionResult.OK;
      });
    }

    AdjustmentResult IMediaFamily.GetAdjustment(int id, string halftone)
    {
      return activeObject.RunSynchronously(() =>
      {
        // The halftone is only asserted, not turned into a result code, unlike in ClearAdjustment
        // and SetAdjustment.
        Dus.Assert(InternalMediaFamily.Value.IsValidHalftone(halftone));

        var isPrintModeValid = InternalMediaFamily.Value.IsValidPrintModeId(id);
        // An unknown id does not fail. It gives the default mode's curve and sets DefaultMpm to
        // true so the caller can tell.
        if (!isPrintModeValid)
        {
          return new AdjustmentResult
          {
            AdjustmentCurve = InternalMediaFamily.Value.GetDefaultPrintMode().CmSet.GetAdjustment(halftone),
            DefaultMpm = true
          };
        }

        return new AdjustmentResult {
          AdjustmentCurve = InternalMediaFamily.Value.GetPrintMode(id).CmSet.GetAdjustment(halftone),
          DefaultMpm = false
        };
      });
    }

    ColorManagementActionResult IMediaFamily.SetAdjustment(int id, string halftone, CmykCurveSettings cmykCurveSettings)
    {
      return activeObject.RunSynchronously(() =>
      {
        var internalMediaPrintMode = InternalMediaFamily.Value.PrintModes.Find(pm => pm.Info.Id == id);
        if (internalMediaPrintMode == null)
          return ColorManagementActionResult.UnknownPrintMode;

        if (!(InternalMediaFamily.Value.IsValidHalftone(halftone)))
          return ColorManagementActionResult.UnknownHalftone;

        internalMediaPrintMode.CmSet.SetAdjustment(halftone, cmykCurveSettings);
        FireFamilyChanged("Adjustment set");
        return ColorManagementActionResult.OK;
      });
    }

    void IMediaFamily.SetCalibrationInterval(int calibrationInterval)
    {
      activeObject.Schedule(() =>
      {
        // Each CM set is updated before the family's own interval is stored, and one change event
        // follows.
        InternalMediaFamily.Value.PrintModes.ForEach(mpm => PrintModeService.UpdateCmSetWithUpdatedCalibrationInterval(mpm.CmSet, calibrationInterval));
        InternalMediaFamily.Value.SetCalibrationInterval(calibrationInterval);
        FireFamilyChanged("Calibration interval set");
      });
    }

    ColorManagementActionResult IMediaFamily.SetCalibration(int id, HalftoneSheetSide halftoneSheetSide, CMYKCurves curves)
    {
      return activeObject.RunSynchronously(() =>
      {
        var internalMediaPrintMode = InternalMediaFamily.Value.GetPrintMode(id);
        if (internalMediaPrintMode == null)
          return ColorManagementActionResult.UnknownPrintMode;

        if (!(InternalMediaFamily.Value.IsValidHalftone(halftoneSheetSide.Halftone)))
          return ColorManagementActionResult.UnknownHalftone;

        internalMediaPrintMode.CmSet.SetCalibration(halftoneSheetSide, curves);
        // The mode is updated from its new calibration here. ClearCalibration does the same, but
        // ClearCalibrationTarget does not.
        printModeService.UpdatePrintModeAfterCalibration(internalMediaPrintMode);

        FireFamilyChanged("Calibration set");
        return ColorManagementActionResult.OK;
      });
    }

    void IMediaFamily.ClearCalibrationTarget(int id, HalftoneSheetSide halftoneSheetSide)
    {
      activeObject.Schedule(() =>
      {
        var internalMediaPrintMode = InternalMediaFamily.Value.GetPrintMode(id);
        // This is a scheduled call with no result, so an unknown id or halftone just ends the work
        // without a change event.
        if ((internalMediaPrintMode == null) || (!InternalMediaFamily.Value.IsValidHalftone(halftoneSheetSide.Halftone)))
          return;

        internalMediaPrintMode.CmSet.ClearCalibrationTarget(halftoneSheetSide);
        FireFamilyChanged("Calibration target cleared");
      });
    }

    void IMediaFamily.ClearCalibration(int id, HalftoneSheetSide halftoneSheetSide)
    {
      activeObject.Schedule(() =>
      {
        var internalMediaPrintMode = InternalMediaFamily.Value.GetPrintMode(id);
        if ((internalMediaPrintMode == null) || (!InternalMediaFamily.Value.IsValidHalftone(halftoneSheetSide.Halftone)))
          return;

        internalMediaPrintMode.CmSet.ClearCalibration(halftoneSheetSide);
        printModeService.UpdatePrintModeAfterCalibration(internalMediaPrintMode);

        FireFamilyChanged("Calibration cleared");
      });
    }

    MediaFamilyInfo IMediaFamily.GetMediaFamilyInfo()
    {
      return activeObject.RunSynchronously(() => InternalMediaFamily.Value.Info);
    }

    #endregion IMediaFamily

    /// <summary>
    /// This does not go through activeObject, unlike the interface methods. The details are merged
    /// by key and the result is always Ok.
    /// </summary>
    internal MediaFamilyActionResult UpdateParameterDetails(List<ParameterDetail> parameterDetails)
    {
      var mf = InternalMediaFamily.Value;

      // ToList takes a copy before the list is changed below, so the log compares the old details
      // with the incoming ones.
      flog.LogRangeEdit(mf.Descriptor.Name, mf.ParameterDetails.ToList(), parameterDetails);

      // Merge by key: existing entries whose key comes in are dropped, and then all incoming
      // entries are appended. For example, existing {a, b} with incoming {b', c} gives {a, b', c}.
      mf.ParameterDetails.RemoveAll(ipd =>
        parameterDetails.Exists(pd => pd.Key == ipd.Key));
      mf.ParameterDetails.AddRange(parameterDetails);
      // The whole family is persisted, not just the details that changed.
      persist.EditMediaFamily(mf.ToPersistType());

      // The family's own list is passed, so receivers see the merged set rather than only the
      // incoming details.
      FireFamilyChanged("Parameter details updated", mf.ParameterDetails);

      return MediaFamilyActionResult.Ok;
    }

    // CalculateNextFreePrintModeIdCallback made `internal` by DUPJ-962.
    // Only the intended `Facade` may access it. Any client application should only use the proxy interface.
    internal delegate int CalculateNextFreePrintModeIdCallback();
    /// <summary>
    /// FireFamilyChanged calls this with the reason already prefixed by the family name, together
    /// with the current family info.
    /// </summary>
    internal delegate void MediaFamiliesChangedCallback(string reason, ChangedMediaFamily changedMediaFamily);
  }
}
