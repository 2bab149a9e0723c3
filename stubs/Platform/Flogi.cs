// Stand-in for the functional-logging server (Ixvera.IFace.Flogi), written from its callers: the
// import results MCat2 reports, and a log that writes each entry as one line to a file.
using System;
using System.IO;

namespace Ixvera.IFace.Flogi
{
    public enum MediaPackImportMediaPackImportResult
    {
        MediaPackImportMediaPackImportOkForMediaPackImportResult,
        MediaPackImportMediaPackProcessingFailedForMediaPackImportResult,
        MediaPackImportMediaPackExtractionFailure,
        MediaPackImportMediaPackParseFailurForMediaPackImportResult,
        MediaPackImportMediaFamilyNameMismatchForMediaPackImportResult,
        MediaPackImportMediaPackFamilyAlreadyExistsForMediaPackImportResult,
        MediaPackImportMediaFamilyNameTooLongForMediaPackImportResult,
        MediaPackImportIncompatibleMediaPackCompatibilityVersionForMediaPackImportResult,
        MediaPackImportIncompatibleMediaPackVersionForMediaPackImportResult,
        MediaPackImportMediaPackProfileInvalidForMediaPackImportResult,
        MediaPackImportMediaPackParseFailureDueToMissingHalftoneForMediaPackImportResult,
        MediaPackImportMediaPackParseFailureDueToUnknownHalftoneForMediaPackImportResult,
        MediaPackImportMediaPackParseFailureDueToMissingProfilesMediaPackImportResult
    }

    public class FunctionalLog
    {
        private readonly string file;
        private readonly object gate = new object();

        public FunctionalLog(string file)
        {
            this.file = file;
        }

        public void Write(string category, string entry)
        {
            lock (gate)
            {
                File.AppendAllText(file, $"{DateTime.Now:O} {category}: {entry}{Environment.NewLine}");
            }
        }
    }
}
