/*
 * Converts media descriptions between flat key/value Parameter lists (generic, media, adjustment
 * and print-mode lists) and typed properties on Media, ProductSpecificParameters and
 * ProductSpecificPrintModeParameters. The Fill methods parse lists into typed values by switching
 * on snake_case keys; enum text has its underscores removed and is matched without regard to case.
 * The Update methods go the other way: they turn typed values back into strings, and
 * InternalParameterDetails says which list each key belongs to. CompleteParameters builds any
 * missing list from typed values, defaults and backup values, then parses the lists back so both
 * forms agree. Other helpers swap the two measured sheet size deltas for absolute sizes and back,
 * and keep the mirror entry in step with the surfacea394 surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixvera.IFace.Mcat;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.Mcat2
{
    /// <summary>
    /// Holds no state: every member is static and works only on the objects passed in. The two key
    /// constants are shared by the parse switch, the build switch and the mirror helpers.
    /// </summary>
    static class ProductSpecificConverter
    {
        /// <summary>
        /// Reads the thirteen generic entries from media.GenericParameters and copies them onto the
        /// typed Media properties; CompleteParameters calls it once that list is complete. Each key
        /// is looked up with List.Find, so only the first entry with a key counts and later
        /// duplicates are ignored. A missing key makes Find return null, and the following .Value
        /// throws a NullReferenceException. That exception, like any FormatException or
        /// OverflowException from parsing, is caught below and handed to Dus.FatalException.
        /// </summary>
        internal static void FillGenerics(Ixvera.IFace.Mcat.Media media)
        {
            #region Predicates
            // Each predicate compares the key with ordinal, case-sensitive string equality, so an
            // entry keyed "Name" or "name " does not match and counts as missing, which ends the
            // method in the catch.
            bool IsName(Parameter p) { return p.Key == "name"; }

            bool IsType(Parameter p) { return p.Key == "type"; }

            bool IsTab(Parameter p) { return p.Key == "is_tab"; }

            bool IsInsert(Parameter p) { return p.Key == "is_insert"; }

            bool IsWidth(Parameter p) { return p.Key == "width"; }

            bool IsLength(Parameter p) { return p.Key == "length"; }

            bool IsWeight(Parameter p) { return p.Key == "weight"; }

            bool IsColorName(Parameter p) { return p.Key == "color_name"; }

            bool IsPunchCount(Parameter p) { return p.Key == "punch_count"; }

            bool IsCycleLength(Parameter p) { return p.Key == "cycle_length"; }

            bool IsRgbValue(Parameter p) { return p.Key == "rgb_value"; }

            bool IsThickness(Parameter p) { return p.Key == "thickness"; }

            bool IsThicknessAccuracy(Parameter p) { return p.Key == "thickness_accuracy"; }
            #endregion

            // This is the media's own list; it is only read here, never changed.
            List<Parameter> generics = media.GenericParameters;
            try
            {
                // The first eleven values are parsed into locals before anything is assigned, so a
                // failure among them leaves every typed property on media as it was.
                string name = generics.Find(IsName).Value;
                string type = generics.Find(IsType).Value;
                // Boolean.Parse accepts "true" or "false" in any letter case, with surrounding
                // white space. Both the lowercase text written by UpdateGenericParameterList and a
                // capitalised "True" pass; "1", "yes" or an empty value throw FormatException.
                bool isTab = Boolean.Parse(generics.Find(IsTab).Value);
                bool isInsert = Boolean.Parse(generics.Find(IsInsert).Value);
                // Int32.Parse takes an optional sign and decimal digits only. "210" gives 210,
                // while "210.0", "210mm" or a number beyond 2147483647 throws and sends control to
                // the catch.
                int width = Int32.Parse(generics.Find(IsWidth).Value);
                int length = Int32.Parse(generics.Find(IsLength).Value);
                int weight = Int32.Parse(generics.Find(IsWeight).Value);
                string colorName = generics.Find(IsColorName).Value;
                int punchCount = Int32.Parse(generics.Find(IsPunchCount).Value);
                int cycleLength = Int32.Parse(generics.Find(IsCycleLength).Value);
                // rgb_value is read as a plain decimal integer, so the stored text must be base
                // 10; hex notation such as "0xFF0000" is rejected by Int32.Parse.
                int rgb_value = Int32.Parse(generics.Find(IsRgbValue).Value);
                media.Name = name;
                media.Type = type;
                media.IsTab = isTab;
                media.IsInsert = isInsert;
                media.Width = width;
                media.Length = length;
                media.Weight = weight;
                media.ColorName = colorName;
                media.PunchCount = punchCount;
                media.CycleLength = cycleLength;
                media.RgbValue = rgb_value;
                // Thickness is parsed only after the eleven properties above have been assigned. A
                // bad thickness or thickness_accuracy therefore leaves media with new values from
                // name through rgb_value but its old thickness values.
                media.Thickness = Int32.Parse(
                    generics.Find(IsThickness).Value);
                int thicknessAccuracy =
                    Int32.Parse(generics.Find(IsThicknessAccuracy).Value);
                // Only a positive accuracy is copied. The stored "0" that
                // UpdateGenericParameterList writes for a null ThicknessAccuracy leaves the
                // property at whatever it held, and a negative value such as "-3" is skipped the
                // same way.
                if (thicknessAccuracy > 0)
                {
                    media.ThicknessAccuracy = thicknessAccuracy;
                }
            }
            catch (Exception e)
            {
                // Every exception from the block arrives here, whichever key caused it; it is
                // passed on as it is, and this code adds no key name to it.
                Ixvera.Proglibs.Dus.Dus.FatalException(e);
            }
        }

        /// <summary>
        /// Both keys are constants, so they can serve as case labels in the parse and build
        /// switches and also as lookup keys in VerifyAddDependantA394Parameters and
        /// getDefaultValueForDependantParameter; a change to one spelling reaches all four places.
        /// </summary>
        const string surfaceKeyA394 = "surfacea394";
        const string mirrorKey = "mirror";

        /// <summary>
        /// Builds a new ProductSpecificParameters from the media and adjustment lists and stores it
        /// on media, replacing the previous struct. Only keys present in the lists are set; other
        /// properties keep their initial value in the new object. A key without a case is traced
        /// and skipped, but any value that fails to parse aborts the whole conversion.
        /// </summary>
        internal static void FillProductSpecificStruct(Ixvera.IFace.Mcat.Media media)
        {
            // A new list is made from the media parameters, so AddRange below extends this local
            // list and not media.MediaParameters itself.
            List<Parameter> parameters =
                new List<Parameter>(media.MediaParameters);
            // Adjustment entries follow media entries, and a later entry overwrites an earlier one
            // in the switch, so an adjustment with the same key as a media parameter wins. For
            // example, media "fix_speed"="3" followed by adjustment "fix_speed"="5" leaves
            // FixSpeed at 5.
            parameters.AddRange(media.AdjustmentParameters);

            try
            {
                // The struct is stored on media only after the loop finishes, so a failure on any
                // key leaves media.ProductSpecificParameters untouched.
                ProductSpecificParameters psp =
                    new ProductSpecificParameters();
                // An exception thrown inside the lambda leaves List.ForEach at once and reaches
                // the catch below, so entries after the failing one are not visited.
                parameters.ForEach((p) =>
                {
                    switch (p.Key)
                    {
                        // Enum text is normalised by removing every underscore and matching member
                        // names without regard to case. "coated_1sided" becomes "coated1sided",
                        // which matches Coated1Sided. ConvertFromCamelCase writes the underscored
                        // form back, so values round-trip through the two directions.
                        case "surface":
                            // Enum.Parse also accepts a numeric string such as "3", even one that
                            // names no member. Such a value is stored as it is and later falls to
                            // the default branch of ConvertFromCamelCase(Surface), which calls
                            // Dus.Fatal.
                            psp.Surface = (Surface)Enum.Parse(
                            typeof(Surface), p.Value.Replace("_", ""), true);
                            break;
                        case "oriented":
                            // Boolean fields accept "true" or "false" in any case. AddParam writes
                            // them lowercase and AddMirrorTrueToMedia writes "True"; both parse
                            // here.
                            psp.Oriented = Boolean.Parse(p.Value);
                            break;
                        // The two measured size deltas are plain integers here.
                        // PerformDirtyHackTrident(Media) and UndoDirtyHackTrident convert between
                        // these deltas and the absolute keys measured_x_sheet_size_lef and _sef.
                        // Those absolute keys have no case in this switch, so if they arrive here
                        // they are only traced.
                        case "measured_x_sheet_size_delta_lef":
                            psp.MeasuredXSheetSizeDeltaLef = Int32.Parse(p.Value);
                            break;
                        case "measured_x_sheet_size_delta_sef":
                            psp.MeasuredXSheetSizeDeltaSef = Int32.Parse(p.Value);
                            break;
                        // The lef geometry block repeats one pattern for two indices: elongation,
                        // trapezium, x and z offsets, s adjust and diamond shape, followed by five
                        // non-linear elongation and five non-linear length values. Each case is an
                        // independent Int32.Parse into the matching property, and the order of the
                        // cases has no effect.
                        case "x_elongation_1_lef":
                            psp.XElongation1Lef = Int32.Parse(p.Value);
                            break;
                        case "trapezium_1_lef":
                            psp.Trapezium1Lef = Int32.Parse(p.Value);
                            break;
                        case "x_offset_1_lef":
                            psp.XOffset1Lef = Int32.Parse(p.Value);
                            break;
                        case "z_offset_1_lef":
                            psp.ZOffset1Lef = Int32.Parse(p.Value);
                            break;
                        case "s_adjust_1_lef":
                            psp.SAdjust1Lef = Int32.Parse(p.Value);
                            break;
                        case "diamond_shape_adjust_1_lef":
                            psp.DiamondShapeAdjust1Lef = Int32.Parse(p.Value);
                            break;
                        // The two digits in each non-linear key map to the two digits in the
                        // property name in the same order: x_non_linear_elongation_1_3_lef feeds
                        // XNonLinearElongation13Lef.
                        case "x_non_linear_elongation_1_1_lef":
                            psp.XNonLinearElongation11Lef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_elongation_1_2_lef":
                            psp.XNonLinearElongation12Lef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_elongation_1_3_lef":
                            psp.XNonLinearElongation13Lef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_elongation_1_4_lef":
                            psp.XNonLinearElongation14Lef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_elongation_1_5_lef":
                            psp.XNonLinearElongation15Lef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_length_1_1_lef":
                            psp.XNonLinearLength11Lef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_length_1_2_lef":
                            psp.XNonLinearLength12Lef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_length_1_3_lef":
                            psp.XNonLinearLength13Lef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_length_1_4_lef":
                            psp.XNonLinearLength14Lef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_length_1_5_lef":
                            psp.XNonLinearLength15Lef = Int32.Parse(p.Value);
                            break;
                        // Index 2 repeats the index 1 set key for key, with "_2_" in place of
                        // "_1_". A key misspelled in either part falls through to the default
                        // trace rather than failing.
                        case "x_elongation_2_lef":
                            psp.XElongation2Lef = Int32.Parse(p.Value);
                            break;
                        case "trapezium_2_lef":
                            psp.Trapezium2Lef = Int32.Parse(p.Value);
                            break;
                        case "x_offset_2_lef":
                            psp.XOffset2Lef = Int32.Parse(p.Value);
                            break;
                        case "z_offset_2_lef":
                            psp.ZOffset2Lef = Int32.Parse(p.Value);
                            break;
                        case "s_adjust_2_lef":
                            psp.SAdjust2Lef = Int32.Parse(p.Value);
                            break;
                        case "diamond_shape_adjust_2_lef":
                            psp.DiamondShapeAdjust2Lef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_elongation_2_1_lef":
                            psp.XNonLinearElongation21Lef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_elongation_2_2_lef":
                            psp.XNonLinearElongation22Lef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_elongation_2_3_lef":
                            psp.XNonLinearElongation23Lef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_elongation_2_4_lef":
                            psp.XNonLinearElongation24Lef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_elongation_2_5_lef":
                            psp.XNonLinearElongation25Lef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_length_2_1_lef":
                            psp.XNonLinearLength21Lef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_length_2_2_lef":
                            psp.XNonLinearLength22Lef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_length_2_3_lef":
                            psp.XNonLinearLength23Lef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_length_2_4_lef":
                            psp.XNonLinearLength24Lef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_length_2_5_lef":
                            psp.XNonLinearLength25Lef = Int32.Parse(p.Value);
                            break;
                        // The sef block mirrors the lef block with the suffix "_sef". A value
                        // given only for lef leaves the sef property at its initial value, because
                        // nothing is copied across sides.
                        case "x_elongation_1_sef":
                            psp.XElongation1Sef = Int32.Parse(p.Value);
                            break;
                        case "trapezium_1_sef":
                            psp.Trapezium1Sef = Int32.Parse(p.Value);
                            break;
                        case "x_offset_1_sef":
                            psp.XOffset1Sef = Int32.Parse(p.Value);
                            break;
                        case "z_offset_1_sef":
                            psp.ZOffset1Sef = Int32.Parse(p.Value);
                            break;
                        case "s_adjust_1_sef":
                            psp.SAdjust1Sef = Int32.Parse(p.Value);
                            break;
                        case "diamond_shape_adjust_1_sef":
                            psp.DiamondShapeAdjust1Sef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_elongation_1_1_sef":
                            psp.XNonLinearElongation11Sef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_elongation_1_2_sef":
                            psp.XNonLinearElongation12Sef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_elongation_1_3_sef":
                            psp.XNonLinearElongation13Sef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_elongation_1_4_sef":
                            psp.XNonLinearElongation14Sef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_elongation_1_5_sef":
                            psp.XNonLinearElongation15Sef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_length_1_1_sef":
                            psp.XNonLinearLength11Sef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_length_1_2_sef":
                            psp.XNonLinearLength12Sef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_length_1_3_sef":
                            psp.XNonLinearLength13Sef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_length_1_4_sef":
                            psp.XNonLinearLength14Sef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_length_1_5_sef":
                            psp.XNonLinearLength15Sef = Int32.Parse(p.Value);
                            break;
                        case "x_elongation_2_sef":
                            psp.XElongation2Sef = Int32.Parse(p.Value);
                            break;
                        case "trapezium_2_sef":
                            psp.Trapezium2Sef = Int32.Parse(p.Value);
                            break;
                        case "x_offset_2_sef":
                            psp.XOffset2Sef = Int32.Parse(p.Value);
                            break;
                        case "z_offset_2_sef":
                            psp.ZOffset2Sef = Int32.Parse(p.Value);
                            break;
                        case "s_adjust_2_sef":
                            psp.SAdjust2Sef = Int32.Parse(p.Value);
                            break;
                        case "diamond_shape_adjust_2_sef":
                            psp.DiamondShapeAdjust2Sef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_elongation_2_1_sef":
                            psp.XNonLinearElongation21Sef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_elongation_2_2_sef":
                            psp.XNonLinearElongation22Sef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_elongation_2_3_sef":
                            psp.XNonLinearElongation23Sef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_elongation_2_4_sef":
                            psp.XNonLinearElongation24Sef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_elongation_2_5_sef":
                            psp.XNonLinearElongation25Sef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_length_2_1_sef":
                            psp.XNonLinearLength21Sef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_length_2_2_sef":
                            psp.XNonLinearLength22Sef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_length_2_3_sef":
                            psp.XNonLinearLength23Sef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_length_2_4_sef":
                            psp.XNonLinearLength24Sef = Int32.Parse(p.Value);
                            break;
                        case "x_non_linear_length_2_5_sef":
                            psp.XNonLinearLength25Sef = Int32.Parse(p.Value);
                            break;
                        // Front and back shifts, the curl values and x_elongation are single
                        // integers with no lef/sef or index variant. x_elongation sets only
                        // XElongation, not XElongation1Lef or the other indexed properties.
                        case "x_shift_front":
                            psp.XShiftFront = Int32.Parse(p.Value);
                            break;
                        case "z_shift_front":
                            psp.ZShiftFront = Int32.Parse(p.Value);
                            break;
                        case "x_shift_back":
                            psp.XShiftBack = Int32.Parse(p.Value);
                            break;
                        case "z_shift_back":
                            psp.ZShiftBack = Int32.Parse(p.Value);
                            break;
                        case "side1_curl":
                            psp.Side1Curl = Int32.Parse(p.Value);
                            break;
                        case "side2_curl":
                            psp.Side2Curl = Int32.Parse(p.Value);
                            break;
                        case "duplex_curl":
                            psp.DuplexCurl = Int32.Parse(p.Value);
                            break;
                        case "x_elongation":
                            psp.XElongation = Int32.Parse(p.Value);
                            break;
                        // coated uses the two-member Coating enum, so only "uncoated" and "coated"
                        // (in any case, underscores ignored) name members;
                        // ConvertFromCamelCase(Coating) writes the same two spellings back.
                        case "coated":
                            psp.Coated = (Coating)Enum.Parse(
                                typeof(Coating), p.Value.Replace("_", ""), true);
                            break;
                        // media_family, original_media_id and version are stored as raw strings
                        // without any parsing, so any text, an empty one included, is accepted as
                        // given.
                        case "media_family":
                            psp.MediaFamily = p.Value;
                            break;
                        case "front_printable":
                            psp.FrontPrintable = Boolean.Parse(p.Value);
                            break;
                        case "back_printable":
                            psp.BackPrintable = Boolean.Parse(p.Value);
                            break;
                        case "suitable_for_qa":
                            psp.SuitableForQa = Boolean.Parse(p.Value);
                            break;
                        case "front_suitable_for_nfd":
                            psp.FrontSuitableForNfd = Boolean.Parse(p.Value);
                            break;
                        case "back_suitable_for_nfd":
                            psp.BackSuitableForNfd = Boolean.Parse(p.Value);
                            break;
                        case "original_media_id":
                            psp.OriginalMediaId = p.Value;
                            break;
                        case "version":
                            psp.Version = p.Value;
                            break;
                        // The pb_sep group has a lef half and a sef half. Each half has push,
                        // vertical, lower and landing phases, with a delay, a duration and a
                        // pressure for every phase: twelve integers per half.
                        case "fix_imp_fan_pressure":
                            psp.FixImpFanPressure = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_lef_push_delay":
                            psp.PbSepLefPushDelay = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_lef_push_duration":
                            psp.PbSepLefPushDuration = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_lef_push_pressure":
                            psp.PbSepLefPushPressure = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_lef_vertical_delay":
                            psp.PbSepLefVerticalDelay = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_lef_vertical_duration":
                            psp.PbSepLefVerticalDuration = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_lef_vertical_pressure":
                            psp.PbSepLefVerticalPressure = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_lef_lower_delay":
                            psp.PbSepLefLowerDelay = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_lef_lower_duration":
                            psp.PbSepLefLowerDuration = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_lef_lower_pressure":
                            psp.PbSepLefLowerPressure = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_lef_landing_delay":
                            psp.PbSepLefLandingDelay = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_lef_landing_duration":
                            psp.PbSepLefLandingDuration = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_lef_landing_pressure":
                            psp.PbSepLefLandingPressure = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_sef_push_delay":
                            psp.PbSepSefPushDelay = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_sef_push_duration":
                            psp.PbSepSefPushDuration = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_sef_push_pressure":
                            psp.PbSepSefPushPressure = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_sef_vertical_delay":
                            psp.PbSepSefVerticalDelay = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_sef_vertical_duration":
                            psp.PbSepSefVerticalDuration = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_sef_vertical_pressure":
                            psp.PbSepSefVerticalPressure = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_sef_lower_delay":
                            psp.PbSepSefLowerDelay = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_sef_lower_duration":
                            psp.PbSepSefLowerDuration = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_sef_lower_pressure":
                            psp.PbSepSefLowerPressure = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_sef_landing_delay":
                            psp.PbSepSefLandingDelay = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_sef_landing_duration":
                            psp.PbSepSefLandingDuration = Int32.Parse(p.Value);
                            break;
                        case "pb_sep_sef_landing_pressure":
                            psp.PbSepSefLandingPressure = Int32.Parse(p.Value);
                            break;
                        // Pass offsets come as x, s and z for lef and sef, once for pass1 and once
                        // for pass2: twelve keys, each parsed on its own.
                        case "x_offset_lef_pass1":
                            psp.XOffsetLefPass1 = Int32.Parse(p.Value);
                            break;
                        case "s_offset_lef_pass1":
                            psp.SOffsetLefPass1 = Int32.Parse(p.Value);
                            break;
                        case "z_offset_lef_pass1":
                            psp.ZOffsetLefPass1 = Int32.Parse(p.Value);
                            break;
                        case "x_offset_sef_pass1":
                            psp.XOffsetSefPass1 = Int32.Parse(p.Value);
                            break;
                        case "s_offset_sef_pass1":
                            psp.SOffsetSefPass1 = Int32.Parse(p.Value);
                            break;
                        case "z_offset_sef_pass1":
                            psp.ZOffsetSefPass1 = Int32.Parse(p.Value);
                            break;
                        case "x_offset_lef_pass2":
                            psp.XOffsetLefPass2 = Int32.Parse(p.Value);
                            break;
                        case "s_offset_lef_pass2":
                            psp.SOffsetLefPass2 = Int32.Parse(p.Value);
                            break;
                        case "z_offset_lef_pass2":
                            psp.ZOffsetLefPass2 = Int32.Parse(p.Value);
                            break;
                        case "x_offset_sef_pass2":
                            psp.XOffsetSefPass2 = Int32.Parse(p.Value);
                            break;
                        case "s_offset_sef_pass2":
                            psp.SOffsetSefPass2 = Int32.Parse(p.Value);
                            break;
                        case "z_offset_sef_pass2":
                            psp.ZOffsetSefPass2 = Int32.Parse(p.Value);
                            break;
                        // ip_nfc_dotgain_type maps text such as "inkjet_coated" to
                        // NfcDotgain.InkjetCoated once the underscore is removed;
                        // ConvertFromCamelCase(NfcDotgain) gives back "inkjet_coated".
                        case "ip_nfc_dotgain_type":
                            psp.IpNfcDotgainType = (NfcDotgain)Enum.Parse(
                                typeof(NfcDotgain), p.Value.Replace("_", ""), true);
                            break;
                        // The nfc colour settings come in a plain set and an "_even" set with the
                        // same channel suffixes. Each is an independent integer, so the two sets
                        // may hold different values.
                        case "ip_nfc_color_setting_step2cor_c":
                            psp.IpNfcColorSettingStep2corC = Int32.Parse(p.Value);
                            break;
                        case "ip_nfc_color_setting_step2cor_m":
                            psp.IpNfcColorSettingStep2corM = Int32.Parse(p.Value);
                            break;
                        case "ip_nfc_color_setting_kgw_k":
                            psp.IpNfcColorSettingKgwK = Int32.Parse(p.Value);
                            break;
                        case "ip_nfc_color_setting_kgw_c":
                            psp.IpNfcColorSettingKgwC = Int32.Parse(p.Value);
                            break;
                        case "ip_nfc_color_setting_kgw_m":
                            psp.IpNfcColorSettingKgwM = Int32.Parse(p.Value);
                            break;
                        // ColorCurve and NfcDotgain share the names Uncoated, InkjetCoated and
                        // OffsetCoated but are different enums, so the key decides which one is
                        // parsed; ColorCurve has Linear where NfcDotgain has Custom.
                        case "ip_color_curve_type":
                            psp.IpColorCurveType = (ColorCurve)Enum.Parse(
                                typeof(ColorCurve), p.Value.Replace("_", ""), true);
                            break;
                        case "ip_side_shooter_treshold":
                            psp.IpSideShooterTreshold = Int32.Parse(p.Value);
                            break;
                        // For ip_group_curve_type, "group_3" and "group3" both normalise to
                        // "group3" and match Group3, and "linear" matches Linear. The build side
                        // writes "group3" with no underscore.
                        case "ip_group_curve_type":
                            psp.IpGroupCurveType = (GroupCurve)Enum.Parse(
                                typeof(GroupCurve), p.Value.Replace("_", ""), true);
                            break;
                        case "ip_nfc_color_setting_step2cor_mask":
                            psp.IpNfcColorSettingStep2corMask = Int32.Parse(p.Value);
                            break;
                        case "ip_nfc_color_setting_step2cor_k":
                            psp.IpNfcColorSettingStep2corK = Int32.Parse(p.Value);
                            break;
                        case "ip_nfc_color_setting_step2cor_c_even":
                            psp.IpNfcColorSettingStep2corCEven = Int32.Parse(p.Value);
                            break;
                        case "ip_nfc_color_setting_step2cor_m_even":
                            psp.IpNfcColorSettingStep2corMEven = Int32.Parse(p.Value);
                            break;
                        case "ip_nfc_color_setting_kgw_k_even":
                            psp.IpNfcColorSettingKgwKEven = Int32.Parse(p.Value);
                            break;
                        case "ip_nfc_color_setting_kgw_c_even":
                            psp.IpNfcColorSettingKgwCEven = Int32.Parse(p.Value);
                            break;
                        case "ip_nfc_color_setting_kgw_m_even":
                            psp.IpNfcColorSettingKgwMEven = Int32.Parse(p.Value);
                            break;
                        case "ip_nfc_color_setting_step2cor_mask_even":
                            psp.IpNfcColorSettingStep2corMaskEven = Int32.Parse(p.Value);
                            break;
                        case "ip_nfc_color_setting_step2cor_k_even":
                            psp.IpNfcColorSettingStep2corKEven = Int32.Parse(p.Value);
                            break;
                        case "ip_spit_mode_strategy":
                            psp.IpSpitModeStrategy = Int32.Parse(p.Value);
                            break;
                        // The sentry trigger levels are integers per pass, while
                        // sentry_disable_duplex is a boolean, so "0" is valid for a level but
                        // rejected for the flag.
                        case "sentry_trigger_level_pass1":
                            psp.SentryTriggerLevelPass1 = Int32.Parse(p.Value);
                            break;
                        case "sentry_trigger_level_pass2":
                            psp.SentryTriggerLevelPass2 = Int32.Parse(p.Value);
                            break;
                        case "sentry_disable_duplex":
                            psp.SentryDisableDuplex = Boolean.Parse(p.Value);
                            break;
                        // surface9000 parses into the Surface9000 enum and is kept apart from
                        // "surface", so one media can carry both; each has its own
                        // ConvertFromCamelCase overload for the return direction.
                        case "surface9000":
                            psp.Surface9000 = (Surface9000)Enum.Parse(
                                typeof(Surface9000), p.Value.Replace("_", ""), true);
                            break;
                        // shape parses into CustomShape: "letter_head" becomes "letterhead" and
                        // matches LetterHead.
                        case "shape":
                            psp.Shape = (CustomShape)Enum.Parse(
                                typeof(CustomShape), p.Value.Replace("_", ""), true);
                            break;
                        case "pickup_air":
                            psp.PickupAir = Int32.Parse(p.Value);
                            break;
                        // The side1 and side2 registration, magnification and end toner entries
                        // pair up by prefix. "transfer" has no side prefix and is a separate
                        // property from side1_transfer and side2_transfer.
                        case "side1_top_regist":
                            psp.Side1TopRegist = Int32.Parse(p.Value);
                            break;
                        case "side1_side_regist":
                            psp.Side1SideRegist = Int32.Parse(p.Value);
                            break;
                        case "side1_hmag":
                            psp.Side1Hmag = Int32.Parse(p.Value);
                            break;
                        case "side1_vmag":
                            psp.Side1Vmag = Int32.Parse(p.Value);
                            break;
                        case "side1_end_toner_adj":
                            psp.Side1EndTonerAdj = Int32.Parse(p.Value);
                            break;
                        case "side1_end_toner":
                            psp.Side1EndToner = Int32.Parse(p.Value);
                            break;
                        case "transfer":
                            psp.Transfer = Int32.Parse(p.Value);
                            break;
                        case "side2_top_regist":
                            psp.Side2TopRegist = Int32.Parse(p.Value);
                            break;
                        case "side2_side_regist":
                            psp.Side2SideRegist = Int32.Parse(p.Value);
                            break;
                        case "side2_hmag":
                            psp.Side2Hmag = Int32.Parse(p.Value);
                            break;
                        case "side2_vmag":
                            psp.Side2Vmag = Int32.Parse(p.Value);
                            break;
                        case "side2_end_toner_adj":
                            psp.Side2EndTonerAdj = Int32.Parse(p.Value);
                            break;
                        case "side2_end_toner":
                            psp.Side2EndToner = Int32.Parse(p.Value);
                            break;
                        case "side2_transfer":
                            psp.Side2Transfer = Int32.Parse(p.Value);
                            break;
                        // surfacea388 adds Matte and TransparentFilm to the common surface names.
                        // "transparent_film" and "film_transparency" normalise to different texts
                        // and so select different members.
                        case "surfacea388":
                            psp.Surfacea388 = (Surfacea388)Enum.Parse(
                                typeof(Surfacea388), p.Value.Replace("_", ""), true);
                            break;
                        // The finishing entries type3_id, punch_hole, saddle, fold, saddle_fold
                        // and gloss are integers, so a flag-like value such as "true" throws here
                        // and aborts the conversion.
                        case "type3_id":
                            psp.Type3Id = Int32.Parse(p.Value);
                            break;
                        case "punch_hole":
                            psp.PunchHole = Int32.Parse(p.Value);
                            break;
                        case "saddle":
                            psp.Saddle = Int32.Parse(p.Value);
                            break;
                        case "fold":
                            psp.Fold = Int32.Parse(p.Value);
                            break;
                        case "saddle_fold":
                            psp.SaddleFold = Int32.Parse(p.Value);
                            break;
                        case "gloss":
                            psp.Gloss = Int32.Parse(p.Value);
                            break;
                        // In this range the booleans are side_regist_auto, toner_quantity,
                        // second_side_of_two_sided_sheet, revise_scrape, side2_top_auto_regist and
                        // mirror; the neighbouring entries are integers and reject "true"/"false".
                        case "side_regist_auto":
                            psp.SideRegistAuto = Boolean.Parse(p.Value);
                            break;
                        case "fix_speed":
                            psp.FixSpeed = Int32.Parse(p.Value);
                            break;
                        case "fix_pressure":
                            psp.FixPressure = Int32.Parse(p.Value);
                            break;
                        case "transfer_bias":
                            psp.TransferBias = Int32.Parse(p.Value);
                            break;
                        case "toner_quantity":
                            psp.TonerQuantity = Boolean.Parse(p.Value);
                            break;
                        case "itb_cleaning_bias":
                            psp.ItbCleaningBias = Int32.Parse(p.Value);
                            break;
                        case "loop":
                            psp.Loop = Int32.Parse(p.Value);
                            break;
                        case "regist_speed":
                            psp.RegistSpeed = Int32.Parse(p.Value);
                            break;
                        case "top_blank":
                            psp.TopBlank = Int32.Parse(p.Value);
                            break;
                        case "bottom_blank":
                            psp.BottomBlank = Int32.Parse(p.Value);
                            break;
                        case "carrier_air":
                            psp.CarrierAir = Int32.Parse(p.Value);
                            break;
                        case "second_side_of_two_sided_sheet":
                            psp.SecondSideOfTwoSidedSheet = Boolean.Parse(p.Value);
                            break;
                        // Tilt (bottom, left, right), trapez (height, bottom, top) and rangle
                        // (length, bottom, top) come in a side1 set and a side2 set. End toner
                        // level and value are properties of their own, separate from
                        // side1_end_toner and side1_end_toner_adj above.
                        case "side1_tilt_bottom":
                            psp.Side1TiltBottom = Int32.Parse(p.Value);
                            break;
                        case "side1_tilt_left":
                            psp.Side1TiltLeft = Int32.Parse(p.Value);
                            break;
                        case "side1_tilt_right":
                            psp.Side1TiltRight = Int32.Parse(p.Value);
                            break;
                        case "side1_trapez_height":
                            psp.Side1TrapezHeight = Int32.Parse(p.Value);
                            break;
                        case "side1_trapez_bottom":
                            psp.Side1TrapezBottom = Int32.Parse(p.Value);
                            break;
                        case "side1_trapez_top":
                            psp.Side1TrapezTop = Int32.Parse(p.Value);
                            break;
                        case "side1_rangle_length":
                            psp.Side1RangleLength = Int32.Parse(p.Value);
                            break;
                        case "side1_rangle_bottom":
                            psp.Side1RangleBottom = Int32.Parse(p.Value);
                            break;
                        case "side1_rangle_top":
                            psp.Side1RangleTop = Int32.Parse(p.Value);
                            break;
                        case "side1_end_toner_level":
                            psp.Side1EndTonerLevel = Int32.Parse(p.Value);
                            break;
                        case "side1_end_toner_value":
                            psp.Side1EndTonerValue = Int32.Parse(p.Value);
                            break;
                        case "side1_transfer":
                            psp.Side1Transfer = Int32.Parse(p.Value);
                            break;
                        case "side2_tilt_bottom":
                            psp.Side2TiltBottom = Int32.Parse(p.Value);
                            break;
                        case "side2_tilt_left":
                            psp.Side2TiltLeft = Int32.Parse(p.Value);
                            break;
                        case "side2_tilt_right":
                            psp.Side2TiltRight = Int32.Parse(p.Value);
                            break;
                        case "side2_trapez_height":
                            psp.Side2TrapezHeight = Int32.Parse(p.Value);
                            break;
                        case "side2_trapez_bottom":
                            psp.Side2TrapezBottom = Int32.Parse(p.Value);
                            break;
                        case "side2_trapez_top":
                            psp.Side2TrapezTop = Int32.Parse(p.Value);
                            break;
                        case "side2_rangle_length":
                            psp.Side2RangleLength = Int32.Parse(p.Value);
                            break;
                        case "side2_rangle_bottom":
                            psp.Side2RangleBottom = Int32.Parse(p.Value);
                            break;
                        case "side2_rangle_top":
                            psp.Side2RangleTop = Int32.Parse(p.Value);
                            break;
                        case "side2_end_toner_level":
                            psp.Side2EndTonerLevel = Int32.Parse(p.Value);
                            break;
                        case "side2_end_toner_value":
                            psp.Side2EndTonerValue = Int32.Parse(p.Value);
                            break;
                        // transfer_y, _m, _c and _k are four separate per-colour integers, stored
                        // next to the unprefixed transfer value.
                        case "transfer_y":
                            psp.TransferY = Int32.Parse(p.Value);
                            break;
                        case "transfer_m":
                            psp.TransferM = Int32.Parse(p.Value);
                            break;
                        case "transfer_c":
                            psp.TransferC = Int32.Parse(p.Value);
                            break;
                        case "transfer_k":
                            psp.TransferK = Int32.Parse(p.Value);
                            break;
                        case "revise_scrape":
                            psp.ReviseScrape = Boolean.Parse(p.Value);
                            break;
                        // The front/back tilt, trapezoid and right angle entries are properties of
                        // their own, distinct from the side1/side2 tilt and trapez sets above.
                        case "tilt_front_side":
                            psp.TiltFrontSide = Int32.Parse(p.Value);
                            break;
                        case "tilt_back_side":
                            psp.TiltBackSide = Int32.Parse(p.Value);
                            break;
                        case "trapezoid_front_side":
                            psp.TrapezoidFrontSide = Int32.Parse(p.Value);
                            break;
                        case "trapezoid_back_side":
                            psp.TrapezoidBackSide = Int32.Parse(p.Value);
                            break;
                        case "right_angle_front_side":
                            psp.RightAngleFrontSide = Int32.Parse(p.Value);
                            break;
                        case "right_angle_back_side":
                            psp.RightAngleBackSide = Int32.Parse(p.Value);
                            break;
                        // Matched through the shared constant. The text is parsed into
                        // Surfacea394, the only surface enum here with TranslucentFilm;
                        // VerifyAddDependantA394Parameters parses the same key the same way to
                        // decide on the mirror entry.
                        case surfaceKeyA394:
                            psp.Surfacea394 = (Surfacea394)Enum.Parse(
                                typeof(Surfacea394), p.Value.Replace("_", ""), true);
                            break;
                        // mirror is parsed as a boolean; the "True" written by
                        // AddMirrorTrueToMedia and the "true" written by AddParam give the same
                        // result.
                        case mirrorKey:
                            psp.Mirror = Boolean.Parse(p.Value);
                            break;
                        // grain parses into FiberDetection, whose members are Off, Horizontal and
                        // Vertical; "vertical" gives FiberDetection.Vertical.
                        case "grain":
                            psp.Grain = (FiberDetection)Enum.Parse(
                                typeof(FiberDetection), p.Value.Replace("_", ""), true);
                            break;
                        case "side2_top_auto_regist":
                            psp.Side2TopAutoRegist = Boolean.Parse(p.Value);
                            break;
                        case "pickup_air_separation":
                            psp.PickupAirSeparation = Int32.Parse(p.Value);
                            break;
                        case "duplicate_decurler":
                            psp.DuplicateDecurler = Int32.Parse(p.Value);
                            break;
                        case "transfer_belt_speed":
                            psp.TransferBeltSpeed = Int32.Parse(p.Value);
                            break;
                        case "side1_skew":
                            psp.Side1Skew = Int32.Parse(p.Value);
                            break;
                        case "side1_top_bias_level":
                            psp.Side1TopBiasLevel = Int32.Parse(p.Value);
                            break;
                        case "side1_top_bias_value":
                            psp.Side1TopBiasValue = Int32.Parse(p.Value);
                            break;
                        case "transfer_bias_side2":
                            psp.TransferBiasSide2 = Int32.Parse(p.Value);
                            break;
                        case "side2_skew":
                            psp.Side2Skew = Int32.Parse(p.Value);
                            break;
                        case "side2_top_bias_level":
                            psp.Side2TopBiasLevel = Int32.Parse(p.Value);
                            break;
                        case "side2_top_bias_value":
                            psp.Side2TopBiasValue = Int32.Parse(p.Value);
                            break;
                        // The l_ speed entries are plain integers, parsed independently of
                        // transfer_belt_speed above.
                        case "l_trans_belt_spd":
                            psp.LTransBeltSpd = Int32.Parse(p.Value);
                            break;
                        case "l_fix1_motor_spd":
                            psp.LFix1MotorSpd = Int32.Parse(p.Value);
                            break;
                        case "l_fix2_motor_spd":
                            psp.LFix2MotorSpd = Int32.Parse(p.Value);
                            break;
                        case "l_ext_motor_spd":
                            psp.LExtMotorSpd = Int32.Parse(p.Value);
                            break;
                        case "l_bypass_motor_spd":
                            psp.LBypassMotorSpd = Int32.Parse(p.Value);
                            break;
                        // Unknown keys, including the absolute measured size keys and any
                        // misspelled key, are traced and skipped rather than failing the
                        // conversion.
                        default:
                            Dus.Trace1("Ignoring parameter: " + p.Key);
                            break;
                    }
                });
                // The previous struct on media is replaced, not merged, so a property set on the
                // old struct but absent from the lists is not carried over.
                media.ProductSpecificParameters = psp;
            }
            catch (Exception e)
            {
                // Any parse failure ends here, with media.ProductSpecificParameters unchanged.
                Dus.FatalException(e);
            }
        }

        /// <summary>
        /// Parses a print-mode descriptor's list into a new ProductSpecificPrintModeParameters and
        /// stores it on the descriptor. It follows the media overload: the last entry wins for a
        /// repeated key, unknown keys are traced and skipped, and a parse failure aborts before the
        /// assignment and goes to Dus.FatalException. Unlike the media overload, it reads a single
        /// list and iterates it directly.
        /// </summary>
        internal static void

        FillProductSpecificStruct(Ixvera.IFace.Mcat.MediaPrintModeDescriptor
                printModeDescriptor)
        {
            try
            {
                ProductSpecificPrintModeParameters psp =
                    new ProductSpecificPrintModeParameters();
                // No copy of Parameters is taken, since nothing is appended; the list is only
                // read.
                printModeDescriptor.Parameters.ForEach((p) =>
                {
                    switch (p.Key)
                    {
                        // print_speed text such as "speed_833" loses its underscore to become
                        // "speed833", which matches PrintSpeedVpIseries.Speed833.
                        // ConvertFromCamelCase(PrintSpeedVpIseries) produces "speed_833" for the
                        // reverse direction.
                        case "print_speed":
                            psp.PrintSpeed =
                                (PrintSpeedVpIseries)Enum.Parse(
                                    typeof(PrintSpeedVpIseries),
                                    p.Value.Replace("_", ""), true);
                            break;
                        case "max_number_of_stamps":
                            psp.MaxNumberOfStamps = Int32.Parse(p.Value);
                            break;
                        case "fix_drum_temperature":
                            psp.FixDrumTemperature = Int32.Parse(p.Value);
                            break;
                        // ip_halftoning_type accepts "ds3" or "ds4" in any case, matching
                        // Halftoning.Ds3 and Ds4.
                        case "ip_halftoning_type":
                            psp.IpHalftoningType =
                                (Halftoning)Enum.Parse(
                                    typeof(Halftoning),
                                    p.Value.Replace("_", ""), true);
                            break;
                        // The coverage limits and the primer image are plain integers. No range is
                        // checked here, so any value that fits in an int, negative or large, is
                        // stored as given.
                        case "ip_single_color_coverage_limitation":
                            psp.IpSingleColorCoverageLimitation =
                                Int32.Parse(p.Value);
                            break;
                        case "ip_total_coverage_limitation":
                            psp.IpTotalCoverageLimitation = Int32.Parse(p.Value);
                            break;
                        case "ip_primer_image":
                            psp.IpPrimerImage = Int32.Parse(p.Value);
                            break;
                        // pu_printgap_min and pu_printgap_max are parsed independently; nothing
                        // here compares the two values.
                        case "pu_printgap_min":
                            psp.PuPrintgapMin = Int32.Parse(p.Value);
                            break;
                        case "pu_printgap_max":
                            psp.PuPrintgapMax = Int32.Parse(p.Value);
                            break;
                        // Unknown keys are traced and skipped, as in the media overload.
                        default:
                            Dus.Trace1("Ignoring parameter: " + p.Key);
                            break;
                    }
                });
                // Stored only after the whole list parsed, so a failure leaves the descriptor's
                // earlier struct in place.
                printModeDescriptor.ProductSpecificParameters = psp;
            }
            catch (Exception e)
            {
                Dus.FatalException(e);
            }
        }

        /// <summary>
        /// Makes every list on media complete, then brings the typed properties in line with those
        /// lists. Generic entries are either all given or built from media's typed generic
        /// properties. Media and adjustment entries are either all given or rebuilt from
        /// media.ProductSpecificParameters, starting from defaults' lists and filling null values
        /// from backupValues. The order matters: each list must be complete before it is parsed,
        /// because FillGenerics treats a missing key as a failure.
        /// </summary>
        internal static void CompleteParameters(
            Ixvera.IFace.Mcat.Media media, Ixvera.IFace.Mcat.Media backupValues,
            Ixvera.IFace.Mcat.Media defaults, InternalParameterDetails
            mediaInternalParameterDetails)
        {
            // A non-empty generic list is taken as supplied by the caller and only checked for
            // size.
            if (media.GenericParameters.Count > 0)
            {
                // Only the count is compared, not the keys. If defaults holds N entries, a list of
                // N entries passes even with a repeated key, while N-1 entries fail. FillGenerics
                // below then shows whether all thirteen keys are really present.
                Dus.Assert(media.GenericParameters.Count ==
                defaults.GenericParameters.Count,
                "All generic parameters must be specified, or none, but not partial");
            }
            else
            {
                // An empty generic list is rebuilt from the typed properties already on media, so
                // FillGenerics reads back what was just written. For example, a null Thickness is
                // written as "102" and read back as 102, while a null ThicknessAccuracy is written
                // as "0" and stays null.
                UpdateGenericParameterList(media, mediaInternalParameterDetails);
            }

            // Runs after both branches, so the typed generic properties are overwritten from the
            // list even when the caller supplied a list that disagreed with them.
            FillGenerics(media);

            // Either non-empty list counts as caller-supplied, and both lists are then checked. An
            // empty adjustment list next to a full media list fails the second assertion unless
            // defaults also has no adjustments.
            if (media.MediaParameters.Count > 0 ||
            media.AdjustmentParameters.Count > 0)
            {
                Dus.Assert(media.MediaParameters.Count ==
                defaults.MediaParameters.Count,
                "All product specific parameters must be specified, or none, but not partial");
                Dus.Assert(media.AdjustmentParameters.Count ==
                defaults.AdjustmentParameters.Count,
                "All product specific parameters must be specified, or none, but not partial");
            }
            else
            {
                // Starting from the defaults' lists matters when media has no typed struct:
                // UpdateParameterList leaves the lists alone if media.ProductSpecificParameters is
                // null, so the defaults are what gets parsed. With a struct present,
                // UpdateParameterList replaces these lists.
                media.MediaParameters = defaults.MediaParameters;
                media.AdjustmentParameters = defaults.AdjustmentParameters;
                // backupValues supplies every media or adjustment key that the typed struct leaves
                // null or that the build switch has no case for.
                UpdateParameterList(media, mediaInternalParameterDetails,
                backupValues);
            }

            // Parses the final lists into a fresh struct, so media.ProductSpecificParameters ends
            // up holding exactly what the lists hold, including values that came from backupValues
            // or defaults.
            FillProductSpecificStruct(media);
        }

        /// <summary>
        /// Writes media's thirteen typed generic properties into a new GenericParameters list, each
        /// entry marked IsDefined. details is used only to assert that every key is registered as
        /// generic. FillGenerics looks keys up by name, so the order of entries here carries no
        /// meaning there.
        /// </summary>
        internal static void UpdateGenericParameterList(Ixvera.IFace.Mcat.Media media,
            InternalParameterDetails details)
        {
            List<Parameter> genericParameters = new List<Parameter>();

            // The overload is chosen by the property's type: strings are stored unchanged,
            // booleans become lowercase "true" or "false", and integers become their decimal text.
            // For example, IsTab true gives "true" and Width 210 gives "210".
            AddGenericParam("name", media.Name, details, genericParameters);
            AddGenericParam("type", media.Type, details, genericParameters);
            AddGenericParam("is_tab", media.IsTab, details, genericParameters);
            AddGenericParam("is_insert", media.IsInsert, details, genericParameters);
            AddGenericParam("width", media.Width, details, genericParameters);
            AddGenericParam("length", media.Length, details, genericParameters);
            AddGenericParam("weight", media.Weight, details, genericParameters);
            AddGenericParam("color_name", media.ColorName, details, genericParameters);
            AddGenericParam("punch_count", media.PunchCount, details, genericParameters);
            // Two calls share this line: cycle_length, then rgb_value, both through the int
            // overload.
            AddGenericParam("cycle_length", media.CycleLength, details, genericParameters); AddGenericParam("rgb_value", media.RgbValue, details, genericParameters);
            // A null Thickness is written as 102. FillGenerics reads that value back, so after
            // CompleteParameters a media that had no thickness reports 102.
            AddGenericParam("thickness",
                media.Thickness ?? 102, details, genericParameters);
            // A null ThicknessAccuracy is written as 0. FillGenerics copies only positive values,
            // so the property stays null after a round trip.
            AddGenericParam("thickness_accuracy",
                media.ThicknessAccuracy ?? 0,
                details, genericParameters);

            // The whole list is replaced, so a generic entry outside these thirteen keys is
            // dropped.
            media.GenericParameters = genericParameters;
        }

        /// <summary>
        /// Rebuilds media's media and adjustment lists from media.ProductSpecificParameters in two
        /// passes over details. The first pass writes each non-null typed value whose key has a
        /// case, and AddParam routes it by ParamType. The second pass fills every remaining media
        /// or adjustment key from backupValues. When the struct is null nothing changes. Entries
        /// follow the enumeration order of details, and backup entries come after the typed ones.
        /// </summary>
        internal static void UpdateParameterList(Ixvera.IFace.Mcat.Media media,
            InternalParameterDetails details, Ixvera.IFace.Mcat.Media backupValues)
        {
            // Fresh lists are built rather than editing media's lists, so media.MediaParameters
            // and media.AdjustmentParameters change only at the two assignments at the end.
            List<Parameter> mediaParameters = new List<Parameter>();
            List<Parameter> adjustmentParameters = new List<Parameter>();

            if (media.ProductSpecificParameters != null)
            {
                Ixvera.IFace.Mcat.ProductSpecificParameters psp =
                media.ProductSpecificParameters;

                // Iterating details rather than the struct means only keys registered in details
                // are written; a typed value without a details entry appears in neither list.
                foreach (KeyValuePair<string, InternalParameterDetail> kvp in details)
                {
                    // Generic keys are skipped because they belong in GenericParameters; passing
                    // one to AddParam would reach its Generic case and Dus.Fatal.
                    if (kvp.Value.ParamType != ParamType.Generic)
                    {
                        switch (kvp.Key)
                        {
                            // Enum values go through ConvertFromCamelCase, so the text matches the
                            // underscored form that FillProductSpecificStruct parses;
                            // Surface.Coated1Sided becomes "coated_1sided".
                            case "surface":
                                // Each case writes only a non-null value. A null property is left
                                // for the second pass, which copies the backup entry for the same
                                // key.
                                if (psp.Surface != null)
                                    AddParam("surface", ConvertFromCamelCase(psp.Surface.Value), details, mediaParameters, adjustmentParameters);
                                break;
                            case "oriented":
                                // Booleans go through the bool overload of AddParam and come out
                                // as "true" or "false".
                                if (psp.Oriented != null)
                                    AddParam("oriented", psp.Oriented.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "measured_x_sheet_size_delta_lef":
                                // The measured size deltas are written as stored. Conversion to
                                // absolute sizes is done separately by PerformDirtyHackTrident on
                                // the finished lists.
                                if (psp.MeasuredXSheetSizeDeltaLef != null)
                                    AddParam("measured_x_sheet_size_delta_lef", psp.MeasuredXSheetSizeDeltaLef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "measured_x_sheet_size_delta_sef":
                                if (psp.MeasuredXSheetSizeDeltaSef != null)
                                    AddParam("measured_x_sheet_size_delta_sef", psp.MeasuredXSheetSizeDeltaSef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            // The geometry blocks below match the parse switch case for case, with
                            // one AddParam per key. Each value is rendered with Int32.ToString, so
                            // -12 becomes "-12", which Int32.Parse reads back.
                            case "x_elongation_1_lef":
                                if (psp.XElongation1Lef != null)
                                    AddParam("x_elongation_1_lef", psp.XElongation1Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "trapezium_1_lef":
                                if (psp.Trapezium1Lef != null)
                                    AddParam("trapezium_1_lef", psp.Trapezium1Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_offset_1_lef":
                                if (psp.XOffset1Lef != null)
                                    AddParam("x_offset_1_lef", psp.XOffset1Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "z_offset_1_lef":
                                if (psp.ZOffset1Lef != null)
                                    AddParam("z_offset_1_lef", psp.ZOffset1Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "s_adjust_1_lef":
                                if (psp.SAdjust1Lef != null)
                                    AddParam("s_adjust_1_lef", psp.SAdjust1Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "diamond_shape_adjust_1_lef":
                                if (psp.DiamondShapeAdjust1Lef != null)
                                    AddParam("diamond_shape_adjust_1_lef", psp.DiamondShapeAdjust1Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            // Each of the five non-linear elongation values and five length values
                            // is written on its own. A struct holding only some of them yields
                            // only those entries here, and the second pass fills the rest from
                            // backupValues.
                            case "x_non_linear_elongation_1_1_lef":
                                if (psp.XNonLinearElongation11Lef != null)
                                    AddParam("x_non_linear_elongation_1_1_lef", psp.XNonLinearElongation11Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_elongation_1_2_lef":
                                if (psp.XNonLinearElongation12Lef != null)
                                    AddParam("x_non_linear_elongation_1_2_lef", psp.XNonLinearElongation12Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_elongation_1_3_lef":
                                if (psp.XNonLinearElongation13Lef != null)
                                    AddParam("x_non_linear_elongation_1_3_lef", psp.XNonLinearElongation13Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_elongation_1_4_lef":
                                if (psp.XNonLinearElongation14Lef != null)
                                    AddParam("x_non_linear_elongation_1_4_lef", psp.XNonLinearElongation14Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_elongation_1_5_lef":
                                if (psp.XNonLinearElongation15Lef != null)
                                    AddParam("x_non_linear_elongation_1_5_lef", psp.XNonLinearElongation15Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_length_1_1_lef":
                                if (psp.XNonLinearLength11Lef != null)
                                    AddParam("x_non_linear_length_1_1_lef", psp.XNonLinearLength11Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_length_1_2_lef":
                                if (psp.XNonLinearLength12Lef != null)
                                    AddParam("x_non_linear_length_1_2_lef", psp.XNonLinearLength12Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_length_1_3_lef":
                                if (psp.XNonLinearLength13Lef != null)
                                    AddParam("x_non_linear_length_1_3_lef", psp.XNonLinearLength13Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_length_1_4_lef":
                                if (psp.XNonLinearLength14Lef != null)
                                    AddParam("x_non_linear_length_1_4_lef", psp.XNonLinearLength14Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_length_1_5_lef":
                                if (psp.XNonLinearLength15Lef != null)
                                    AddParam("x_non_linear_length_1_5_lef", psp.XNonLinearLength15Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            // Index 2 entries follow the same rule as index 1; neither index is
                            // derived from the other.
                            case "x_elongation_2_lef":
                                if (psp.XElongation2Lef != null)
                                    AddParam("x_elongation_2_lef", psp.XElongation2Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "trapezium_2_lef":
                                if (psp.Trapezium2Lef != null)
                                    AddParam("trapezium_2_lef", psp.Trapezium2Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_offset_2_lef":
                                if (psp.XOffset2Lef != null)
                                    AddParam("x_offset_2_lef", psp.XOffset2Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "z_offset_2_lef":
                                if (psp.ZOffset2Lef != null)
                                    AddParam("z_offset_2_lef", psp.ZOffset2Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "s_adjust_2_lef":
                                if (psp.SAdjust2Lef != null)
                                    AddParam("s_adjust_2_lef", psp.SAdjust2Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "diamond_shape_adjust_2_lef":
                                if (psp.DiamondShapeAdjust2Lef != null)
                                    AddParam("diamond_shape_adjust_2_lef", psp.DiamondShapeAdjust2Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_elongation_2_1_lef":
                                if (psp.XNonLinearElongation21Lef != null)
                                    AddParam("x_non_linear_elongation_2_1_lef", psp.XNonLinearElongation21Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_elongation_2_2_lef":
                                if (psp.XNonLinearElongation22Lef != null)
                                    AddParam("x_non_linear_elongation_2_2_lef", psp.XNonLinearElongation22Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_elongation_2_3_lef":
                                if (psp.XNonLinearElongation23Lef != null)
                                    AddParam("x_non_linear_elongation_2_3_lef", psp.XNonLinearElongation23Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_elongation_2_4_lef":
                                if (psp.XNonLinearElongation24Lef != null)
                                    AddParam("x_non_linear_elongation_2_4_lef", psp.XNonLinearElongation24Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_elongation_2_5_lef":
                                if (psp.XNonLinearElongation25Lef != null)
                                    AddParam("x_non_linear_elongation_2_5_lef", psp.XNonLinearElongation25Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_length_2_1_lef":
                                if (psp.XNonLinearLength21Lef != null)
                                    AddParam("x_non_linear_length_2_1_lef", psp.XNonLinearLength21Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_length_2_2_lef":
                                if (psp.XNonLinearLength22Lef != null)
                                    AddParam("x_non_linear_length_2_2_lef", psp.XNonLinearLength22Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_length_2_3_lef":
                                if (psp.XNonLinearLength23Lef != null)
                                    AddParam("x_non_linear_length_2_3_lef", psp.XNonLinearLength23Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_length_2_4_lef":
                                if (psp.XNonLinearLength24Lef != null)
                                    AddParam("x_non_linear_length_2_4_lef", psp.XNonLinearLength24Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_length_2_5_lef":
                                if (psp.XNonLinearLength25Lef != null)
                                    AddParam("x_non_linear_length_2_5_lef", psp.XNonLinearLength25Lef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            // sef entries are taken only from the sef properties. A struct with
                            // lef values set and sef values null gets its sef entries solely from
                            // backupValues.
                            case "x_elongation_1_sef":
                                if (psp.XElongation1Sef != null)
                                    AddParam("x_elongation_1_sef", psp.XElongation1Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "trapezium_1_sef":
                                if (psp.Trapezium1Sef != null)
                                    AddParam("trapezium_1_sef", psp.Trapezium1Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_offset_1_sef":
                                if (psp.XOffset1Sef != null)
                                    AddParam("x_offset_1_sef", psp.XOffset1Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "z_offset_1_sef":
                                if (psp.ZOffset1Sef != null)
                                    AddParam("z_offset_1_sef", psp.ZOffset1Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "s_adjust_1_sef":
                                if (psp.SAdjust1Sef != null)
                                    AddParam("s_adjust_1_sef", psp.SAdjust1Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "diamond_shape_adjust_1_sef":
                                if (psp.DiamondShapeAdjust1Sef != null)
                                    AddParam("diamond_shape_adjust_1_sef", psp.DiamondShapeAdjust1Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_elongation_1_1_sef":
                                if (psp.XNonLinearElongation11Sef != null)
                                    AddParam("x_non_linear_elongation_1_1_sef", psp.XNonLinearElongation11Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_elongation_1_2_sef":
                                if (psp.XNonLinearElongation12Sef != null)
                                    AddParam("x_non_linear_elongation_1_2_sef", psp.XNonLinearElongation12Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_elongation_1_3_sef":
                                if (psp.XNonLinearElongation13Sef != null)
                                    AddParam("x_non_linear_elongation_1_3_sef", psp.XNonLinearElongation13Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_elongation_1_4_sef":
                                if (psp.XNonLinearElongation14Sef != null)
                                    AddParam("x_non_linear_elongation_1_4_sef", psp.XNonLinearElongation14Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_elongation_1_5_sef":
                                if (psp.XNonLinearElongation15Sef != null)
                                    AddParam("x_non_linear_elongation_1_5_sef", psp.XNonLinearElongation15Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_length_1_1_sef":
                                if (psp.XNonLinearLength11Sef != null)
                                    AddParam("x_non_linear_length_1_1_sef", psp.XNonLinearLength11Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_length_1_2_sef":
                                if (psp.XNonLinearLength12Sef != null)
                                    AddParam("x_non_linear_length_1_2_sef", psp.XNonLinearLength12Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_length_1_3_sef":
                                if (psp.XNonLinearLength13Sef != null)
                                    AddParam("x_non_linear_length_1_3_sef", psp.XNonLinearLength13Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_length_1_4_sef":
                                if (psp.XNonLinearLength14Sef != null)
                                    AddParam("x_non_linear_length_1_4_sef", psp.XNonLinearLength14Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_length_1_5_sef":
                                if (psp.XNonLinearLength15Sef != null)
                                    AddParam("x_non_linear_length_1_5_sef", psp.XNonLinearLength15Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_elongation_2_sef":
                                if (psp.XElongation2Sef != null)
                                    AddParam("x_elongation_2_sef", psp.XElongation2Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "trapezium_2_sef":
                                if (psp.Trapezium2Sef != null)
                                    AddParam("trapezium_2_sef", psp.Trapezium2Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_offset_2_sef":
                                if (psp.XOffset2Sef != null)
                                    AddParam("x_offset_2_sef", psp.XOffset2Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "z_offset_2_sef":
                                if (psp.ZOffset2Sef != null)
                                    AddParam("z_offset_2_sef", psp.ZOffset2Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "s_adjust_2_sef":
                                if (psp.SAdjust2Sef != null)
                                    AddParam("s_adjust_2_sef", psp.SAdjust2Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "diamond_shape_adjust_2_sef":
                                if (psp.DiamondShapeAdjust2Sef != null)
                                    AddParam("diamond_shape_adjust_2_sef", psp.DiamondShapeAdjust2Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_elongation_2_1_sef":
                                if (psp.XNonLinearElongation21Sef != null)
                                    AddParam("x_non_linear_elongation_2_1_sef", psp.XNonLinearElongation21Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_elongation_2_2_sef":
                                if (psp.XNonLinearElongation22Sef != null)
                                    AddParam("x_non_linear_elongation_2_2_sef", psp.XNonLinearElongation22Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_elongation_2_3_sef":
                                if (psp.XNonLinearElongation23Sef != null)
                                    AddParam("x_non_linear_elongation_2_3_sef", psp.XNonLinearElongation23Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_elongation_2_4_sef":
                                if (psp.XNonLinearElongation24Sef != null)
                                    AddParam("x_non_linear_elongation_2_4_sef", psp.XNonLinearElongation24Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_elongation_2_5_sef":
                                if (psp.XNonLinearElongation25Sef != null)
                                    AddParam("x_non_linear_elongation_2_5_sef", psp.XNonLinearElongation25Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_length_2_1_sef":
                                if (psp.XNonLinearLength21Sef != null)
                                    AddParam("x_non_linear_length_2_1_sef", psp.XNonLinearLength21Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_length_2_2_sef":
                                if (psp.XNonLinearLength22Sef != null)
                                    AddParam("x_non_linear_length_2_2_sef", psp.XNonLinearLength22Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_length_2_3_sef":
                                if (psp.XNonLinearLength23Sef != null)
                                    AddParam("x_non_linear_length_2_3_sef", psp.XNonLinearLength23Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_length_2_4_sef":
                                if (psp.XNonLinearLength24Sef != null)
                                    AddParam("x_non_linear_length_2_4_sef", psp.XNonLinearLength24Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_non_linear_length_2_5_sef":
                                if (psp.XNonLinearLength25Sef != null)
                                    AddParam("x_non_linear_length_2_5_sef", psp.XNonLinearLength25Sef.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            // Shift and curl values have no lef/sef split: one key maps to one
                            // property.
                            case "x_shift_front":
                                if (psp.XShiftFront != null)
                                    AddParam("x_shift_front", psp.XShiftFront.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "z_shift_front":
                                if (psp.ZShiftFront != null)
                                    AddParam("z_shift_front", psp.ZShiftFront.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_shift_back":
                                if (psp.XShiftBack != null)
                                    AddParam("x_shift_back", psp.XShiftBack.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "z_shift_back":
                                if (psp.ZShiftBack != null)
                                    AddParam("z_shift_back", psp.ZShiftBack.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side1_curl":
                                if (psp.Side1Curl != null)
                                    AddParam("side1_curl", psp.Side1Curl.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side2_curl":
                                if (psp.Side2Curl != null)
                                    AddParam("side2_curl", psp.Side2Curl.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "duplex_curl":
                                if (psp.DuplexCurl != null)
                                    AddParam("duplex_curl", psp.DuplexCurl.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_elongation":
                                if (psp.XElongation != null)
                                    AddParam("x_elongation", psp.XElongation.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            // Coating becomes "uncoated" or "coated"; any other numeric value held
                            // in the enum reaches Dus.Fatal inside the converter.
                            case "coated":
                                if (psp.Coated != null)
                                    AddParam("coated", ConvertFromCamelCase(psp.Coated.Value), details, mediaParameters, adjustmentParameters);
                                break;
                            // The string properties are tested against null directly, not through
                            // .Value. An empty string is not null, so it is written out as an
                            // entry.
                            case "media_family":
                                if (psp.MediaFamily != null)
                                    AddParam("media_family", psp.MediaFamily, details, mediaParameters, adjustmentParameters);
                                break;
                            case "front_printable":
                                if (psp.FrontPrintable != null)
                                    AddParam("front_printable", psp.FrontPrintable.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "back_printable":
                                if (psp.BackPrintable != null)
                                    AddParam("back_printable", psp.BackPrintable.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "suitable_for_qa":
                                if (psp.SuitableForQa != null)
                                    AddParam("suitable_for_qa", psp.SuitableForQa.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "front_suitable_for_nfd":
                                if (psp.FrontSuitableForNfd != null)
                                    AddParam("front_suitable_for_nfd", psp.FrontSuitableForNfd.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "back_suitable_for_nfd":
                                if (psp.BackSuitableForNfd != null)
                                    AddParam("back_suitable_for_nfd", psp.BackSuitableForNfd.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "original_media_id":
                                if (psp.OriginalMediaId != null)
                                    AddParam("original_media_id", psp.OriginalMediaId, details, mediaParameters, adjustmentParameters);
                                break;
                            case "version":
                                if (psp.Version != null)
                                    AddParam("version", psp.Version, details, mediaParameters, adjustmentParameters);
                                break;
                            // fix_imp_fan_pressure and the twenty-four pb_sep entries are plain
                            // integers, written through the int overload.
                            case "fix_imp_fan_pressure":
                                if (psp.FixImpFanPressure != null)
                                    AddParam("fix_imp_fan_pressure", psp.FixImpFanPressure.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_lef_push_delay":
                                if (psp.PbSepLefPushDelay != null)
                                    AddParam("pb_sep_lef_push_delay", psp.PbSepLefPushDelay.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_lef_push_duration":
                                if (psp.PbSepLefPushDuration != null)
                                    AddParam("pb_sep_lef_push_duration", psp.PbSepLefPushDuration.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_lef_push_pressure":
                                if (psp.PbSepLefPushPressure != null)
                                    AddParam("pb_sep_lef_push_pressure", psp.PbSepLefPushPressure.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_lef_vertical_delay":
                                if (psp.PbSepLefVerticalDelay != null)
                                    AddParam("pb_sep_lef_vertical_delay", psp.PbSepLefVerticalDelay.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_lef_vertical_duration":
                                if (psp.PbSepLefVerticalDuration != null)
                                    AddParam("pb_sep_lef_vertical_duration", psp.PbSepLefVerticalDuration.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_lef_vertical_pressure":
                                if (psp.PbSepLefVerticalPressure != null)
                                    AddParam("pb_sep_lef_vertical_pressure", psp.PbSepLefVerticalPressure.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_lef_lower_delay":
                                if (psp.PbSepLefLowerDelay != null)
                                    AddParam("pb_sep_lef_lower_delay", psp.PbSepLefLowerDelay.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_lef_lower_duration":
                                if (psp.PbSepLefLowerDuration != null)
                                    AddParam("pb_sep_lef_lower_duration", psp.PbSepLefLowerDuration.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_lef_lower_pressure":
                                if (psp.PbSepLefLowerPressure != null)
                                    AddParam("pb_sep_lef_lower_pressure", psp.PbSepLefLowerPressure.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_lef_landing_delay":
                                if (psp.PbSepLefLandingDelay != null)
                                    AddParam("pb_sep_lef_landing_delay", psp.PbSepLefLandingDelay.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_lef_landing_duration":
                                if (psp.PbSepLefLandingDuration != null)
                                    AddParam("pb_sep_lef_landing_duration", psp.PbSepLefLandingDuration.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_lef_landing_pressure":
                                if (psp.PbSepLefLandingPressure != null)
                                    AddParam("pb_sep_lef_landing_pressure", psp.PbSepLefLandingPressure.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_sef_push_delay":
                                if (psp.PbSepSefPushDelay != null)
                                    AddParam("pb_sep_sef_push_delay", psp.PbSepSefPushDelay.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_sef_push_duration":
                                if (psp.PbSepSefPushDuration != null)
                                    AddParam("pb_sep_sef_push_duration", psp.PbSepSefPushDuration.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_sef_push_pressure":
                                if (psp.PbSepSefPushPressure != null)
                                    AddParam("pb_sep_sef_push_pressure", psp.PbSepSefPushPressure.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_sef_vertical_delay":
                                if (psp.PbSepSefVerticalDelay != null)
                                    AddParam("pb_sep_sef_vertical_delay", psp.PbSepSefVerticalDelay.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_sef_vertical_duration":
                                if (psp.PbSepSefVerticalDuration != null)
                                    AddParam("pb_sep_sef_vertical_duration", psp.PbSepSefVerticalDuration.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_sef_vertical_pressure":
                                if (psp.PbSepSefVerticalPressure != null)
                                    AddParam("pb_sep_sef_vertical_pressure", psp.PbSepSefVerticalPressure.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_sef_lower_delay":
                                if (psp.PbSepSefLowerDelay != null)
                                    AddParam("pb_sep_sef_lower_delay", psp.PbSepSefLowerDelay.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_sef_lower_duration":
                                if (psp.PbSepSefLowerDuration != null)
                                    AddParam("pb_sep_sef_lower_duration", psp.PbSepSefLowerDuration.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_sef_lower_pressure":
                                if (psp.PbSepSefLowerPressure != null)
                                    AddParam("pb_sep_sef_lower_pressure", psp.PbSepSefLowerPressure.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_sef_landing_delay":
                                if (psp.PbSepSefLandingDelay != null)
                                    AddParam("pb_sep_sef_landing_delay", psp.PbSepSefLandingDelay.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_sef_landing_duration":
                                if (psp.PbSepSefLandingDuration != null)
                                    AddParam("pb_sep_sef_landing_duration", psp.PbSepSefLandingDuration.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pb_sep_sef_landing_pressure":
                                if (psp.PbSepSefLandingPressure != null)
                                    AddParam("pb_sep_sef_landing_pressure", psp.PbSepSefLandingPressure.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            // The twelve pass offsets are written one per key. details, not this
                            // switch, decides which list each one lands in.
                            case "x_offset_lef_pass1":
                                if (psp.XOffsetLefPass1 != null)
                                    AddParam("x_offset_lef_pass1", psp.XOffsetLefPass1.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "s_offset_lef_pass1":
                                if (psp.SOffsetLefPass1 != null)
                                    AddParam("s_offset_lef_pass1", psp.SOffsetLefPass1.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "z_offset_lef_pass1":
                                if (psp.ZOffsetLefPass1 != null)
                                    AddParam("z_offset_lef_pass1", psp.ZOffsetLefPass1.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_offset_sef_pass1":
                                if (psp.XOffsetSefPass1 != null)
                                    AddParam("x_offset_sef_pass1", psp.XOffsetSefPass1.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "s_offset_sef_pass1":
                                if (psp.SOffsetSefPass1 != null)
                                    AddParam("s_offset_sef_pass1", psp.SOffsetSefPass1.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "z_offset_sef_pass1":
                                if (psp.ZOffsetSefPass1 != null)
                                    AddParam("z_offset_sef_pass1", psp.ZOffsetSefPass1.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_offset_lef_pass2":
                                if (psp.XOffsetLefPass2 != null)
                                    AddParam("x_offset_lef_pass2", psp.XOffsetLefPass2.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "s_offset_lef_pass2":
                                if (psp.SOffsetLefPass2 != null)
                                    AddParam("s_offset_lef_pass2", psp.SOffsetLefPass2.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "z_offset_lef_pass2":
                                if (psp.ZOffsetLefPass2 != null)
                                    AddParam("z_offset_lef_pass2", psp.ZOffsetLefPass2.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "x_offset_sef_pass2":
                                if (psp.XOffsetSefPass2 != null)
                                    AddParam("x_offset_sef_pass2", psp.XOffsetSefPass2.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "s_offset_sef_pass2":
                                if (psp.SOffsetSefPass2 != null)
                                    AddParam("s_offset_sef_pass2", psp.SOffsetSefPass2.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "z_offset_sef_pass2":
                                if (psp.ZOffsetSefPass2 != null)
                                    AddParam("z_offset_sef_pass2", psp.ZOffsetSefPass2.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            // The enum-typed ip entries pick their converter by the property's
                            // enum type, so NfcDotgain and ColorCurve values with the same member
                            // name convert through different switches.
                            case "ip_nfc_dotgain_type":
                                if (psp.IpNfcDotgainType != null)
                                    AddParam("ip_nfc_dotgain_type", ConvertFromCamelCase(psp.IpNfcDotgainType.Value), details, mediaParameters, adjustmentParameters);
                                break;
                            case "ip_nfc_color_setting_step2cor_c":
                                if (psp.IpNfcColorSettingStep2corC != null)
                                    AddParam("ip_nfc_color_setting_step2cor_c", psp.IpNfcColorSettingStep2corC.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "ip_nfc_color_setting_step2cor_m":
                                if (psp.IpNfcColorSettingStep2corM != null)
                                    AddParam("ip_nfc_color_setting_step2cor_m", psp.IpNfcColorSettingStep2corM.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "ip_nfc_color_setting_kgw_k":
                                if (psp.IpNfcColorSettingKgwK != null)
                                    AddParam("ip_nfc_color_setting_kgw_k", psp.IpNfcColorSettingKgwK.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "ip_nfc_color_setting_kgw_c":
                                if (psp.IpNfcColorSettingKgwC != null)
                                    AddParam("ip_nfc_color_setting_kgw_c", psp.IpNfcColorSettingKgwC.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "ip_nfc_color_setting_kgw_m":
                                if (psp.IpNfcColorSettingKgwM != null)
                                    AddParam("ip_nfc_color_setting_kgw_m", psp.IpNfcColorSettingKgwM.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "ip_color_curve_type":
                                if (psp.IpColorCurveType != null)
                                    AddParam("ip_color_curve_type", ConvertFromCamelCase(psp.IpColorCurveType.Value), details, mediaParameters, adjustmentParameters);
                                break;
                            case "ip_side_shooter_treshold":
                                if (psp.IpSideShooterTreshold != null)
                                    AddParam("ip_side_shooter_treshold", psp.IpSideShooterTreshold.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            // GroupCurve values become "linear" or "group0" to "group8". The parse
                            // side also accepts "group_0", so both spellings read back as the same
                            // member.
                            case "ip_group_curve_type":
                                if (psp.IpGroupCurveType != null)
                                    AddParam("ip_group_curve_type", ConvertFromCamelCase(psp.IpGroupCurveType.Value), details, mediaParameters, adjustmentParameters);
                                break;
                            case "ip_nfc_color_setting_step2cor_mask":
                                if (psp.IpNfcColorSettingStep2corMask != null)
                                    AddParam("ip_nfc_color_setting_step2cor_mask", psp.IpNfcColorSettingStep2corMask.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "ip_nfc_color_setting_step2cor_k":
                                if (psp.IpNfcColorSettingStep2corK != null)
                                    AddParam("ip_nfc_color_setting_step2cor_k", psp.IpNfcColorSettingStep2corK.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "ip_nfc_color_setting_step2cor_c_even":
                                if (psp.IpNfcColorSettingStep2corCEven != null)
                                    AddParam("ip_nfc_color_setting_step2cor_c_even", psp.IpNfcColorSettingStep2corCEven.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "ip_nfc_color_setting_step2cor_m_even":
                                if (psp.IpNfcColorSettingStep2corMEven != null)
                                    AddParam("ip_nfc_color_setting_step2cor_m_even", psp.IpNfcColorSettingStep2corMEven.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "ip_nfc_color_setting_kgw_k_even":
                                if (psp.IpNfcColorSettingKgwKEven != null)
                                    AddParam("ip_nfc_color_setting_kgw_k_even", psp.IpNfcColorSettingKgwKEven.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "ip_nfc_color_setting_kgw_c_even":
                                if (psp.IpNfcColorSettingKgwCEven != null)
                                    AddParam("ip_nfc_color_setting_kgw_c_even", psp.IpNfcColorSettingKgwCEven.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "ip_nfc_color_setting_kgw_m_even":
                                if (psp.IpNfcColorSettingKgwMEven != null)
                                    AddParam("ip_nfc_color_setting_kgw_m_even", psp.IpNfcColorSettingKgwMEven.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "ip_nfc_color_setting_step2cor_mask_even":
                                if (psp.IpNfcColorSettingStep2corMaskEven != null)
                                    AddParam("ip_nfc_color_setting_step2cor_mask_even", psp.IpNfcColorSettingStep2corMaskEven.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "ip_nfc_color_setting_step2cor_k_even":
                                if (psp.IpNfcColorSettingStep2corKEven != null)
                                    AddParam("ip_nfc_color_setting_step2cor_k_even", psp.IpNfcColorSettingStep2corKEven.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "ip_spit_mode_strategy":
                                if (psp.IpSpitModeStrategy != null)
                                    AddParam("ip_spit_mode_strategy", psp.IpSpitModeStrategy.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "sentry_trigger_level_pass1":
                                if (psp.SentryTriggerLevelPass1 != null)
                                    AddParam("sentry_trigger_level_pass1", psp.SentryTriggerLevelPass1.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "sentry_trigger_level_pass2":
                                if (psp.SentryTriggerLevelPass2 != null)
                                    AddParam("sentry_trigger_level_pass2", psp.SentryTriggerLevelPass2.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            // sentry_disable_duplex is a boolean among integers; its text is
                            // "true" or "false".
                            case "sentry_disable_duplex":
                                if (psp.SentryDisableDuplex != null)
                                    AddParam("sentry_disable_duplex", psp.SentryDisableDuplex.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            // surface9000 uses its own converter, which knows ten members. Surface
                            // adds Carbonless, Surfacea388 adds Matte and TransparentFilm, and
                            // Surfacea394 further adds TranslucentFilm.
                            case "surface9000":
                                if (psp.Surface9000 != null)
                                    AddParam("surface9000", ConvertFromCamelCase(psp.Surface9000.Value), details, mediaParameters, adjustmentParameters);
                                break;
                            case "shape":
                                if (psp.Shape != null)
                                    AddParam("shape", ConvertFromCamelCase(psp.Shape.Value), details, mediaParameters, adjustmentParameters);
                                break;
                            case "pickup_air":
                                if (psp.PickupAir != null)
                                    AddParam("pickup_air", psp.PickupAir.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side1_top_regist":
                                if (psp.Side1TopRegist != null)
                                    AddParam("side1_top_regist", psp.Side1TopRegist.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side1_side_regist":
                                if (psp.Side1SideRegist != null)
                                    AddParam("side1_side_regist", psp.Side1SideRegist.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side1_hmag":
                                if (psp.Side1Hmag != null)
                                    AddParam("side1_hmag", psp.Side1Hmag.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side1_vmag":
                                if (psp.Side1Vmag != null)
                                    AddParam("side1_vmag", psp.Side1Vmag.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side1_end_toner_adj":
                                if (psp.Side1EndTonerAdj != null)
                                    AddParam("side1_end_toner_adj", psp.Side1EndTonerAdj.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side1_end_toner":
                                if (psp.Side1EndToner != null)
                                    AddParam("side1_end_toner", psp.Side1EndToner.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "transfer":
                                if (psp.Transfer != null)
                                    AddParam("transfer", psp.Transfer.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side2_top_regist":
                                if (psp.Side2TopRegist != null)
                                    AddParam("side2_top_regist", psp.Side2TopRegist.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side2_side_regist":
                                if (psp.Side2SideRegist != null)
                                    AddParam("side2_side_regist", psp.Side2SideRegist.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side2_hmag":
                                if (psp.Side2Hmag != null)
                                    AddParam("side2_hmag", psp.Side2Hmag.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side2_vmag":
                                if (psp.Side2Vmag != null)
                                    AddParam("side2_vmag", psp.Side2Vmag.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side2_end_toner_adj":
                                if (psp.Side2EndTonerAdj != null)
                                    AddParam("side2_end_toner_adj", psp.Side2EndTonerAdj.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side2_end_toner":
                                if (psp.Side2EndToner != null)
                                    AddParam("side2_end_toner", psp.Side2EndToner.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side2_transfer":
                                if (psp.Side2Transfer != null)
                                    AddParam("side2_transfer", psp.Side2Transfer.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            // Surfacea388 uses the twelve-name converter; TransparentFilm becomes
                            // "transparent_film", which stays distinct from "film_transparency".
                            case "surfacea388":
                                if (psp.Surfacea388 != null)
                                    AddParam("surfacea388", ConvertFromCamelCase(psp.Surfacea388.Value), details, mediaParameters, adjustmentParameters);
                                break;
                            case "type3_id":
                                if (psp.Type3Id != null)
                                    AddParam("type3_id", psp.Type3Id.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "punch_hole":
                                if (psp.PunchHole != null)
                                    AddParam("punch_hole", psp.PunchHole.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "saddle":
                                if (psp.Saddle != null)
                                    AddParam("saddle", psp.Saddle.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "fold":
                                if (psp.Fold != null)
                                    AddParam("fold", psp.Fold.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "saddle_fold":
                                if (psp.SaddleFold != null)
                                    AddParam("saddle_fold", psp.SaddleFold.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "gloss":
                                if (psp.Gloss != null)
                                    AddParam("gloss", psp.Gloss.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side_regist_auto":
                                if (psp.SideRegistAuto != null)
                                    AddParam("side_regist_auto", psp.SideRegistAuto.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "fix_speed":
                                if (psp.FixSpeed != null)
                                    AddParam("fix_speed", psp.FixSpeed.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "fix_pressure":
                                if (psp.FixPressure != null)
                                    AddParam("fix_pressure", psp.FixPressure.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "transfer_bias":
                                if (psp.TransferBias != null)
                                    AddParam("transfer_bias", psp.TransferBias.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            // toner_quantity is a bool on both sides, written here as "true" or
                            // "false" and read with Boolean.Parse.
                            case "toner_quantity":
                                if (psp.TonerQuantity != null)
                                    AddParam("toner_quantity", psp.TonerQuantity.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "itb_cleaning_bias":
                                if (psp.ItbCleaningBias != null)
                                    AddParam("itb_cleaning_bias", psp.ItbCleaningBias.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "loop":
                                if (psp.Loop != null)
                                    AddParam("loop", psp.Loop.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "regist_speed":
                                if (psp.RegistSpeed != null)
                                    AddParam("regist_speed", psp.RegistSpeed.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "top_blank":
                                if (psp.TopBlank != null)
                                    AddParam("top_blank", psp.TopBlank.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "bottom_blank":
                                if (psp.BottomBlank != null)
                                    AddParam("bottom_blank", psp.BottomBlank.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "carrier_air":
                                if (psp.CarrierAir != null)
                                    AddParam("carrier_air", psp.CarrierAir.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "second_side_of_two_sided_sheet":
                                if (psp.SecondSideOfTwoSidedSheet != null)
                                    AddParam("second_side_of_two_sided_sheet", psp.SecondSideOfTwoSidedSheet.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side1_tilt_bottom":
                                if (psp.Side1TiltBottom != null)
                                    AddParam("side1_tilt_bottom", psp.Side1TiltBottom.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side1_tilt_left":
                                if (psp.Side1TiltLeft != null)
                                    AddParam("side1_tilt_left", psp.Side1TiltLeft.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side1_tilt_right":
                                if (psp.Side1TiltRight != null)
                                    AddParam("side1_tilt_right", psp.Side1TiltRight.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side1_trapez_height":
                                if (psp.Side1TrapezHeight != null)
                                    AddParam("side1_trapez_height", psp.Side1TrapezHeight.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side1_trapez_bottom":
                                if (psp.Side1TrapezBottom != null)
                                    AddParam("side1_trapez_bottom", psp.Side1TrapezBottom.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side1_trapez_top":
                                if (psp.Side1TrapezTop != null)
                                    AddParam("side1_trapez_top", psp.Side1TrapezTop.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side1_rangle_length":
                                if (psp.Side1RangleLength != null)
                                    AddParam("side1_rangle_length", psp.Side1RangleLength.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side1_rangle_bottom":
                                if (psp.Side1RangleBottom != null)
                                    AddParam("side1_rangle_bottom", psp.Side1RangleBottom.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side1_rangle_top":
                                if (psp.Side1RangleTop != null)
                                    AddParam("side1_rangle_top", psp.Side1RangleTop.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side1_end_toner_level":
                                if (psp.Side1EndTonerLevel != null)
                                    AddParam("side1_end_toner_level", psp.Side1EndTonerLevel.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side1_end_toner_value":
                                if (psp.Side1EndTonerValue != null)
                                    AddParam("side1_end_toner_value", psp.Side1EndTonerValue.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side1_transfer":
                                if (psp.Side1Transfer != null)
                                    AddParam("side1_transfer", psp.Side1Transfer.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side2_tilt_bottom":
                                if (psp.Side2TiltBottom != null)
                                    AddParam("side2_tilt_bottom", psp.Side2TiltBottom.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side2_tilt_left":
                                if (psp.Side2TiltLeft != null)
                                    AddParam("side2_tilt_left", psp.Side2TiltLeft.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side2_tilt_right":
                                if (psp.Side2TiltRight != null)
                                    AddParam("side2_tilt_right", psp.Side2TiltRight.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side2_trapez_height":
                                if (psp.Side2TrapezHeight != null)
                                    AddParam("side2_trapez_height", psp.Side2TrapezHeight.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side2_trapez_bottom":
                                if (psp.Side2TrapezBottom != null)
                                    AddParam("side2_trapez_bottom", psp.Side2TrapezBottom.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side2_trapez_top":
                                if (psp.Side2TrapezTop != null)
                                    AddParam("side2_trapez_top", psp.Side2TrapezTop.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side2_rangle_length":
                                if (psp.Side2RangleLength != null)
                                    AddParam("side2_rangle_length", psp.Side2RangleLength.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side2_rangle_bottom":
                                if (psp.Side2RangleBottom != null)
                                    AddParam("side2_rangle_bottom", psp.Side2RangleBottom.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side2_rangle_top":
                                if (psp.Side2RangleTop != null)
                                    AddParam("side2_rangle_top", psp.Side2RangleTop.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side2_end_toner_level":
                                if (psp.Side2EndTonerLevel != null)
                                    AddParam("side2_end_toner_level", psp.Side2EndTonerLevel.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side2_end_toner_value":
                                if (psp.Side2EndTonerValue != null)
                                    AddParam("side2_end_toner_value", psp.Side2EndTonerValue.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "transfer_y":
                                if (psp.TransferY != null)
                                    AddParam("transfer_y", psp.TransferY.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "transfer_m":
                                if (psp.TransferM != null)
                                    AddParam("transfer_m", psp.TransferM.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "transfer_c":
                                if (psp.TransferC != null)
                                    AddParam("transfer_c", psp.TransferC.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "transfer_k":
                                if (psp.TransferK != null)
                                    AddParam("transfer_k", psp.TransferK.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "revise_scrape":
                                if (psp.ReviseScrape != null)
                                    AddParam("revise_scrape", psp.ReviseScrape.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "tilt_front_side":
                                if (psp.TiltFrontSide != null)
                                    AddParam("tilt_front_side", psp.TiltFrontSide.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "tilt_back_side":
                                if (psp.TiltBackSide != null)
                                    AddParam("tilt_back_side", psp.TiltBackSide.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "trapezoid_front_side":
                                if (psp.TrapezoidFrontSide != null)
                                    AddParam("trapezoid_front_side", psp.TrapezoidFrontSide.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "trapezoid_back_side":
                                if (psp.TrapezoidBackSide != null)
                                    AddParam("trapezoid_back_side", psp.TrapezoidBackSide.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "right_angle_front_side":
                                if (psp.RightAngleFrontSide != null)
                                    AddParam("right_angle_front_side", psp.RightAngleFrontSide.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "right_angle_back_side":
                                if (psp.RightAngleBackSide != null)
                                    AddParam("right_angle_back_side", psp.RightAngleBackSide.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            // The shared constant serves as both case label and key, so this entry
                            // lines up with the lookups in VerifyAddDependantA394Parameters.
                            case surfaceKeyA394:
                                if (psp.Surfacea394 != null)
                                    AddParam(surfaceKeyA394, ConvertFromCamelCase(psp.Surfacea394.Value), details, mediaParameters, adjustmentParameters);
                                break;
                            // mirror is written as lowercase "true" or "false", whereas
                            // AddMirrorTrueToMedia adds "True"; Boolean.Parse treats both alike.
                            case mirrorKey:
                                if (psp.Mirror != null)
                                    AddParam(mirrorKey, psp.Mirror.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            // Grain is written as "off", "horizontal" or "vertical".
                            case "grain":
                                if (psp.Grain != null)
                                    AddParam("grain", ConvertFromCamelCase(psp.Grain.Value), details, mediaParameters, adjustmentParameters);
                                break;
                            case "side2_top_auto_regist":
                                if (psp.Side2TopAutoRegist != null)
                                    AddParam("side2_top_auto_regist", psp.Side2TopAutoRegist.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "pickup_air_separation":
                                if (psp.PickupAirSeparation != null)
                                    AddParam("pickup_air_separation", psp.PickupAirSeparation.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "duplicate_decurler":
                                if (psp.DuplicateDecurler != null)
                                    AddParam("duplicate_decurler", psp.DuplicateDecurler.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "transfer_belt_speed":
                                if (psp.TransferBeltSpeed != null)
                                    AddParam("transfer_belt_speed", psp.TransferBeltSpeed.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side1_skew":
                                if (psp.Side1Skew != null)
                                    AddParam("side1_skew", psp.Side1Skew.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side1_top_bias_level":
                                if (psp.Side1TopBiasLevel != null)
                                    AddParam("side1_top_bias_level", psp.Side1TopBiasLevel.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side1_top_bias_value":
                                if (psp.Side1TopBiasValue != null)
                                    AddParam("side1_top_bias_value", psp.Side1TopBiasValue.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "transfer_bias_side2":
                                if (psp.TransferBiasSide2 != null)
                                    AddParam("transfer_bias_side2", psp.TransferBiasSide2.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side2_skew":
                                if (psp.Side2Skew != null)
                                    AddParam("side2_skew", psp.Side2Skew.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side2_top_bias_level":
                                if (psp.Side2TopBiasLevel != null)
                                    AddParam("side2_top_bias_level", psp.Side2TopBiasLevel.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "side2_top_bias_value":
                                if (psp.Side2TopBiasValue != null)
                                    AddParam("side2_top_bias_value", psp.Side2TopBiasValue.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            // The l_ speed values are plain integers, written independently of
                            // transfer_belt_speed.
                            case "l_trans_belt_spd":
                                if (psp.LTransBeltSpd != null)
                                    AddParam("l_trans_belt_spd", psp.LTransBeltSpd.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "l_fix1_motor_spd":
                                if (psp.LFix1MotorSpd != null)
                                    AddParam("l_fix1_motor_spd", psp.LFix1MotorSpd.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "l_fix2_motor_spd":
                                if (psp.LFix2MotorSpd != null)
                                    AddParam("l_fix2_motor_spd", psp.LFix2MotorSpd.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "l_ext_motor_spd":
                                if (psp.LExtMotorSpd != null)
                                    AddParam("l_ext_motor_spd", psp.LExtMotorSpd.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            case "l_bypass_motor_spd":
                                if (psp.LBypassMotorSpd != null)
                                    AddParam("l_bypass_motor_spd", psp.LBypassMotorSpd.Value, details, mediaParameters, adjustmentParameters);
                                break;
                            // A key in details with no case here is only traced, but it still
                            // reaches the second pass, which copies its value from backupValues.
                            default:
                                Dus.Trace1("Ignoring parameter: " + kvp.Key);
                                break;
                        }
                    }
                }

                // The second pass makes sure every media or adjustment key in details gets an
                // entry: any key the first pass did not produce is copied from backupValues. For
                // example, with Side1Curl null, the side1_curl entry comes from the backupValues
                // list that matches its ParamType.
                foreach (KeyValuePair<string, InternalParameterDetail> kvp in details)
                {
                    switch (kvp.Value.ParamType)
                    {
                        case ParamType.Media:
                            // Exists compares keys only, so a typed entry written in the first
                            // pass takes precedence over the backup value.
                            if (!mediaParameters.Exists((p) => p.Key == kvp.Key))
                            {
                                // The backup Parameter object itself is added, not a new one, so
                                // the rebuilt list and backupValues hold the same entry object.
                                Ixvera.IFace.Mcat.Parameter param =
                                backupValues.MediaParameters.Find((p2) => p2.Key == kvp.Key);
                                // backupValues must contain, in its media list, every media key
                                // the first pass did not write.
                                Dus.Assert(param != null && param.Key == kvp.Key,
                                "Parameter not found: " + kvp.Key);
                                mediaParameters.Add(param);
                            }
                            break;
                        case ParamType.Adjust:
                            if (!adjustmentParameters.Exists((p) => p.Key == kvp.Key))
                            {
                                // Adjustment keys are looked up only in backupValues' adjustment
                                // list; a key present there only as a media parameter fails the
                                // assertion.
                                Ixvera.IFace.Mcat.Parameter param =
                                backupValues.AdjustmentParameters.Find(
                                    (p2) => p2.Key == kvp.Key);
                                Dus.Assert(
                                    param != null && param.Key == kvp.Key,
                                    "Parameter not found: " + kvp.Key);
                                adjustmentParameters.Add(param);
                            }
                            break;
                        // Generic keys are handled by UpdateGenericParameterList and are left
                        // alone here.
                        case ParamType.Generic:
                            break;
                        default:
                            // ParamType values other than Media, Adjust and Generic are reported
                            // through Dus.Fatal.
                            Dus.Fatal("Unknown paramtype: " + kvp.Value.ParamType);
                            break;
                    }
                }

                // Both lists replace media's lists together: first-pass entries in details order,
                // then backup entries in details order.
                media.MediaParameters = mediaParameters;
                media.AdjustmentParameters = adjustmentParameters;
            }
        }

        /// <summary>
        /// Wraps a string as a defined generic entry. The assertion, made before the append,
        /// requires details to register the key as Generic.
        /// </summary>
        private static void AddGenericParam(string key, string value,
            InternalParameterDetails details,
        List<Parameter> genericParameters)
        {
            Parameter parameter = new Parameter();
            parameter.Key = key;
            parameter.Value = value;
            parameter.IsDefined = true;
            // The check runs for every key that UpdateGenericParameterList adds, so all thirteen
            // generic keys must be present in details and marked Generic.
            Dus.Assert(details[key].ParamType == ParamType.Generic,
            "Parameter is not generic");
            genericParameters.Add(parameter);
        }

        /// <summary>
        /// Same as the string overload, except that bool.ToString gives "True" or "False", which is
        /// lowered here to "true" or "false".
        /// </summary>
        private static void AddGenericParam(string key, bool value,
            InternalParameterDetails details,
            List<Parameter> genericParameters)
        {
            Parameter parameter = new Parameter();
            parameter.Key = key;
            parameter.Value = value.ToString().ToLower();
            parameter.IsDefined = true;
            Dus.Assert(details[key].ParamType == ParamType.Generic,
            "Parameter is not generic");
            genericParameters.Add(parameter);
        }

        /// <summary>
        /// Int32.ToString gives plain decimal text with a leading minus for negatives, so -5
        /// becomes "-5", which Int32.Parse reads back.
        /// </summary>
        private static void AddGenericParam(string key, int value,
            InternalParameterDetails details,
            List<Parameter> genericParameters)
        {
            Parameter parameter = new Parameter();
            parameter.Key = key;
            parameter.Value = value.ToString();
            parameter.IsDefined = true;
            Dus.Assert(details[key].ParamType == ParamType.Generic,
            "Parameter is not generic");
            genericParameters.Add(parameter);
        }

        /// <summary>
        /// Creates a defined entry and appends it to the media or adjustment list according to
        /// details[key].ParamType. UpdateParameterList filters Generic keys out before calling; a
        /// Generic key that arrives anyway goes to Dus.Fatal and is added to neither list.
        /// </summary>
        private static void AddParam(string key, int value,
            InternalParameterDetails details, List<Parameter> mediaParameters,
            List<Parameter> adjustmentParameters)
        {
            Parameter parameter = new Parameter();
            parameter.Key = key;
            parameter.Value = value.ToString();
            parameter.IsDefined = true;
            // Routing depends on details alone, so moving a key between Media and Adjust in
            // details moves its entry between the two lists without any change to this class.
            switch (details[key].ParamType)
            {
                case ParamType.Media:
                    mediaParameters.Add(parameter);
                    break;
                case ParamType.Adjust:
                    adjustmentParameters.Add(parameter);
                    break;
                case ParamType.Generic:
                    Dus.Fatal("Parameter is generic");
                    break;
                default:
                    // The message looks the type up again through parameter.Key, which equals key.
                    Dus.Fatal("Unknown ParamType: " + details[parameter.Key].ParamType);
                    break;
            }
        }

        /// <summary>
        /// Bool overload: writes "true" or "false" and routes the entry the same way as the int
        /// overload.
        /// </summary>
        private static void AddParam(string key, bool value,
            InternalParameterDetails details, List<Parameter> mediaParameters,
            List<Parameter> adjustmentParameters)
        {
            Parameter parameter = new Parameter();
            parameter.Key = key;
            parameter.Value = value.ToString().ToLower();
            parameter.IsDefined = true;
            switch (details[key].ParamType)
            {
                case ParamType.Media:
                    mediaParameters.Add(parameter);
                    break;
                case ParamType.Adjust:
                    adjustmentParameters.Add(parameter);
                    break;
                case ParamType.Generic:
                    Dus.Fatal("Parameter is generic");
                    break;
                default:
                    Dus.Fatal("Unknown ParamType: " + details[parameter.Key].ParamType);
                    break;
            }
        }

        /// <summary>
        /// String overload, used for enum text from ConvertFromCamelCase and for the raw string
        /// properties; the value is stored as given.
        /// </summary>
        private static void AddParam(string key, string value,
            InternalParameterDetails details, List<Parameter> mediaParameters,
            List<Parameter> adjustmentParameters)
        {
            Parameter parameter = new Parameter();
            parameter.Key = key;
            parameter.Value = value;
            parameter.IsDefined = true;
            switch (details[key].ParamType)
            {
                case ParamType.Media:
                    mediaParameters.Add(parameter);
                    break;
                case ParamType.Adjust:
                    adjustmentParameters.Add(parameter);
                    break;
                case ParamType.Generic:
                    Dus.Fatal("Parameter is generic");
                    break;
                default:
                    Dus.Fatal("Unknown ParamType: " + details[parameter.Key].ParamType);
                    break;
            }
        }

        /// <summary>
        /// Maps each Surface7000 member to the lowercase, underscore-separated text used in
        /// parameter lists. This is the inverse of the underscore-stripping, case-ignoring
        /// Enum.Parse used when reading. A value outside the ten named members, such as an integer
        /// cast to the enum, goes to Dus.Fatal.
        /// </summary>
        private static string ConvertFromCamelCase(Surface7000 val)
        {
            switch (val)
            {
                case Surface7000.Normal:
                    return "normal";
                // Digits stay attached to the following word and underscores mark word boundaries:
                // Coated1Sided becomes "coated_1sided", not "coated_1_sided". Reading removes
                // every underscore, so either form would parse, but this is the form written.
                case Surface7000.Coated1Sided:
                    return "coated_1sided";
                case Surface7000.Coated2Sided:
                    return "coated_2sided";
                case Surface7000.Recycled:
                    return "recycled";
                case Surface7000.Embossed:
                    return "embossed";
                case Surface7000.FilmTransparency:
                    return "film_transparency";
                case Surface7000.Label:
                    return "label";
                case Surface7000.Postcard:
                    return "postcard";
                case Surface7000.Vellum:
                    return "vellum";
                case Surface7000.Cotton:
                    return "cotton";
                default:
                    Dus.Fatal("Invalid value: " + val.ToString());
                    return "";
            }
        }

        /// <summary>
        /// Same ten mappings as the Surface7000 overload, used for the surface9000 key.
        /// </summary>
        private static string ConvertFromCamelCase(Surface9000 val)
        {
            switch (val)
            {
                case Surface9000.Normal:
                    return "normal";
                case Surface9000.Coated1Sided:
                    return "coated_1sided";
                case Surface9000.Coated2Sided:
                    return "coated_2sided";
                case Surface9000.Recycled:
                    return "recycled";
                case Surface9000.Embossed:
                    return "embossed";
                case Surface9000.FilmTransparency:
                    return "film_transparency";
                case Surface9000.Label:
                    return "label";
                case Surface9000.Postcard:
                    return "postcard";
                case Surface9000.Vellum:
                    return "vellum";
                case Surface9000.Cotton:
                    return "cotton";
                default:
                    Dus.Fatal("Invalid value: " + val.ToString());
                    return "";
            }
        }

        /// <summary>
        /// Adds Matte and TransparentFilm to the ten common names; used for the surfacea388 key.
        /// </summary>
        private static string ConvertFromCamelCase(Surfacea388 val)
        {
            switch (val)
            {
                case Surfacea388.Normal:
                    return "normal";
                case Surfacea388.Coated1Sided:
                    return "coated_1sided";
                case Surfacea388.Coated2Sided:
                    return "coated_2sided";
                case Surfacea388.Recycled:
                    return "recycled";
                case Surfacea388.Embossed:
                    return "embossed";
                case Surfacea388.FilmTransparency:
                    return "film_transparency";
                case Surfacea388.Label:
                    return "label";
                case Surfacea388.Postcard:
                    return "postcard";
                case Surfacea388.Vellum:
                    return "vellum";
                case Surfacea388.Cotton:
                    return "cotton";
                case Surfacea388.Matte:
                    return "matte";
                // "transparent_film" and "film_transparency" both exist. Without underscores they
                // read as "transparentfilm" and "filmtransparency", so they remain distinct
                // members.
                case Surfacea388.TransparentFilm:
                    return "transparent_film";
                default:
                    Dus.Fatal("Invalid value: " + val.ToString());
                    return "";
            }
        }

        /// <summary>
        /// Extends the Surfacea388 set with TranslucentFilm. The text written here is what
        /// VerifyAddDependantA394Parameters and getDefaultValueForDependantParameter later parse to
        /// decide on mirror.
        /// </summary>
        private static string ConvertFromCamelCase(Surfacea394 val)
        {
            switch (val)
            {
                case Surfacea394.Normal:
                    return "normal";
                case Surfacea394.Coated1Sided:
                    return "coated_1sided";
                case Surfacea394.Coated2Sided:
                    return "coated_2sided";
                case Surfacea394.Recycled:
                    return "recycled";
                case Surfacea394.Embossed:
                    return "embossed";
                case Surfacea394.FilmTransparency:
                    return "film_transparency";
                case Surfacea394.Label:
                    return "label";
                case Surfacea394.Postcard:
                    return "postcard";
                case Surfacea394.Vellum:
                    return "vellum";
                case Surfacea394.Cotton:
                    return "cotton";
                case Surfacea394.Matte:
                    return "matte";
                case Surfacea394.TransparentFilm:
                    return "transparent_film";
                case Surfacea394.TranslucentFilm:
                    return "translucent_film";
                default:
                    Dus.Fatal("Invalid value: " + val.ToString());
                    return "";
            }
        }

        /// <summary>
        /// The ten common names plus Carbonless; used for the plain surface key.
        /// </summary>
        private static string ConvertFromCamelCase(Surface val)
        {
            switch (val)
            {
                case Surface.Normal:
                    return "normal";
                case Surface.Coated1Sided:
                    return "coated_1sided";
                case Surface.Coated2Sided:
                    return "coated_2sided";
                case Surface.Recycled:
                    return "recycled";
                case Surface.Embossed:
                    return "embossed";
                case Surface.FilmTransparency:
                    return "film_transparency";
                case Surface.Label:
                    return "label";
                case Surface.Postcard:
                    return "postcard";
                case Surface.Vellum:
                    return "vellum";
                case Surface.Cotton:
                    return "cotton";
                case Surface.Carbonless:
                    return "carbonless";
                default:
                    Dus.Fatal("Invalid value: " + val.ToString());
                    return "";
            }
        }

        /// <summary>
        /// Two members only: writes "uncoated" or "coated".
        /// </summary>
        private static string ConvertFromCamelCase(Coating val)
        {
            switch (val)
            {
                case Coating.Uncoated:
                    return "uncoated";
                case Coating.Coated:
                    return "coated";
                default:
                    Dus.Fatal("Invalid value: " + val.ToString());
                    return "";
            }
        }

        /// <summary>
        /// Used for the grain key; writes "off", "horizontal" or "vertical".
        /// </summary>
        private static string ConvertFromCamelCase(FiberDetection val)
        {
            switch (val)
            {
                case FiberDetection.Off:
                    return "off";
                case FiberDetection.Horizontal:
                    return "horizontal";
                case FiberDetection.Vertical:
                    return "vertical";
                default:
                    Dus.Fatal("Invalid value: " + val.ToString());
                    return "";
            }
        }

        /// <summary>
        /// LetterHead becomes "letter_head", which reads back as "letterhead" and matches
        /// LetterHead again.
        /// </summary>
        private static string ConvertFromCamelCase(CustomShape val)
        {
            switch (val)
            {
                case CustomShape.Normal:
                    return "normal";
                case CustomShape.Envelope:
                    return "envelope";
                case CustomShape.LetterHead:
                    return "letter_head";
                default:
                    Dus.Fatal("Invalid value: " + val.ToString());
                    return "";
            }
        }

        /// <summary>
        /// Writes "ds3" or "ds4", the texts the print-mode parser reads as Ds3 and Ds4.
        /// </summary>
        private static string ConvertFromCamelCase(Halftoning val)
        {
            switch (val)
            {
                case Halftoning.Ds3:
                    return "ds3";
                case Halftoning.Ds4:
                    return "ds4";
                default:
                    Dus.Fatal("Invalid value: " + val.ToString());
                    return "";
            }
        }

        /// <summary>
        /// InkjetCoated and OffsetCoated gain an underscore at the word boundary, giving
        /// "inkjet_coated" and "offset_coated".
        /// </summary>
        private static string ConvertFromCamelCase(NfcDotgain val)
        {
            switch (val)
            {
                case NfcDotgain.Uncoated:
                    return "uncoated";
                case NfcDotgain.InkjetCoated:
                    return "inkjet_coated";
                case NfcDotgain.OffsetCoated:
                    return "offset_coated";
                case NfcDotgain.Custom:
                    return "custom";
                default:
                    Dus.Fatal("Invalid value: " + val.ToString());
                    return "";
            }
        }

        /// <summary>
        /// Same spellings as the NfcDotgain overload for the shared names, with Linear in place of
        /// Custom.
        /// </summary>
        private static string ConvertFromCamelCase(ColorCurve val)
        {
            switch (val)
            {
                case ColorCurve.Uncoated:
                    return "uncoated";
                case ColorCurve.InkjetCoated:
                    return "inkjet_coated";
                case ColorCurve.OffsetCoated:
                    return "offset_coated";
                case ColorCurve.Linear:
                    return "linear";
                default:
                    Dus.Fatal("Invalid value: " + val.ToString());
                    return "";
            }
        }

        /// <summary>
        /// Group numbers stay attached to the word: Group3 becomes "group3".
        /// </summary>
        private static string ConvertFromCamelCase(GroupCurve val)
        {
            switch (val)
            {
                case GroupCurve.Linear:
                    return "linear";
                case GroupCurve.Group0:
                    return "group0";
                case GroupCurve.Group1:
                    return "group1";
                case GroupCurve.Group2:
                    return "group2";
                case GroupCurve.Group3:
                    return "group3";
                case GroupCurve.Group4:
                    return "group4";
                case GroupCurve.Group5:
                    return "group5";
                case GroupCurve.Group6:
                    return "group6";
                case GroupCurve.Group7:
                    return "group7";
                case GroupCurve.Group8:
                    return "group8";
                default:
                    Dus.Fatal("Invalid value: " + val.ToString());
                    return "";
            }
        }

        /// <summary>
        /// An underscore separates "speed" from the number: Speed1250 becomes "speed_1250", which
        /// reads back as "speed1250".
        /// </summary>
        private static string ConvertFromCamelCase(PrintSpeedVpIseries val)
        {
            switch (val)
            {
                case PrintSpeedVpIseries.Speed1250:
                    return "speed_1250";
                case PrintSpeedVpIseries.Speed833:
                    return "speed_833";
                case PrintSpeedVpIseries.Speed625:
                    return "speed_625";
                default:
                    Dus.Fatal("Invalid value: " + val.ToString());
                    return "";
            }
        }

        /// <summary>
        /// In a list of parameter descriptions, replaces the two measured size delta entries with
        /// entries for the absolute keys measured_x_sheet_size_lef and _sef, with range 0 to 10000.
        /// Each entry keeps its original index. The list passed in is changed in place and also
        /// returned. A list without a given delta key is left as it is for that key.
        /// </summary>
        internal static List<ParameterDetail>
        PerformDirtyHackTrident(this List<ParameterDetail> details)
        {
            Action<string, string> move_to_media = (measured_key, delta_key) =>
            {
                // Find returns the first detail with the delta key, so if the key occurs twice
                // only that first one is replaced.
                ParameterDetail delta = details.Find((p) => p.Key == delta_key);
                if (delta != null)
                {
                    int index = details.IndexOf(delta);
                    // A new ParameterDetail built from the delta takes the slot instead of the
                    // delta being renamed, so the object found by Find is not changed by this
                    // method.
                    ParameterDetail size = new ParameterDetail(delta);
                    size.Key = measured_key;
                    // Only the key and the range differ from the delta; the new range replaces
                    // whatever bounds the delta description carried.
                    size.Range = new Ixvera.IFace.Mcat.Range() { Min = 0, Max = 10000 };
                    // Index assignment keeps the entry's position, whereas the Media overload
                    // removes the delta and appends the new entry.
                    details[index] = size;
                }
            };

            // lef and sef are handled independently; either may be present without the other.
            move_to_media("measured_x_sheet_size_lef", "measured_x_sheet_size_delta_lef");
            move_to_media("measured_x_sheet_size_sef", "measured_x_sheet_size_delta_sef");

            return details;
        }

        /// <summary>
        /// Returns a media whose adjustment list holds absolute measured sizes instead of the two
        /// deltas: Width plus the lef delta, and Length plus the sef delta. For example, Width 210
        /// with measured_x_sheet_size_delta_lef "5" yields measured_x_sheet_size_lef "215". With
        /// neither delta present, the same instance is returned unchanged. Otherwise a new Media
        /// built from it carries the edited list, and the caller's media keeps its own list.
        /// UndoDirtyHackTrident reverses this.
        /// </summary>
        internal static Ixvera.IFace.Mcat.Media
        PerformDirtyHackTrident(Ixvera.IFace.Mcat.Media media)
        {
            // A copy of the list is edited, so the input media's adjustment list is never changed.
            List<Parameter> adjustments = new List<Parameter>(media.AdjustmentParameters);

            // Set by the lambda when a delta is found; it decides whether a new Media is built.
            bool dynamicsHacked = false;

            Action<string, string, bool> move_to_media = (measured_key, delta_key, lef) =>
            {
                Parameter delta = adjustments.Find((p) => p.Key == delta_key);
                if (delta != null)
                {
                    dynamicsHacked = true;
                    // This Int32.Parse has no try around it, so a non-integer delta throws out of
                    // this method to the caller.
                    int value = Int32.Parse(delta.Value);
                    // lef pairs with Width and sef with Length; a lef delta of -3 on width 210
                    // gives 207.
                    int size = (lef ? media.Width : media.Length) + value;

                    // The delta entry is removed and the measured entry, defined as the delta was,
                    // is appended at the end, so the order of the adjustment list changes.
                    adjustments.Remove(delta);
                    adjustments.Add(new Parameter() { Key = measured_key, Value = size.ToString(), IsDefined = delta.IsDefined });
                }

            };

            // Both deltas are handled in the same copied list, so when both are present the two
            // measured entries end up appended in lef, sef order.
            move_to_media("measured_x_sheet_size_lef", "measured_x_sheet_size_delta_lef", true);
            move_to_media("measured_x_sheet_size_sef", "measured_x_sheet_size_delta_sef", false);

            if (dynamicsHacked)
            {
                // The returned reference equals the argument exactly when no delta was found,
                // because a new Media is built only on a change.
                media = new Ixvera.IFace.Mcat.Media(media);
                media.AdjustmentParameters = adjustments;
                return media;
            }
            else
            {
                return media;
            }
        }

        /// <summary>
        /// Turns absolute measured sizes in media's adjustment list back into deltas by subtracting
        /// offset.Width for lef and offset.Length for sef. If offset is the media
        /// PerformDirtyHackTrident used, a delta of 5 that became 215 on width 210 comes back as 5.
        /// With no measured key present, the argument is returned as is; otherwise a new Media
        /// built from it carries the edited copy of the list.
        /// </summary>
        internal static Ixvera.IFace.Mcat.Media
        UndoDirtyHackTrident(Ixvera.IFace.Mcat.Media media, Ixvera.IFace.Mcat.Media offset)
        {
            // Copied for the same reason as in PerformDirtyHackTrident: media's own adjustment
            // list stays as it was.
            List<Parameter> adjustments = new List<Parameter>(media.AdjustmentParameters);

            bool dynamicsHacked = false;

            Action<string, string, bool> move_to_adjustments = (measured_key, delta_key, lef) =>
            {
                // Looks for the absolute key; a media whose list still holds the delta key is left
                // unchanged for that side.
                Parameter measured = adjustments.Find((p) => p.Key == measured_key);
                if (measured != null)
                {
                    dynamicsHacked = true;
                    // The subtraction uses offset, not media, so the sizes of another media can
                    // define the zero point. Like the forward parse, this Int32.Parse is not
                    // caught.
                    int value = Int32.Parse(measured.Value) - (lef ? offset.Width : offset.Length);

                    adjustments.Remove(measured);
                    // The stored delta is clamped to [-40, 40]. Example: measured 260 with width
                    // 210 gives 50, which is stored as 40, so a round trip is lossy outside that
                    // range. The delta is defined as the measured size was.
                    adjustments.Add(new Parameter()
                    {
                        Key = delta_key,
                        Value = Math.Min(40, Math.Max(-40, value)).ToString(),
                        IsDefined = measured.IsDefined
                    });
                }
            };

            move_to_adjustments("measured_x_sheet_size_lef",
                "measured_x_sheet_size_delta_lef", true);
            move_to_adjustments("measured_x_sheet_size_sef",
                "measured_x_sheet_size_delta_sef", false);

            // Same reference rule as the forward method: the argument comes back unchanged when
            // nothing was converted.
            if (dynamicsHacked)
            {
                media = new Ixvera.IFace.Mcat.Media(media);
                media.AdjustmentParameters = adjustments;
                return media;
            }
            else
            {
                return media;
            }
        }

        /// <summary>
        /// Keeps the mirror media parameter consistent with surfacea394. For FilmTransparency, the
        /// first mirror entry is removed and mirror "True" is appended, so mirror is forced on. For
        /// TransparentFilm, mirror "True" is appended only when no mirror entry exists, so a
        /// caller's "False" is kept. Any other surface, or no surfacea394 entry, leaves the list
        /// unchanged. The list obtained from media.MediaParameters is edited and then assigned back
        /// through AddMirrorTrueToMedia.
        /// </summary>
        internal static void VerifyAddDependantA394Parameters(ref Ixvera.IFace.Mcat.Media media)
        {
            List<Parameter> mediaParameters = media.MediaParameters;
            // Only media parameters are searched; a surfacea394 entry in the adjustment list has
            // no effect here.
            Parameter surface = mediaParameters.Find((p) => p.Key == surfaceKeyA394);
            if (surface != null)
            {
                Parameter mirror = mediaParameters.Find((p) => p.Key == mirrorKey);
                // Parsed as in FillProductSpecificStruct, with underscores dropped and case
                // ignored. Unrecognised text throws, and nothing in this method catches it.
                Ixvera.IFace.Mcat.Surfacea394 surfaceEnumValue =
                    (Ixvera.IFace.Mcat.Surfacea394)Enum.Parse(
                        typeof(Ixvera.IFace.Mcat.Surfacea394), surface.Value.Replace("_", ""), true);
                if (surfaceEnumValue == Ixvera.IFace.Mcat.Surfacea394.FilmTransparency)
                {
                    if (mirror != null)
                    {
                        // Only the first mirror entry found is removed before "True" is appended,
                        // so that a Find for mirror afterwards does not return the old value,
                        // unless a second mirror entry was already in the list.
                        mediaParameters.Remove(mirror);
                    }
                    AddMirrorTrueToMedia(mediaParameters, ref media);
                }
                else if (surfaceEnumValue == Ixvera.IFace.Mcat.Surfacea394.TransparentFilm)
                {
                    // For TransparentFilm an existing mirror keeps its value, "False" included;
                    // only a missing entry defaults to "True".
                    if (mirror == null)
                    {
                        AddMirrorTrueToMedia(mediaParameters, ref media);
                    }
                }
            }
        }

        /// <summary>
        /// Appends a defined mirror entry with the text "True" and stores the list on media.
        /// Boolean.Parse reads it as true, just like the lowercase "true" that AddParam writes.
        /// </summary>
        private static void
        AddMirrorTrueToMedia(List<Parameter> mediaParameters, ref Ixvera.IFace.Mcat.Media media)
        {
            Parameter mediaParameter = new Parameter();
            mediaParameter.Key = mirrorKey;
            mediaParameter.Value = "True";
            mediaParameter.IsDefined = true;
            mediaParameters.Add(mediaParameter);
            media.MediaParameters = mediaParameters;
        }

        /// <summary>
        /// Gives the default text for a parameter, given the media parameters already chosen. Only
        /// mirror depends on another key: when surfacea394 is FilmTransparency or TransparentFilm,
        /// the default becomes "True". For every other key, for other surfaces, or with no
        /// surfacea394 entry, defaultvalue is returned unchanged. For example, key "mirror",
        /// default "False" and surfacea394 "film_transparency" give "True".
        /// </summary>
        internal static string
        getDefaultValueForDependantParameter(string key, string defaultvalue,
                List<Parameter> mediaParameters)
        {
            string defaultValueString = defaultvalue;
            if (key == mirrorKey)
            {
                // As in the verify method, only the first surfacea394 entry in the list is
                // examined, and an unparsable value throws out of this method.
                Parameter surface = mediaParameters.Find((p) => p.Key == surfaceKeyA394);
                if (surface != null)
                {
                    Ixvera.IFace.Mcat.Surfacea394 surfaceEnumValue =
                        (Ixvera.IFace.Mcat.Surfacea394)Enum.Parse(
                            typeof(Ixvera.IFace.Mcat.Surfacea394), surface.Value.Replace("_", ""), true);
                    // Both film surfaces default mirror to "True" here.
                    // VerifyAddDependantA394Parameters forces mirror only for FilmTransparency and
                    // only fills in a missing entry for TransparentFilm.
                    if (surfaceEnumValue == Ixvera.IFace.Mcat.Surfacea394.FilmTransparency ||
                    surfaceEnumValue == Ixvera.IFace.Mcat.Surfacea394.TransparentFilm)
                    {
                        defaultValueString = "True";
                    }
                }
            }
            return defaultValueString;
        }
    }
}
