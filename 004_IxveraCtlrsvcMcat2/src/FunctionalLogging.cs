using System.Collections.Generic;
using System.Linq;
using Ixvera.IFace.Flogi;
using Ixvera.IFace.Mcat;

namespace Ixvera.Ctlrsvc.Mcat2
{
    /// <summary>
    /// Writes the catalog changes that a user sees to the functional log.
    /// </summary>
    internal class FunctionalLogging : IFunctionalLogging
    {
        private readonly FunctionalLog log;

        internal FunctionalLogging(FunctionalLog log)
        {
            this.log = log;
        }

        public void LogMediaPackImport(MediaPackImportMediaPackImportResult importResult, string importResultDetails, string mediaFamily)
        {
            log.Write("MediaPackImport", $"{importResult} family={mediaFamily} {importResultDetails}");
        }

        public void LogMediaEdit(Media oldMedia, Media newMedia)
        {
            log.Write("MediaEdit", $"{oldMedia?.Name} -> {newMedia?.Name}");
        }

        public void LogMpmEdit(string mediaFamily, MediaPrintModeDescriptor oldMpm, MediaPrintModeDescriptor newMpm)
        {
            log.Write("MediaPrintModeEdit", $"family={mediaFamily} {oldMpm?.Name} -> {newMpm?.Name}");
        }

        public void LogRangeEdit(string familyName, List<ParameterDetail> oldDetails, List<ParameterDetail> newDetails)
        {
            log.Write("RangeEdit", $"family={familyName} {string.Join(",", newDetails.Select(d => d.Key))}");
        }
    }
}
