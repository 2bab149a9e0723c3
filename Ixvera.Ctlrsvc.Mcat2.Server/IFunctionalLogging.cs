/*
 * Declares the calls that record functional log entries for a media pack import result and for
 * edits to media, print mode descriptors and family parameter details.
 */
using System.Collections.Generic;
using Ixvera.IFace.Flogi;
using Ixvera.IFace.Mcat;

// Ignore Spelling: Mpm

namespace Ixvera.Ctlrsvc.Mcat2
{
    public interface IFunctionalLogging
    {
        void LogMediaPackImport(MediaPackImportMediaPackImportResult importResult, string importResultDetails,
            string mediaFamily);
        /// <summary>
        /// Each edit call takes the old and the new value together, so one entry can show both
        /// sides of the change.
        /// </summary>
        void LogMediaEdit(Media oldMedia, Media newMedia);
        void LogMpmEdit(string mediaFamily, MediaPrintModeDescriptor oldMpm, MediaPrintModeDescriptor newMpm);
        void LogRangeEdit(string familyName, List<ParameterDetail> oldDetails, List<ParameterDetail> newDetails);
    }
}
