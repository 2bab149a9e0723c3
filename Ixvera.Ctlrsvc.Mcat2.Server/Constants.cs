/*
 * Holds the shared names used by the media catalog service: XML element and attribute names, file
 * names inside media packs and color settings archives, format versions, zip passwords and folder
 * paths. The string constants are compiled in, while the paths at the bottom are computed once,
 * when the type is first used, from two environment variables. MediaPackRepository builds its
 * on-disk pack and export folders from these paths.
 */
using System;
using System.IO;
namespace Ixvera.Ctlrsvc.Mcat2
{
    static class Constants
    {
        /// <summary>
        /// The Yes/No values are matched as exact, case-sensitive text wherever they are compared.
        /// </summary>
        internal const string No = "No";
        internal const string Yes = "Yes";
        internal const string InsertValue = "Insert";
        internal const string TabInclusive = "TabInclusive";
        internal const string TenthMm = "0.1 mm";
        internal const string GramM2 = "g/m2";

        // Mediadescription

        internal const string MediaPackMediaDescriptionFileName = "mediadescription.xml";
        internal const string MediaPackFamilyFileName = "mediapackfamily.xml";

        // General xml file elements

        internal const string XmlnsProperty = "xmlns";
        internal const string XmlnsXsiProperty = "xsi";
        internal const string XmlnsXsProperty = "xs";
        internal const string XmlnsOcemcProperty = "ocemc";

        /// <summary>
        /// These namespace and schema values go onto the root MediaCatalog element alongside the
        /// prefixes declared above.
        /// </summary>
        internal const string XmlnsMcatValue = @"http://www.ixvera.com/MediaCatalog.xsd";
        internal const string XmlnsValue = @"http://www.w3.org/2001/XMLSchema-instance";
        internal const string XmlnsSpecialValue = @"http://www.w3.org/2001/XMLSchema";
        internal const string XsiProperty = "noNamespaceSchemaLocation";
        internal const string XsiValue = "MediaCatalog.xsd";

        internal const string VersionProperty = "version";
        /// <summary>
        /// Written into, or compared against, the version attribute named just above.
        /// </summary>
        internal const string VersionValue_1_1 = "1.1";

        internal const string TimestampProperty = "timestamp";      // E.g. <MediaCatalog timestamp ="12324565....

        /// <summary>
        /// When a family's MediaPackVersion equals this value, MediaPackRepository hex-encodes the
        /// pack folder name. It also puts each print mode's id into that family's profile paths.
        /// Every other version keeps the plain name and no id folder.
        /// </summary>
        internal const int MediaPackVersion = 3;
        internal const int MediaCompatibilityVersion = 2;

        /// <summary>
        /// These legacy numbers sit alongside the current pair above, so both pack formats can be
        /// told apart by their version fields.
        /// </summary>
        internal const int LegacyMediaPackVersion = 1;
        internal const int LegacyMediaCompatibilityVersion = 1;

        internal const string OtsMediaCatalog = "MediaCatalog";
        internal const string MediaItem = "MediaItem";
        internal const string MediaFamilyItem = "MediaFamilyItem";
        internal const string ParameterDetails = "ParameterDetails";
        internal const string ParameterDetail = "ParameterDetail";  // name, default value, min value, max value
        internal const string MediaFamilyName = "MediaFamilyName";

        internal const string MediaPrintModeItem = "PrintModeItem";
        internal const string MediaPrintModeProfiles = "Profiles";
        internal const string MediaPrintModeProfile = "Profile";
        internal const string MediaPrintModeParameters = "Parameters";
       
        internal const string MediaIdentification = "MediaIdentification";
        internal const string MediaName = "MediaName";

        internal const string MediaType = "MediaType";
        internal const string StandardMediaType = "StandardMediaType";
        internal const string CustomMediaType = "CustomMediaType";

        internal const string MediaSize = "MediaSize";
        internal const string MediaWidth = "MediaWidth";
        internal const string MediaHeight = "MediaHeight";
        internal const string MediaSizeUnit = "MediaSizeUnit";

        internal const string MediaWeight = "MediaWeight";
        internal const string Weight = "Weight";
        internal const string MediaWeightUnit = "MediaWeightUnit";

        internal const string MediaColor = "MediaColor";
        internal const string StandardColor = "StandardColor";
        internal const string CustomColor = "CustomColor";

        internal const string PrePunchMedia = "PrePunchedMedia";
        internal const string TabMedia = "TabMedia";
        internal const string Insert = "Insert";

        internal const string Cyclelength = "CycleLength";

        /// <summary>
        /// The limit is a character count on the name, type and color strings.
        /// </summary>
        internal const int OtsMediaMaxStringLength = 40;     // Obey the limit on media->NAME, TYPE, COLOR

        internal const string MediaDescription = "MediaDescription";
        internal const string MediaThickness = "MediaThickness";

        internal const string MediaDisplayColor = "MediaDisplayColor";
        internal const string MediaDisplayColorRed = "R";
        internal const string MediaDisplayColorGreen = "G";
        internal const string MediaDisplayColorBlue = "B";

		// Extra
        internal const string ProductDependentList = "ProductDependentList";
        internal const string ProductDependent = "ProductDependent";
        internal const string DeviceType = "DeviceType";

        // MediaSettings
        internal const string ColorSettingsColorZipFileName = "color.zip";
        /// <summary>
        /// Used together with ColorSettingsColorZipFileName as the two archive names in a color
        /// settings package.
        /// </summary>
        internal const string ColorSettingsMpackZipFileName = "mpacks.zip";
        internal const string ColorSettingsMediaFileName = "mediasettings.xml";

        // MediaSettings Usage
        internal const string MediaUsage = "MediaUsage";
        /// <summary>
        /// The Default* names below identify usage items, each naming the media for one purpose.
        /// </summary>
        internal const string UseOfMedia = "UseOfMedia";
        internal const string MediaUsageItem = "UsageItem";
        internal const string MediaSlipSheet = "DefaultSlipSheet";
        internal const string MediaBanner = "DefaultBanner";

        internal const string MediaFrontCover = "DefaultFrontCover";
        internal const string MediaRearCover = "DefaultBackCover";

        internal const string MediaAutoGradationAdjustmentPlain = "DefaultAutoGradationAdjustmentPlain";
        internal const string MediaAutoGradationAdjustmentHeavy1 = "DefaultAutoGradationAdjustmentHeavy1";
        internal const string MediaAutoGradationAdjustmentHeavy2 = "DefaultAutoGradationAdjustmentHeavy2";
        internal const string MediaWhiteSheetTest = "DefaultWhiteSheetTest";
        internal const string MediaQa = "DefaultQa";


        internal const string ColorConfigurationZipPassword = "<color-configuration-zip-password>";
        /// <summary>
        /// UnZip passes this to every entry that reports encryption. Unencrypted entries ignore it.
        /// </summary>
        internal const string MPackZipPassword = "<mpack-zip-password>";

        /// <summary>
        /// A static readonly field is evaluated once per process, so a later change to the
        /// environment variable has no effect. An unset variable yields null.
        /// </summary>
        internal static readonly string PdlRootDisk               = Environment.GetEnvironmentVariable("PDL_ROOTDISK");
        internal static readonly string PdlRoot                   = Environment.GetEnvironmentVariable("PDLROOT");
        /// <summary>
        /// The two parts are joined with no separator. For example, "D:" and "\pdl" give "D:\pdl".
        /// A null part becomes an empty string, so with PDL_ROOTDISK unset the base is PDLROOT
        /// alone, and with both unset it is empty.
        /// </summary>
        internal static readonly string PdlBasedir                = $"{PdlRootDisk}{PdlRoot}";
        /// <summary>
        /// With an empty base, Path.Combine returns just "cm", which makes every path below
        /// relative to the working directory.
        /// </summary>
        internal static readonly string ColorManagementBaseDir    = Path.Combine(PdlBasedir, "cm");
        /// <summary>
        /// MediaPackRepository deletes and recreates this folder as a whole when the repository is
        /// cleared.
        /// </summary>
        internal static readonly string MediaPackRepositoryPath   = Path.Combine(ColorManagementBaseDir, "mpacks");
        /// <summary>
        /// InitRepository creates this folder if it is missing.
        /// </summary>
        internal static readonly string MediaPackExportPath       = Path.Combine(ColorManagementBaseDir, "mpacks-export");
        internal static readonly string ColorConfigurationImportPath = Path.Combine(ColorManagementBaseDir, "media-color-config.restore");
        internal static readonly string ColorConfigurationRestorePath = Path.Combine(ColorManagementBaseDir, "color-config.restore");
    }
}
