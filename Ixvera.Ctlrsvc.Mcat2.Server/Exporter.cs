/*
 * Writes a media catalog as XML through an XmlWriter supplied by the caller. The constructor
 * writes the XML declaration and builds a table that maps each special media id reported by the
 * server to its export name. A caller then opens one root element, either MediaCatalog with
 * StartOtsMediaCatalogExport or MediaUsage with StartSpecialMediaExport, adds items to it, and
 * calls EndDocument to close the root and read back the error flag. The errorDetected flag is
 * shared by every method; once it is set, the Start methods, AddMedia, AddSpecialMedia,
 * AddPrintmodes and EndDocument write nothing more.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

using Ixvera.Proglibs.Dus;
using Ixvera.IFace.Mcat;

namespace Ixvera.Ctlrsvc.Mcat2
{
    class Exporter
    {
        /// <summary>
        /// Becomes true when WriteStartDocument throws or when print mode or parameter detail
        /// output throws. EndDocument returns it, so a true result means the export failed.
        /// </summary>
        bool errorDetected = false;
        /// <summary>
        /// Filled in the constructor with one entry for each id the server reports. AddSpecialMedia
        /// reads it with the indexer, so an id the server did not report throws
        /// KeyNotFoundException, and a duplicate id from the server makes Add throw.
        /// </summary>
        readonly Dictionary<SpecialMediaId, string> specialMediaExportValues = new Dictionary<SpecialMediaId, string>();
        readonly XmlWriter xmlWriter;

        /// <summary>
        /// List.Contains matches exactly and is case-sensitive, so "Plain" is written as
        /// StandardMediaType while "plain" is written as CustomMediaType.
        /// </summary>
        static readonly List<string> StandardMediaTypes = new List<string>
        {
            "Undefined",
            "Plain",
            "Glossy",
            "Coated",
            "Stationary",
            "Transparency",
            "PlasticSheet",
            "ColorCopy",
            "Continuous",
            "Continuous Long",
            "Continuous Short",
            "Envelope",
            "Envelope Plain",
            "Envelope Window",
            "Full Cut Tabs",
            "Pre Cut Tabs",
            "Labels",
            "Letterhead",
            "Multi Layer Form",
            "Multi Part Form",
            "Photographic",
            "Tab Stock"
        };

        /// <summary>
        /// Used the same way as StandardMediaTypes: a media color outside this exact list is
        /// written as CustomColor.
        /// </summary>
        static readonly List<string> StandardColors = new List<string>
        {
            "Undefined",
            "No Color",
            "White",
            "Red",
            "Green",
            "Blue",
            "Cyan",
            "Magenta",
            "Yellow",
            "Pink",
            "Gray",
            "Black",
            "Purple",
            "Orange",
            "Buff",
            "GoldenRod",
            "Clear",
            "Ivory",
            "Mustard",
            "Silver",
            "Gold",
            "Brown",
            "Violet",
            "Turquoise"
        };



        internal Exporter(McatServer server, XmlWriter xmlWriter)
        {
            Dus.Assert(xmlWriter != null, @"XMLWriter is null");
            this.xmlWriter = xmlWriter;

            // A failure here is recorded rather than thrown, so the object is still built, later
            // gated writes are skipped, and EndDocument reports true.
            try
            {
                this.xmlWriter.WriteStartDocument();
            }
            catch (Exception e)
            {
                Dus.NonFatalException(e);
                this.errorDetected = true;
            }

            // Any id without a mapping goes to Dus.Fatal, so adding a new SpecialMediaId value
            // requires adding a case here.
            server.SpecialMediaIds.ForEach(id =>
            {
                switch (id)
                {
                    case SpecialMediaId.AutoGradAdjustHeavy1: this.specialMediaExportValues.Add(id, "DefaultAutoGradationAdjustmentHeavy1"); break;
                    case SpecialMediaId.AutoGradAdjustHeavy2: this.specialMediaExportValues.Add(id, "DefaultAutoGradationAdjustmentHeavy2"); break;
                    case SpecialMediaId.AutoGradAdjustPlain: this.specialMediaExportValues.Add(id, "DefaultAutoGradationAdjustmentPlain"); break;
                    case SpecialMediaId.Banner: this.specialMediaExportValues.Add(id, "DefaultBanner"); break;
                    case SpecialMediaId.FrontCover: this.specialMediaExportValues.Add(id, "DefaultFrontCover"); break;
                    case SpecialMediaId.RearCover: this.specialMediaExportValues.Add(id, "DefaultBackCover"); break;
                    case SpecialMediaId.SlipSheet: this.specialMediaExportValues.Add(id, "DefaultSlipSheet"); break;
                    case SpecialMediaId.WhiteSheetTest: this.specialMediaExportValues.Add(id, "DefaultWhiteSheetTest"); break;
                    case SpecialMediaId.QA: this.specialMediaExportValues.Add(id, "DefaultQa"); break;
                    default: Dus.Fatal(@"Unknown special media id: " + id.ToString()); break;
                }
            });
        }



        /// <summary>
        /// Call once after construction and before any AddMedia; EndDocument writes the matching
        /// end tag. The timestamp uses local time with a fixed ".0" fraction, for example
        /// 2024-03-05T14:07:09.0.
        /// </summary>
        internal void StartOtsMediaCatalogExport()
        {
            if (this.errorDetected == false)
            {
                this.xmlWriter.WriteStartElement(@"MediaCatalog", Constants.XmlnsMcatValue);
                // Writing an attribute with the "xmlns" prefix declares the xsi prefix that the
                // next attribute uses.
                this.xmlWriter.WriteAttributeString(@"xmlns", @"xsi", null, @"http://www.w3.org/2001/XMLSchema-instance");
                this.xmlWriter.WriteAttributeString(@"xsi", @"noNamespaceSchemaLocation", null, @"MediaCatalog.xsd");

                this.xmlWriter.WriteAttributeString(@"version", @"1.1");
                this.xmlWriter.WriteAttributeString(@"timestamp", DateTime.Now.ToString(@"yyyy-MM-ddTHH:mm:ss.0"));
            }
        }



        /// <summary>
        /// This root is for special media documents. It binds the ocemc prefix to the same
        /// namespace as the default namespace, and also declares the xs prefix.
        /// </summary>
        internal void StartSpecialMediaExport()
        {
            if (this.errorDetected == false)
            {
                this.xmlWriter.WriteStartElement(@"MediaUsage", Constants.XmlnsMcatValue);
                this.xmlWriter.WriteAttributeString(@"xmlns", @"ocemc", null, Constants.XmlnsMcatValue);
                this.xmlWriter.WriteAttributeString(@"xmlns", @"xs", null, @"http://www.w3.org/2001/XMLSchema");
                this.xmlWriter.WriteAttributeString(@"version", @"1.1");
            }
        }



        /// <summary>
        /// Writes one MediaItem holding identification, description and the product-dependent
        /// parameter list, in that order. With a null mpmParameterGetter, only the media and
        /// adjustment parameters are written. Exceptions thrown in here are not caught and do not
        /// set errorDetected.
        /// </summary>
        internal void AddMedia(Media media, InternalParameterDetails details, Func<Media, List<Parameter>> mpmParameterGetter = null)
        {
            if (this.errorDetected == false)
            {
                this.xmlWriter.WriteStartElement(@"MediaItem");

                this.AddMediaIdentification(media);
                this.AddMediaDescription(media);
                this.AddProductDependedList(media, details, mpmParameterGetter);

                this.xmlWriter.WriteEndElement();
            }
        }



        internal void AddSpecialMedia(Media media, SpecialMediaId id)
        {
            if (this.errorDetected == false)
            {
                this.xmlWriter.WriteStartElement(@"UseOfMedia");
                // Write the usage name before the identification block, because UseOfMedia lists
                // them in that order.
                this.xmlWriter.WriteElementString(@"UsageItem", this.specialMediaExportValues[id]);
                this.AddMediaIdentification(media);
                this.xmlWriter.WriteEndElement();
            }
        }



        /// <summary>
        /// Writes one MediaFamilyItem with a PrintModeItem for each print mode of the named family.
        /// Any exception, including one from GetMediaFamilyInfo, is traced and sets errorDetected,
        /// so later gated calls write nothing.
        /// </summary>
        internal void AddPrintmodes(string familyname, MediaFamilyManager familymanager, InternalParameterDetails paramdetails)
        {
            Dus.Trace2("");
            if (!this.errorDetected)
            {
                try
                {
                    this.xmlWriter.WriteStartElement("MediaFamilyItem");
                    this.xmlWriter.WriteAttributeString("MediaFamilyName", null, familyname);
                    Dus.Trace3("Family: " + familyname);
                    familymanager.GetMediaFamilyInfo(familyname).MediaPrintModes.ForEach(printmodeinfo =>
                    {
                        Dus.Trace3("Printmode: " + printmodeinfo.Descriptor.Name);
                        this.xmlWriter.WriteStartElement("PrintModeItem");
                        this.xmlWriter.WriteAttributeString("Name", null, printmodeinfo.Descriptor.Name);
                        // bool.ToString yields "True" or "False", so IsDefault carries those
                        // capitalized words.
                        this.xmlWriter.WriteAttributeString("IsDefault", null, printmodeinfo.Descriptor.DefaultPrintMode.ToString ());
                        this.xmlWriter.WriteAttributeString("Description", null, printmodeinfo.Descriptor.Description);
                        this.AddMediaPrintmodeContent(printmodeinfo.Descriptor, paramdetails);
                        this.xmlWriter.WriteEndElement();
                    });
                    this.xmlWriter.WriteEndElement();

                }
                catch (Exception e)
                {
                    this.errorDetected = true;
                    Dus.Trace2("Exception: " + e.ToString());
                }
            }
        }



        /// <summary>
        /// Writes a Profiles list and then a Parameters list. Each parameter key is replaced by the
        /// export key in details. The method does not check errorDetected itself; it depends on
        /// AddPrintmodes for that, but it still sets the flag when an exception occurs.
        /// </summary>
        internal void AddMediaPrintmodeContent(MediaPrintModeDescriptor pmd, InternalParameterDetails details)
        {
            try
            {
                xmlWriter.WriteStartElement(@"Profiles");
                pmd.HalftoneProfiles.ForEach(prn =>
                {
                    xmlWriter.WriteStartElement(@"Profile");
                    xmlWriter.WriteAttributeString(@"Halftone", null, prn.Halftone);
                    xmlWriter.WriteAttributeString(@"Name", null, prn.Profile);
                    xmlWriter.WriteEndElement();
                });
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement(@"Parameters");
                pmd.Parameters.ForEach(par =>
                {
                    // Precondition: every print mode parameter must have a details entry with a
                    // non-null ExportKey.
                    Dus.Assert(details[par.Key] != null && details[par.Key].ExportKey != null, @"Invalid CEI media parameter definition: printmode parameter without ExportKey");
                    xmlWriter.WriteStartElement(@"Parameter");
                    xmlWriter.WriteAttributeString(@"Key", null, details[par.Key].ExportKey);
                    xmlWriter.WriteAttributeString(@"Value", null, par.Value);
                    xmlWriter.WriteEndElement();
                });
                xmlWriter.WriteEndElement();
            }
            catch (Exception e)
            {
                this.errorDetected = true;
                Dus.Trace2("Exception: " + e.ToString());
            }
        }



        /// <summary>
        /// Writes one ParameterDetail for each entry whose ExportKey is not empty, which is the
        /// same test addElement uses to decide what gets exported. Unit is an empty string when the
        /// detail has no unit.
        /// </summary>
        internal void AddProductDependentParameterDetails(InternalParameterDetails intParDetails)
        {
            try
            {
                this.xmlWriter.WriteStartElement(@"ParameterDetails");
                foreach (KeyValuePair<string, InternalParameterDetail> iter in intParDetails)
                {
                    Dus.Trace3("Key: " + iter.Value.ParameterDetail.Key);
                    if (iter.Value.ExportKey != "")
                    {
                        this.xmlWriter.WriteStartElement(@"ParameterDetail");
                        this.xmlWriter.WriteAttributeString(@"Key", null, iter.Value.ExportKey);
                        this.xmlWriter.WriteAttributeString(@"Type", null, iter.Value.ParameterDetail.ParameterType.ToString());
                        this.xmlWriter.WriteAttributeString(@"Unit", null, iter.Value.ParameterDetail.HasUnit ? iter.Value.ParameterDetail.Unit.ToString() : "");
                        this.xmlWriter.WriteEndElement();
                    }
                }
                this.xmlWriter.WriteEndElement();
            }
            catch (Exception e)
            {
                this.errorDetected = true;
                Dus.Trace2("Exception: " + e.ToString());
            }
        }



        /// <summary>
        /// Closes only the root element opened by a Start method, so every element added inside it
        /// must already be closed. The return value is true on failure.
        /// </summary>
        internal bool EndDocument()
        {
            if (this.xmlWriter != null && this.errorDetected == false)
            {
                this.xmlWriter.WriteEndElement();
            }
            return this.errorDetected;
        }



        /// <summary>
        /// Width and Length are written unchanged under a unit of 0.1 mm, so a width of 2100 means
        /// 210 mm. Note that Length is written into MediaHeight.
        /// </summary>
        private void AddMediaIdentification(Media media)
        {
            this.xmlWriter.WriteStartElement(@"MediaIdentification");
            this.xmlWriter.WriteElementString(@"MediaName", media.Name);

            this.xmlWriter.WriteStartElement(@"MediaType");
            this.xmlWriter.WriteElementString((IsStandardMediaType(media.Type) ? @"StandardMediaType" : @"CustomMediaType"), media.Type);
            this.xmlWriter.WriteEndElement();

            this.xmlWriter.WriteStartElement(@"MediaSize");
            this.xmlWriter.WriteElementString(@"MediaWidth", media.Width.ToString());
            this.xmlWriter.WriteElementString(@"MediaHeight", media.Length.ToString());
            this.xmlWriter.WriteElementString(@"MediaSizeUnit", @"0.1 mm");
            this.xmlWriter.WriteEndElement();

            this.xmlWriter.WriteStartElement(@"MediaWeight");
            this.xmlWriter.WriteElementString(@"Weight", media.Weight.ToString());
            this.xmlWriter.WriteElementString(@"MediaWeightUnit", @"g/m2");
            this.xmlWriter.WriteEndElement();

            this.xmlWriter.WriteStartElement(@"MediaColor");
            this.xmlWriter.WriteElementString((IsStandardColor(media.ColorName) ? "StandardColor" : "CustomColor"), media.ColorName);
            this.xmlWriter.WriteEndElement();

            this.xmlWriter.WriteElementString(@"PrePunchedMedia", media.PunchCount.ToString());
            // The two flags map to TabInclusive or No and to Insert or No. They are not written as
            // true or false.
            this.xmlWriter.WriteElementString(@"TabMedia", (media.IsTab ? "TabInclusive" : "No"));
            this.xmlWriter.WriteElementString(@"Insert", (media.IsInsert ? "Insert" : "No"));
            this.xmlWriter.WriteElementString(@"CycleLength", media.CycleLength.ToString());

            this.xmlWriter.WriteEndElement();
        }



        /// <summary>
        /// A RgbValue of -1 means no display color, and the MediaDisplayColor element is left out.
        /// </summary>
        void AddMediaDescription(Media media)
        {
            this.xmlWriter.WriteStartElement(@"MediaDescription");
            this.xmlWriter.WriteElementString(@"MediaThickness", media.Thickness.ToString());
            int rgbvalue = media.RgbValue;
            if (rgbvalue != -1)
            {
                int red, green, blue;
                if (this.Mcat2otsRgbValue(rgbvalue, out red, out green, out blue))
                {
                    xmlWriter.WriteStartElement(@"MediaDisplayColor");
                    xmlWriter.WriteAttributeString(@"R", red.ToString());
                    xmlWriter.WriteAttributeString(@"G", green.ToString());
                    xmlWriter.WriteAttributeString(@"B", blue.ToString());
                    xmlWriter.WriteEndElement();
                }
            }
            this.xmlWriter.WriteEndElement();
        }



        /// <summary>
        /// Writes a ProductDependentList that holds a single ProductDependent, tagged with the
        /// product family export key. Media parameters come first, then adjustment parameters, then
        /// any parameters from the optional getter.
        /// </summary>
        void AddProductDependedList(Media media, InternalParameterDetails details, Func<Media, List<Parameter>> mpmParameterGetter)
        {

            this.xmlWriter.WriteStartElement(@"ProductDependentList");
            this.xmlWriter.WriteStartElement(@"ProductDependent");
            this.xmlWriter.WriteAttributeString(@"DeviceType", details.ProductFamilyExportKey);

            // The ExportKey is used as the element name. An empty key, or a parameter that is not
            // defined, writes nothing. Booleans compare case-insensitively: "True" becomes Yes and
            // any other value becomes No. Enum values are translated through ExportEnumValues, and
            // every other type is written as is.
            void addElement(Parameter p)
            {
                Dus.Assert(details.ContainsKey(p.Key), @"Key not found: " + p.Key);

                InternalParameterDetail detail = details[p.Key];
                if (detail.ExportKey != "" && p.IsDefined)
                {
                    string outputValue = "";

                    switch (detail.ParameterDetail.ParameterType)
                    {
                        case ParameterType.Boolean:
                            outputValue = (p.Value.ToLower() == "true") ? "Yes" : "No";
                            break;
                        case ParameterType.Enum:
                            // Precondition: each enum value must have an export translation, or
                            // the indexer on the next line throws.
                            Dus.Assert(detail.ExportEnumValues.ContainsKey(p.Value), @"Enum [" + p.Key + "] doesn't contain value [" + p.Value + "]");
                            outputValue = detail.ExportEnumValues[p.Value];
                            break;
                        default:
                            outputValue = p.Value;
                            break;
                    }
                    this.xmlWriter.WriteElementString(detail.ExportKey, outputValue);
                }
            }

            media.MediaParameters.ForEach(addElement);
            media.AdjustmentParameters.ForEach(addElement);
            if (mpmParameterGetter != null) {
                var parms = mpmParameterGetter(media);
                // A getter that returns null is treated like an empty list.
                parms?.ForEach(addElement);
            }

            // The first call closes ProductDependent and the second closes ProductDependentList.
            this.xmlWriter.WriteEndElement();
            this.xmlWriter.WriteEndElement();
        }



        static bool IsStandardColor(string color)
        {
            return StandardColors.Contains(color);
        }



        static bool IsStandardMediaType(string type)
        {
            return StandardMediaTypes.Contains(type);
        }



        /// <summary>
        /// Unpacks a packed 0xRRGGBB integer with the low byte as blue. For example, 0x336699 gives
        /// blue 153, green 102 and red 51. Bits above the low 24 are ignored. The method returns
        /// true in every case, so AddMediaDescription writes a color whenever the value is not -1.
        /// </summary>
        bool Mcat2otsRgbValue(int rgbValue, out int otsRedValue, out int otsGreenValue, out int otsBlueValue)
        {
            int v = rgbValue;
            otsBlueValue = v & 0xff;
            v >>= 8;
            otsGreenValue = v & 0xff;
            v >>= 8;
            otsRedValue = v & 0xff;
            return true;
        }


        /// <summary>
        /// A UTF-8 encoding whose WebName is upper-cased. A writer built with it therefore names
        /// the encoding "UTF-8" rather than "utf-8" in the XML declaration. Because it uses the
        /// parameterless UTF8Encoding constructor, no byte order mark is emitted.
        /// </summary>
        internal class UpperCaseUTF8Encoding : UTF8Encoding
        {
            private static UpperCaseUTF8Encoding upperCaseUtf8Encoding;

            public override string WebName => base.WebName.ToUpper ();

            /// <summary>
            /// Created lazily on first access, and the same instance is returned on every access
            /// after that.
            /// </summary>
            public static UpperCaseUTF8Encoding UpperCaseUTF8
            {
                get
                {
                    if (upperCaseUtf8Encoding == null)
                    {
                        upperCaseUtf8Encoding = new UpperCaseUTF8Encoding();
                    }
                    return upperCaseUtf8Encoding;
                }
            }
        }
    }
}
