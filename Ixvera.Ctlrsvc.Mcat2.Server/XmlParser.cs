/*
 * Reads a media parameter definition XML file and turns it into a keyed set of parameter details
 * for one product family. The constructor loads the document and fills the enum table from its
 * types section. Read then parses the generic section followed by every product entry whose family
 * type matches, and enum-typed parameters look up their items in that table. Generic parameters
 * are numbered from zero and product parameters continue the same count, so Order follows document
 * position across both sections. Syntax and value errors go through Dus, with the element's line
 * number where one is known.
 */
using Ixvera.IFace.Mcat;
using Ixvera.Proglibs.Dus;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Range = Ixvera.IFace.Mcat.Range;

namespace Ixvera.Ctlrsvc.Mcat2
{
    internal class XmlParser
    {
        /// <summary>
        /// Maps each enum name to its item names in document order and to a lookup from item name
        /// to export value. The first item becomes the default for enum parameters that have no
        /// default element.
        /// </summary>
        Dictionary<string, Tuple<List<string>, Dictionary<string, string>>> enums;
        XDocument xd;

        internal XmlParser()
        {
            enums = new Dictionary<string, Tuple<List<string>, Dictionary<string, string>>>();
            try
            {
                // The relative file name is resolved against the process working directory.
                // SetLineInfo is what lets the error messages cast elements to IXmlLineInfo and
                // report line numbers.
                xd = XDocument.Load("ProductSpecificMediaParameters.xml", LoadOptions.SetLineInfo);

                AssertName(xd.Root, "ProductSpecificMediaParameters");

                // Types are parsed here, once, because ConvertType and the enum case in ParseParam
                // both consult the enums table during every Read.
                ParseTypes(xd.Root.Element("types"));
            }
            catch (Exception e)
            {
                Dus.FatalException(e);
            }
        }

        /// <summary>
        /// Each call parses the document again into a fresh collection, so different family types
        /// can be read from one instance. If no product matches, only generic parameters are
        /// returned and ProductFamilyExportKey is left unset.
        /// </summary>
        internal InternalParameterDetails Read(string familyType)
        {
            var details = new InternalParameterDetails();
            try
            {
                // The count returned seeds product numbering: with 5 generic params, those get
                // orders 0 to 4 and the first product param gets 5.
                int paramCount = ParseGeneric(xd.Root.Element("generic"), details);

                ParseProducts(xd.Root.Element("products"), details, familyType, paramCount);
            }
            catch (Exception e)
            {
                Dus.FatalException(e);
            }
            return details;
        }

        void ParseTypes(XElement x)
        {
            AssertName(x, "types");
            foreach (var enm in x.Elements())
            {

                AssertName(enm, "enum");

                var name = GetAttributeString(enm, "name");

                // Dictionary.Add throws on a repeated enum name, and the item Add below throws on
                // a repeated item name; the constructor's catch turns either into a fatal
                // exception.
                enums.Add(name, new Tuple<List<string>, Dictionary<string, string>>(new List<string>(), new Dictionary<string, string>()));

                foreach (var item in enm.Elements())
                {
                    AssertName(item, "item");

                    var item_name = GetAttributeString(item, "name");
                    var item_expval = GetAttributeString(item, "exportvalue");

                    enums[name].Item1.Add(item_name);
                    enums[name].Item2.Add(item_name, item_expval);
                }
            }
        }

        int ParseGeneric(XElement x, InternalParameterDetails details)
        {
            AssertName(x, "generic");
            int param_no = 0;
            foreach (var param in x.Elements())
            {
                ParseParam(param, details, param_no++);
            }

            return param_no;
        }

        void ParseProducts(XElement x, InternalParameterDetails details, string familyType, int paramCount)
        {
            AssertName(x, "products");
            int param_no = paramCount;

            foreach (var product in x.Elements())
            {
                AssertName(product, "product");
                // Every matching product is parsed, so with two matches the export key ends up as
                // the last one's and both parameter lists are added.
                if (GetAttributeString(product, "familytype") == familyType)
                {
                    details.ProductFamilyExportKey = GetAttributeString(product, "exportkey");
                    foreach (var param in product.Elements())
                    {
                        ParseParam(param, details, param_no++);
                    }
                }
            }
        }

        void ParseParam(XElement param, InternalParameterDetails details, int order)
        {
            AssertName(param, "param");

            InternalParameterDetail d = new InternalParameterDetail
            {
                ParameterDetail = new ParameterDetail { Key = GetAttributeString(param, "key") },
                Order = order
            };

            // Keys share one namespace across generic and product sections, so a product cannot
            // redefine a generic parameter.
            Dus.Assert(!details.ContainsKey(d.ParameterDetail.Key), "Key already exists: " + d.ParameterDetail.Key);

            // A missing group element yields an empty group.
            d.ParameterDetail.Group = param.Element("group")?.Value ?? "";

            d.ParamType = GetAttributeEnum<ParamType>(param, "paramtype");
            // Optional; an absent export key is stored as an empty string.
            d.ExportKey = GetAttributeString(param, "exportkey", true);

            string type = GetAttributeString(param, "type");
            ParameterType pType = ConvertType(type);

            d.ParameterDetail.ParameterType = pType;

            UsageType? usage = GetAttributeOptionalEnum<UsageType>(param, "usage");

            // When usage is present, the visible, editable and licensed attributes are ignored.
            // Enum.Parse also accepts numeric text, so usage="7" reaches the default branch and is
            // fatal.
            if (usage != null)
            {
                switch (usage)
                {
                    case UsageType.Regular:
                        d.ParameterDetail.Visible = true;
                        d.ParameterDetail.Editable = true;
                        d.ParameterDetail.Licensed = false;
                        break;

                    case UsageType.Licensed:
                        d.ParameterDetail.Visible = true;
                        d.ParameterDetail.Editable = true;
                        d.ParameterDetail.Licensed = true;
                        break;

                    case UsageType.ReadOnly:
                        d.ParameterDetail.Visible = true;
                        d.ParameterDetail.Editable = false;
                        d.ParameterDetail.Licensed = false;
                        break;

                    case UsageType.Hidden:
                        d.ParameterDetail.Visible = false;
                        d.ParameterDetail.Editable = false;
                        d.ParameterDetail.Licensed = false;
                        break;

                    default:
                        Dus.Fatal("Unknown attribute usage value: " + usage);
                        break;
                }
            }
            else
            {
                // An absent attribute comes back as "" and takes the default. bool.Parse ignores
                // case but throws on other text, and Read's catch reports that as fatal.
                var visible = GetAttributeString(param, "visible", true);
                if (visible == "") visible = "True";
                d.ParameterDetail.Visible = bool.Parse(visible);

                var editable = GetAttributeString(param, "editable", true);
                if (editable == "") editable = "True";
                d.ParameterDetail.Editable = bool.Parse(editable);

                var licensed = GetAttributeString(param, "licensed", true);
                if (licensed == "") licensed = "False";
                d.ParameterDetail.Licensed = bool.Parse(licensed);
            }

            // Scope is optional and defaults to System.
            d.ParameterDetail.Scope = GetAttributeEnum<ScopeType>(param, "scope", ScopeType.System);

            var defaultvalue = param.Element("default");

            switch (pType)
            {
                case ParameterType.Enum:
                    d.ParameterDetail.EnumValues = enums[type].Item1;
                    d.ExportEnumValues = enums[type].Item2;
                    // XElement.Value is never null, so only a missing default element picks the
                    // first item; an empty element yields "" and must pass the assert. An enum
                    // type with no items makes the index throw.
                    if (defaultvalue?.Value == null)
                        d.ParameterDetail.Defaultvalue = enums[type].Item1[0];
                    else
                    {
                        Dus.Assert(d.ParameterDetail.EnumValues.Contains(defaultvalue.Value), "[" + d.ParameterDetail.Key + "] Enum does not contain value: " + defaultvalue.Value);
                        d.ParameterDetail.Defaultvalue = defaultvalue.Value;
                    }
                    break;

                case ParameterType.Boolean:
                    if (defaultvalue?.Value == null)
                        d.ParameterDetail.Defaultvalue = "false";
                    else
                    {
                        // Unlike the attribute flags above, this check is case-sensitive, so
                        // "True" is rejected.
                        Dus.Assert(defaultvalue.Value == "true" || defaultvalue.Value == "false",
                            $"[{d.ParameterDetail.Key}] Not a valid boolean value: {defaultvalue.Value}. Valid values are (case sensitive) \"true\" and \"false\".");
                        d.ParameterDetail.Defaultvalue = defaultvalue.Value;
                    }
                    break;

                case ParameterType.Integer:
                    if (defaultvalue?.Value == null)
                        d.ParameterDetail.Defaultvalue = "0";
                    else
                    {
                        int i;
                        // The default is stored re-formatted from the parsed number, so "+007"
                        // becomes "7". int.TryParse leaves i at 0 on failure.
                        Dus.Assert(int.TryParse(defaultvalue.Value, out i), "[" + d.ParameterDetail.Key + "] Not a valid integer value: " + defaultvalue.Value);
                        d.ParameterDetail.Defaultvalue = i.ToString();
                    }

                    // Unit is required for integer parameters; a missing attribute gives "", and
                    // Enum.Parse throws on it.
                    d.ParameterDetail.Unit = GetAttributeEnum<Unit>(param, "unit");

                    var value_range = param.Element("range");

                    var range = new Range();

                    // Without a range element the span is the whole int range and StepSize keeps
                    // its initial value.
                    if (value_range == null)
                    {
                        range.Min = int.MinValue;
                        range.Max = int.MaxValue;
                    }
                    else
                    {
                        range.Min = GetAttributeInteger(value_range, "min");
                        range.Max = GetAttributeInteger(value_range, "max");
                        // Min and max are required once a range element exists, while step_size
                        // may be omitted and stays null.
                        range.StepSize = GetAttributeOptionalInteger(value_range, "step_size");
                    }

                    d.ParameterDetail.Range = range;
                    break;

                case ParameterType.String:
                    if (defaultvalue?.Value == null)
                        d.ParameterDetail.Defaultvalue = "";
                    else
                        d.ParameterDetail.Defaultvalue = defaultvalue.Value;
                    break;

                default:
                    Dus.Fatal("Unknown parameter type: " + pType);
                    break;
            }
            // Critical is optional and defaults to false; it is parsed like the visibility flags.
            var critical = GetAttributeString(param, "critical", true);
            if (critical == "") critical = "False";
            d.ParameterDetail.Critical = bool.Parse(critical);

            // Added only after every field is set, so a fatal error part way through adds nothing
            // for this key.
            details.Add(d.ParameterDetail.Key, d);
        }

        /// <summary>
        /// Only the local name is compared, so an element in any XML namespace with a matching name
        /// passes.
        /// </summary>
        void AssertName(XElement x, string name)
        {
            // The document is loaded with line info; a missing section has no line.
            Dus.Assert(x != null && x.Name.LocalName == name, "Syntax error, expected [" + name + "] line: " + ((IXmlLineInfo)x)?.LineNumber);
        }

        string GetAttributeString(XElement x, string name, bool optional = false)
        {
            var a = x.Attribute(name);
            // A present but empty attribute and an absent optional one both return "", which
            // callers treat as "use the default".
            Dus.Assert(optional || a != null, "Attribute not found [" + name + "] line: " + ((IXmlLineInfo)x).LineNumber);
            return a != null ? a.Value : "";
        }

        int GetAttributeInteger(XElement x, string name)
        {
            int? i = GetAttributeOptionalInteger(x, name);
            Dus.Assert(i != null, "Attribute not found [" + name + "] line: " + ((IXmlLineInfo)x).LineNumber);
            return (int)i;
        }

        /// <summary>
        /// Returns null when the attribute is absent. Non-numeric or out-of-range text is logged as
        /// non-fatal and then reported as fatal with the element's line.
        /// </summary>
        int? GetAttributeOptionalInteger(XElement x, string name)
        {
            var a = x.Attribute(name);
            int? result = null;
            try
            {
                result = a != null ? (int?)int.Parse(a.Value) : null;
            }
            catch (Exception e)
            {
                Dus.NonFatalException(e);
                Dus.Fatal("Error parsing attribute [" + name + "] line: " + ((IXmlLineInfo)x).LineNumber);
            }
            return result;
        }

        T? GetAttributeOptionalEnum<T>(XElement x, string name) where T : struct
        {
            var a = x.Attribute(name);
            // Parsing ignores case, so "hidden" and "Hidden" give the same value.
            return a != null ? (T?)Enum.Parse(typeof(T), a.Value, true) : null;
        }

        T GetAttributeEnum<T>(XElement x, string name, T defaultValue)
        {
            var a = x.Attribute(name);

            // The default applies only when the attribute is absent; present but unrecognised text
            // throws.
            return a != null ? (T)Enum.Parse(typeof(T), a.Value, true) : defaultValue;
        }

        T GetAttributeEnum<T>(XElement x, string name)
        {
            // Required form: an absent attribute is asserted in GetAttributeString, and if that
            // returns, the empty string makes Enum.Parse throw.
            return (T)Enum.Parse(typeof(T), GetAttributeString(x, name), true);
        }

        ParameterType ConvertType(string type)
        {
            // The built-in names match case-sensitively. Anything else, including "Integer", is
            // treated as an enum name and must have been declared in the types section.
            switch (type)
            {
                case "integer": return ParameterType.Integer;
                case "string": return ParameterType.String;
                case "boolean": return ParameterType.Boolean;
                default:
                    Dus.Assert(enums.ContainsKey(type), "Type [" + type + "] unknown!");
                    return ParameterType.Enum;
            }
        }
    }
}
