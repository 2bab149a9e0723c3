/*
 * Holds one media family's state in memory: an id, a mutable descriptor, its print modes and its
 * parameter details, with lookups and edits over the print mode list. The constructor asserts that
 * at least one print mode is flagged DefaultPrintMode, and GetDefaultPrintMode and IsValidHalftone
 * rely on that. Print modes are found by Info.Id or by descriptor name, and each lookup returns
 * the first match or null.
 */
using System.Collections.Generic;
using System.Linq;
using Ixvera.Proglibs.Dus;
using Ixvera.IFace.Mcat;

namespace Ixvera.Ctlrsvc.Mcat2.InternalDataModel
{
    public class InternalMediaFamily
    {
        public int Id { get; }
        public MediaFamilyDescriptor Descriptor { get; set; }
        public List<InternalMediaPrintMode> PrintModes { get; }
        public List<ParameterDetail> ParameterDetails { get; }

        public InternalMediaFamily(int id, MediaFamilyDescriptor descriptor, InternalMediaPrintMode printMode, List<ParameterDetail> parameterDetails)
            : this(id, descriptor, new List<InternalMediaPrintMode> {printMode}, parameterDetails)
        {
        }

        public InternalMediaFamily(int id, MediaFamilyDescriptor descriptor, List<InternalMediaPrintMode> printModes, List<ParameterDetail> parameterDetails)
        {
            Dus.Assert(printModes.Exists(p=>p.Info.Descriptor.DefaultPrintMode), "Cannot create a media family without a default print mode");

            Id = id;
            Descriptor = descriptor;
            PrintModes = printModes;
            ParameterDetails = parameterDetails;
        }

        /// <summary>
        /// Builds a new MediaFamilyInfo on every read, so repeated reads yield distinct objects.
        /// Its print mode list holds each print mode's Info rather than the internal objects with
        /// their CM sets.
        /// </summary>
        public MediaFamilyInfo Info =>
            new MediaFamilyInfo(new MediaFamilyInfo
            {
                Id = Id,
                MediaPrintModes = PrintModes.Select(pm => pm.Info).ToList(),
                Descriptor = Descriptor
            });

        public InternalMediaPrintMode GetDefaultPrintMode()
        {
            // Find returns the first print mode flagged as default, so if several are flagged,
            // only the earliest in the list counts.
            InternalMediaPrintMode defaultPrintMode = PrintModes.Find(mpm => mpm.Info.Descriptor.DefaultPrintMode);
            Dus.Assert(defaultPrintMode != null, "Every family should have a default print mode");
            return defaultPrintMode;
        }

        public InternalMediaPrintMode GetPrintMode(string name)
        {
            return PrintModes.Find(mpm => mpm.Info.Descriptor.Name == name);
        }
        
        public InternalMediaPrintMode GetPrintMode(int id)
        {
            return PrintModes.Find(mpm => mpm.Info.Id == id);
        }

        public bool IsValidPrintModeId(int id)
        {
            return PrintModes.Exists(mpm => mpm.Info.Id == id);
        }

        public bool IsValidHalftone(string halftone)
        {
            // Halftones are checked only against the default print mode's profiles, so a halftone
            // listed only by another print mode is reported invalid.
            return GetDefaultPrintMode().Info.Descriptor.HalftoneProfiles.Exists(hf => hf.Halftone == halftone);
        }

        public void AddMediaPrintMode(InternalMediaPrintMode printMode)
        {
            PrintModes.Add(printMode);
        }

        public void EditPrintMode(InternalMediaPrintMode internalPrintMode)
        {
            // Replaces the entry in place, keeping the print mode's position in the list. The
            // match is by Info.Id, so the replacement must carry the id of the one it replaces.
            int index = PrintModes.FindIndex(pm => pm.Info.Id == internalPrintMode.Info.Id);
            Dus.Assert(index >= 0, "Trying to change a non existing print mode");
            PrintModes[index] = internalPrintMode;
            
        }

        public void DeletePrintModes(ICollection<int> printModeIds)
        {
            // Ids with no matching print mode are ignored.
            PrintModes.RemoveAll(pm => printModeIds.Contains(pm.Info.Id));
        }

        public void SetCalibrationInterval(int calibrationInterval)
        {
            Descriptor.CalibrationInterval = calibrationInterval;
        }
    }
}
