/*
 * Converts a legacy media pack family into one or more modern families, one for each distinct set
 * of print-mode-scoped parameter values found among its media. Each new family gets a single print
 * mode carrying those values. Its parameter details are narrowed to the values its own media use.
 * The narrowing writes clamped values back into the media's own parameters. Each media then gets
 * its thickness, family name and product specific data updated and is validated against its new
 * family's details. The server supplies the internal parameter detail tables used for that
 * validation.
 */
using Ixvera.Ctlrsvc.Mcat2;
using Ixvera.Ctlrsvc.MCat2.Exceptions;
using Ixvera.Ctlrsvc.Mcat2.Utils;
using Ixvera.IFace.Mcat;
using Ixvera.Proglibs.Dus;
using System;
using System.Collections.Generic;
using System.Linq;
using Range = Ixvera.IFace.Mcat.Range;

namespace Ixvera.Ctlrsvc.MCat2.MediaPacks
{
    /// <summary>
    /// This class converts a legacy mpack to a modern one.
    /// To do so it:
    /// - All media with same parameters (besides those of static profiles) is grouped into a unique media family.
    /// - Parameter details are restricted configured by the media.
    /// - Media parameter restricted accordingly - either min or max value of the range is set, or prohibited value is set to default.
    /// </summary>
    class LegacyMpackConversion : IMpackConverter
    {
        private readonly McatServer server;

        internal LegacyMpackConversion(McatServer server)
        {
            this.server = server;
            // Extends the server's details with sheet_thickness so legacy media carrying it are
            // parsed as an adjustable parameter; its Order is one above the highest existing Order
            // so it sorts last, and Max throws on an empty table, so the server must supply at
            // least one detail.
            var paramDetailsWithSheetThickness = new InternalParameterDetails(server.AllInternalParameterDetails)
            {
                // sheet thickness param needs to be added to include it as possibly adjustable
                {
                    "sheet_thickness",
                    new InternalParameterDetail()
                    {
                        ExportKey = "SheetThickness",
                        Order = server.AllInternalParameterDetails.Max(pd => pd.Value.Order) + 1,
                        ParamType = ParamType.Adjust,
                        ExportEnumValues = null,//legacy mediapack version 1 didn't use enums at all
                        ParameterDetail = new ParameterDetail()
                        {
                            Key = "sheet_thickness",
                            Group = "default",
                            ParameterType = ParameterType.Integer,
                            Visible = true,
                            Editable = false,
                            Licensed = false,
                            Scope = ScopeType.Media,
                            Defaultvalue = 100.ToString(),
                            Unit = Unit.MICRON,
                            Range = new Range() { Min = 50, Max = 400 },
                            Critical = false,
                            EnumValues = null,//legacy mediapack version 1 didn't use enums at all
                        }
                    }
                }
            };
            this.paramDetailsToParse = paramDetailsWithSheetThickness;
        }

        /// <summary>
        /// Exposes the table with sheet_thickness added, for parsing media that this converter
        /// handles.
        /// </summary>
        public InternalParameterDetails ParamDetailsToParse => this.paramDetailsToParse;
        private readonly InternalParameterDetails paramDetailsToParse;

        public bool AppliesToFamily(MediaPackFamilyDescriptor family)
        {
            // Only families at the first media pack version are selected.
            return family.MediaFamily.MediaPackVersion == MpackValidator.FIRST_MPACK_VERSION;
        }

        /// <summary>
        /// Media objects in mediaList are modified in place rather than replaced, and every
        /// returned descriptor keeps the input's pack segment and original name; for example, three
        /// media with print-mode parameters {a=1,b=2}, {a=1,b=2} and {a=1,b=3} yield two families.
        /// </summary>
        public List<MediaPackFamilyDescriptor> ConvertFamilyAndUpdateMediaList(MediaPackFamilyDescriptor family, List<Media> mediaList)
        {
            Dus.Assert(family.MediaFamily.MediaPackVersion == MpackValidator.FIRST_MPACK_VERSION, "Can only convert legacy media packs");
            Dus.Assert(family.MediaFamily.PrintModes.Count == 1, "Legacy media packs must have 1 print mode");
            // ParametersComparer groups key lists by content rather than by list instance, and the
            // keys are sorted, so the same values listed in another order still match.
            var mediaGroupings = mediaList.GroupBy(m => GetMediaGroupingKey(family.MediaFamily, m),
                new ParametersComparer());  // at this point, medias were not modified - mediaList and it's media still contains all parameters
            // The helper receives the number of groups, and GetNewNameAndDescription is called
            // once per group in the loop below.
            var nameHelper = new MpackNameDescriptionHelper(family.MediaFamily, mediaGroupings.Count());
            var families = new List<MediaPackFamilyDescriptor>();
            foreach (var mediaGrouping in mediaGroupings)
            {
                var nameAndDescription = nameHelper.GetNewNameAndDescription();
                // Version fields are copied unchanged, so the new families still carry the legacy
                // media pack version; only the parameter details are narrowed to this group's
                // media.
                var newFamily = new MediaFamily()
                {
                    Name = nameAndDescription.Item1,
                    Description = nameAndDescription.Item2,
                    Version = family.MediaFamily.Version,
                    MediaPackVersion = family.MediaFamily.MediaPackVersion,
                    MediaCompatibilityVersion = family.MediaFamily.MediaCompatibilityVersion,
                    Parameterdetails = RestrictParameterDetails(family.MediaFamily.Parameterdetails, mediaGrouping.ToList()),
                    PrintModes = new List<PrintMode>()
                };
                // The group key, which holds the values shared by every media in the group,
                // becomes the parameter list of the family's only print mode.
                newFamily.PrintModes.Add(SetPrintModeParameters(family.MediaFamily, mediaGrouping.Key));

                var newMediaPackFamilyDescriptor = new MediaPackFamilyDescriptor()
                {
                    PackSegment = family.PackSegment,
                    OriginalName = family.OriginalName,
                    MediaFamily = newFamily
                };
                families.Add(newMediaPackFamilyDescriptor);

                // Runs after RestrictParameterDetails, so each media's adjustment values are
                // already clamped to the new family's ranges and enum lists.
                foreach (var m in mediaGrouping)
                {
                    // sheet thickness param needs to be replaced with thickness
                    var sheetThicknessParam = m.AdjustmentParameters.Find(p => p.Key == "sheet_thickness");
                    // A legacy sheet_thickness value is mirrored into the generic thickness
                    // parameter, which is added if absent, and FillGenerics is then run on the
                    // updated media.
                    if (sheetThicknessParam != null)
                    {
                        var thicknessParam = m.GenericParameters.Find(p => p.Key == "thickness");
                        if (thicknessParam == null)
                        {
                            thicknessParam = new Parameter() { Key = "thickness", IsDefined = true, Value = sheetThicknessParam.Value };
                            m.GenericParameters.Add(thicknessParam);
                        }
                        else
                        {
                            thicknessParam.IsDefined = true;
                            thicknessParam.Value = sheetThicknessParam.Value;
                        }

                        ProductSpecificConverter.FillGenerics(m);
                    }

                    // set medias' family names
                    m.MediaParameters.Find(p => p.Key == ParameterKeys.MEDIA_FAMILY).Value = newFamily.Name;

                    // set correct values of productSpecific structs as modified by compatibility_version parameter
                    ProductSpecificConverter.FillProductSpecificStruct(m);

                    // restrict media family params
                    MpackUtilities.ValidateAndConvertMediapackMedia(m.MediaParameters, m.AdjustmentParameters, newFamily.Parameterdetails, this.server.MediaInternalParameterDetails);
                }
            }
            return families;
        }

        /// <summary>
        /// Only adjustments whose key has a PrintMode-scoped detail in the family form the key;
        /// adjustments of any other scope are left out, and sorting by key gives the comparer a
        /// stable order.
        /// </summary>
        private static List<Parameter> GetMediaGroupingKey(MediaFamily family, Media media)
        {
            return media.AdjustmentParameters
                .Where(p => family.Parameterdetails.Exists(pd => pd.Key == p.Key && pd.Scope == ScopeType.PrintMode))
                .OrderBy(p => p.Key)
                .ToList();
        }

        /// <summary>
        /// Returns new details in the family's order: a detail used by the group's media is
        /// narrowed, one used by none is copied unchanged, and the assertion requires a parameter
        /// to appear in every media of the group or in none.
        /// </summary>
        private static List<ParameterDetail> RestrictParameterDetails(List<ParameterDetail> details, List<Media> mediaList)
        {
            var restrictedList = new List<ParameterDetail>();
            foreach (var detail in details)
            {
                // These are the media's own Parameter objects, so the narrowing below rewrites
                // media values in place.
                var mediaParams = mediaList.Select(m => m.AdjustmentParameters.Find(p => p.Key == detail.Key))
                    .Where(p => p != null).ToList();
                if (mediaParams.Count > 0)
                {
                    Dus.Assert(mediaParams.Count == mediaList.Count, "Parameter should be present for all media, or none");
                    restrictedList.Add(RestrictParameterDetail(detail, mediaParams));
                }
                else
                {
                    restrictedList.Add(new ParameterDetail(detail));
                }
            }
            return restrictedList;
        }

        /// <summary>
        /// - Min and Max values of range will be restricted according to parameters found in media
        /// - Enums will be restricted to the values used in media based on the adjustment parameters
        /// </summary>
        /// <remarks>
        /// Defaultvalue must preserve legacy mpack behavior that may use hard-coded default values
        /// if the media parameters contains the legacy default value, keep it, otherwise set to something valid.
        /// </remarks>
        private static ParameterDetail RestrictParameterDetail(ParameterDetail detail, IEnumerable<Parameter> mediaParams)
        {
            var restrictedDetail = new ParameterDetail(detail);
            if (restrictedDetail.HasRange)
            {
                // Values are read with int.Parse, so a non-integer value of a ranged parameter
                // throws.
                int minValue = mediaParams.Min(p => int.Parse(p.Value)); // assume values can be parsed as int for numeric parameters
                int maxValue = mediaParams.Max(p => int.Parse(p.Value));

                // With no overlap between the used values and the declared range there is nothing
                // valid to keep, e.g. values 500 and 600 against 50..400 throw, reporting the
                // first media pack version as actual and the second as expected.
                if (minValue > restrictedDetail.Range.Max || maxValue < restrictedDetail.Range.Min)
                {
                    throw new MediaPackVersionIncompatibleException(MpackValidator.FIRST_MPACK_VERSION, MpackValidator.SECOND_MPACK_VERSION);
                }
                // Example: range 50..400 with values 30 and 120 becomes 50..120; a default of 150
                // then becomes 120 and the value 30 becomes 50.
                restrictedDetail.Range.Min = Math.Max(restrictedDetail.Range.Min, minValue);
                restrictedDetail.Range.Max = Math.Min(restrictedDetail.Range.Max, maxValue);

                restrictedDetail.Defaultvalue = RestrictValueToRange(restrictedDetail.Defaultvalue, restrictedDetail.Range);
                foreach(var param in mediaParams)
                {
                    param.Value = RestrictValueToRange(param.Value, restrictedDetail.Range);
                }
            }
            if (restrictedDetail.HasEnumValues)
            {
                // Intersect keeps the detail's enum order, so First below is the earliest
                // surviving value; e.g. enums [low, mid, high] with media using mid and high leave
                // [mid, high], and a default of low becomes mid.
                restrictedDetail.EnumValues = restrictedDetail.EnumValues.Intersect(mediaParams.Select(p => p.Value)).Distinct().ToList();

                // Throws when no media value is a declared enum value.
                if (restrictedDetail.EnumValues.Count == 0)
                {
                    throw new MediaPackVersionIncompatibleException(MpackValidator.FIRST_MPACK_VERSION,
                        MpackValidator.SECOND_MPACK_VERSION);
                }

                restrictedDetail.Defaultvalue = RestrictValueToEnum(restrictedDetail.Defaultvalue, restrictedDetail.EnumValues, restrictedDetail.EnumValues.First());
                // Media values outside the narrowed list take the new default, which is itself
                // always in the list at this point.
                foreach (var param in mediaParams)
                {
                    param.Value = RestrictValueToEnum(param.Value, restrictedDetail.EnumValues, restrictedDetail.Defaultvalue);
                }
            }
            return restrictedDetail;
        }

        /// <summary>
        /// Clamps an integer string into the range and returns it reformatted, e.g. "30" with
        /// 50..120 gives "50".
        /// </summary>
        private static string RestrictValueToRange(string strValue, Range range)
        {
            var value = int.Parse(strValue);
            if (value < range.Min) value = range.Min;
            else if (value > range.Max) value = range.Max;
            return value.ToString();
        }

        /// <summary>
        /// Returns the value unchanged when it is listed, otherwise the supplied default.
        /// </summary>
        private static string RestrictValueToEnum(string value, ICollection<string> enumValues, string defaultValue)
        {
            if (!enumValues.Contains(value)) value = defaultValue;
            return value;
        }

        /// <summary>
        /// Copies identity, default flag, G7 and the same halftone list object from the original
        /// first print mode; Parameters come from validating the group key against the original
        /// family's unrestricted details.
        /// </summary>
        private PrintMode SetPrintModeParameters(MediaFamily family, IEnumerable<Parameter> parameters)
        {
            var originalPm = family.PrintModes.First();
            return new PrintMode()
            {
                Id = originalPm.Id,
                Name = originalPm.Name,
                Description = originalPm.Description,
                DefaultPrintMode = originalPm.DefaultPrintMode,
                G7 = originalPm.G7,
                HalftoneProfiles = originalPm.HalftoneProfiles,
                Parameters = MpackUtilities.ValidateAndConvertMediapackPrintmode(parameters, family.Parameterdetails, this.server.PrintModeInternalParameterDetails)
            };
        }

        private class ParametersComparer : IEqualityComparer<List<Parameter>>
        {
            /// <summary>
            /// Compares element by element in order using Parameter's own equality.
            /// </summary>
            public bool Equals(List<Parameter> params1, List<Parameter> params2)
            {
                return params1.SequenceEqual(params2);
            }

            public int GetHashCode(List<Parameter> parameters)
            {
                // XOR of element hashes ignores order and gives 0 for an empty list, so all media
                // with no print-mode parameters fall into one group.
                return parameters.Aggregate(0, (a, p) => a ^ p.GetHashCode());
            }
        }
    }
}
