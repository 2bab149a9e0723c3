/*
 * Turns catalog edits and media pack imports into functional-log entries, each written under its
 * own category name. Edits are logged as the keys whose values changed, found by flattening the
 * old and new objects into key/value pairs and comparing the two sets.
 */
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
            // A key that appears in more than one of the three parameter lists is compared by its
            // last value on the old side, but it can be reported once for each time it appears on
            // the new side.
            log.Write("MediaEdit", $"{oldMedia.Name} {Changes(Values(oldMedia), Values(newMedia))}");
        }

        public void LogMpmEdit(string mediaFamily, MediaPrintModeDescriptor oldMpm, MediaPrintModeDescriptor newMpm)
        {
            log.Write("MediaPrintModeEdit", $"family={mediaFamily} {oldMpm.Name} {Changes(Values(oldMpm), Values(newMpm))}");
        }

        public void LogRangeEdit(string familyName, List<ParameterDetail> oldDetails, List<ParameterDetail> newDetails)
        {
            log.Write("RangeEdit", $"family={familyName} {Changes(oldDetails.Select(Value), newDetails.Select(Value))}");
        }

        private static IEnumerable<(string Key, string Value)> Values(Media media) =>
            media.GenericParameters.Concat(media.MediaParameters).Concat(media.AdjustmentParameters).Select(p => (p.Key, p.Value));

        private static IEnumerable<(string Key, string Value)> Values(MediaPrintModeDescriptor mpm) =>
            mpm.Parameters.Select(p => (p.Key, p.Value)).Prepend(("name", mpm.Name));

        /// <summary>
        /// A detail without a Range gives only "..", so the value reads ".. default 20" instead of
        /// "10..50 default 20".
        /// </summary>
        private static (string Key, string Value) Value(ParameterDetail detail) =>
            (detail.Key, $"{detail.Range?.Min}..{detail.Range?.Max} default {detail.Defaultvalue}");

        /// <summary>Each key whose new value differs from its old one, as "key: old -> new".</summary>
        private static string Changes(IEnumerable<(string Key, string Value)> before, IEnumerable<(string Key, string Value)> after)
        {
            // GroupBy with Last keeps the last value of a key that appears twice; ToDictionary
            // alone would throw on such duplicates.
            var old = before.GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.Last().Value);
            // Keys that exist only on the new side show an empty old value, and keys that exist
            // only on the old side are not reported. For old {a:1, b:2} and new {a:1, b:3, c:4},
            // the result is "b: 2 -> 3, c:  -> 4". When nothing differs, the result is an empty
            // string.
            return string.Join(", ", after.Where(p => !old.TryGetValue(p.Key, out var value) || value != p.Value)
                .Select(p => $"{p.Key}: {old.GetValueOrDefault(p.Key)} -> {p.Value}"));
        }
    }
}
