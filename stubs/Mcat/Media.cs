// Stand-in for the MCat interface library (Ixvera.IFace.Mcat), written from its callers.
// Media and their parameters. Media, Parameter, ParameterDetail and Range are written with
// XmlSerializer, so they keep public settable properties; computed Has* flags are [XmlIgnore].
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Ixvera.IFace.Mcat
{
    public class Media
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string ColorName { get; set; }
        public bool IsTab { get; set; }
        public bool IsInsert { get; set; }
        public InsertType InsertType { get; set; }
        public int Width { get; set; }
        public int Length { get; set; }
        public int Weight { get; set; }
        public int PunchCount { get; set; }
        public int CycleLength { get; set; }
        public int RgbValue { get; set; }
        public int? Thickness { get; set; }
        public int? ThicknessAccuracy { get; set; }
        public bool HasDefaultAdjustments { get; set; }
        public bool HasUndefinedParameters { get; set; }
        public List<Parameter> GenericParameters { get; set; }
        public List<Parameter> MediaParameters { get; set; }
        public List<Parameter> AdjustmentParameters { get; set; }
        public ProductSpecificParameters ProductSpecificParameters { get; set; }

        /// <summary>Starts with empty parameter lists: the server completes empty lists from its defaults.</summary>
        public Media()
        {
            GenericParameters = new List<Parameter>();
            MediaParameters = new List<Parameter>();
            AdjustmentParameters = new List<Parameter>();
        }

        /// <summary>Deep copy: new lists of new parameters and a copy of the product-specific values.</summary>
        public Media(Media other)
        {
            Id = other.Id;
            Name = other.Name;
            Type = other.Type;
            ColorName = other.ColorName;
            IsTab = other.IsTab;
            IsInsert = other.IsInsert;
            InsertType = other.InsertType;
            Width = other.Width;
            Length = other.Length;
            Weight = other.Weight;
            PunchCount = other.PunchCount;
            CycleLength = other.CycleLength;
            RgbValue = other.RgbValue;
            Thickness = other.Thickness;
            ThicknessAccuracy = other.ThicknessAccuracy;
            HasDefaultAdjustments = other.HasDefaultAdjustments;
            HasUndefinedParameters = other.HasUndefinedParameters;
            GenericParameters = Parameter.CopyList(other.GenericParameters);
            MediaParameters = Parameter.CopyList(other.MediaParameters);
            AdjustmentParameters = Parameter.CopyList(other.AdjustmentParameters);
            ProductSpecificParameters = other.ProductSpecificParameters?.Copy();
        }
    }

    /// <summary>Equal when Key, Value and IsDefined are equal.</summary>
    public class Parameter
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public bool IsDefined { get; set; }

        public Parameter()
        {
        }

        public Parameter(Parameter other)
        {
            Key = other.Key;
            Value = other.Value;
            IsDefined = other.IsDefined;
        }

        public override bool Equals(object obj)
        {
            return obj is Parameter other
                && Key == other.Key
                && Value == other.Value
                && IsDefined == other.IsDefined;
        }

        public override int GetHashCode()
        {
            return System.HashCode.Combine(Key, Value, IsDefined);
        }

        internal static List<Parameter> CopyList(List<Parameter> parameters)
        {
            return parameters?.Select(p => new Parameter(p)).ToList();
        }
    }

    /// <summary>
    /// Definition of one parameter. Range and EnumValues are null when the parameter has none.
    /// Equal when every field is equal (Range by value, EnumValues element by element).
    /// </summary>
    public class ParameterDetail
    {
        public string Key { get; set; }
        public ParameterType ParameterType { get; set; }
        public Range Range { get; set; }
        public List<string> EnumValues { get; set; }
        public string Defaultvalue { get; set; }
        public bool Critical { get; set; }
        public bool Editable { get; set; }
        public bool Licensed { get; set; }
        public bool Visible { get; set; }
        public string Group { get; set; }
        public Unit Unit { get; set; }
        public ScopeType Scope { get; set; }

        [XmlIgnore]
        public bool HasRange => Range != null;

        [XmlIgnore]
        public bool HasEnumValues => EnumValues != null;

        [XmlIgnore]
        public bool HasUnit => Unit != Unit.None;

        public ParameterDetail()
        {
        }

        /// <summary>Deep copy: Range and EnumValues are new objects.</summary>
        public ParameterDetail(ParameterDetail other)
        {
            Key = other.Key;
            ParameterType = other.ParameterType;
            Range = other.Range == null ? null : new Range(other.Range);
            EnumValues = other.EnumValues == null ? null : new List<string>(other.EnumValues);
            Defaultvalue = other.Defaultvalue;
            Critical = other.Critical;
            Editable = other.Editable;
            Licensed = other.Licensed;
            Visible = other.Visible;
            Group = other.Group;
            Unit = other.Unit;
            Scope = other.Scope;
        }

        public override bool Equals(object obj)
        {
            return obj is ParameterDetail other
                && Key == other.Key
                && ParameterType == other.ParameterType
                && Equals(Range, other.Range)
                && (EnumValues == null ? other.EnumValues == null
                                       : other.EnumValues != null && EnumValues.SequenceEqual(other.EnumValues))
                && Defaultvalue == other.Defaultvalue
                && Critical == other.Critical
                && Editable == other.Editable
                && Licensed == other.Licensed
                && Visible == other.Visible
                && Group == other.Group
                && Unit == other.Unit
                && Scope == other.Scope;
        }

        public override int GetHashCode()
        {
            return System.HashCode.Combine(Key, ParameterType, Defaultvalue, Unit, Scope);
        }
    }

    /// <summary>Equal when Min, Max and StepSize are equal.</summary>
    public class Range
    {
        public int Min { get; set; }
        public int Max { get; set; }
        public int? StepSize { get; set; }

        public Range()
        {
        }

        public Range(Range other)
        {
            Min = other.Min;
            Max = other.Max;
            StepSize = other.StepSize;
        }

        public override bool Equals(object obj)
        {
            return obj is Range other
                && Min == other.Min
                && Max == other.Max
                && StepSize == other.StepSize;
        }

        public override int GetHashCode()
        {
            return System.HashCode.Combine(Min, Max, StepSize);
        }
    }

    /// <summary>A media together with the parameter details that apply to it.</summary>
    public class DefaultMedia
    {
        public Media Media { get; set; }
        public List<ParameterDetail> ParameterDetails { get; set; }
    }

    /// <summary>Only the criteria that were set (Has* true) take part in a query.</summary>
    public class MediaQuery
    {
        private string name;
        private string type;
        private string colorName;
        private bool isTab;
        private bool isInsert;
        private int minWidth;
        private int maxWidth;
        private int minLength;
        private int maxLength;
        private int minWeight;
        private int maxWeight;
        private int punchCount;
        private int cycleLength;

        public string Name { get => name; set { name = value; HasName = true; } }
        public string Type { get => type; set { type = value; HasType = true; } }
        public string ColorName { get => colorName; set { colorName = value; HasColorName = true; } }
        public bool IsTab { get => isTab; set { isTab = value; HasIsTab = true; } }
        public bool IsInsert { get => isInsert; set { isInsert = value; HasIsInsert = true; } }
        public int MinWidth { get => minWidth; set { minWidth = value; HasMinWidth = true; } }
        public int MaxWidth { get => maxWidth; set { maxWidth = value; HasMaxWidth = true; } }
        public int MinLength { get => minLength; set { minLength = value; HasMinLength = true; } }
        public int MaxLength { get => maxLength; set { maxLength = value; HasMaxLength = true; } }
        public int MinWeight { get => minWeight; set { minWeight = value; HasMinWeight = true; } }
        public int MaxWeight { get => maxWeight; set { maxWeight = value; HasMaxWeight = true; } }
        public int PunchCount { get => punchCount; set { punchCount = value; HasPunchCount = true; } }
        public int CycleLength { get => cycleLength; set { cycleLength = value; HasCycleLength = true; } }

        public bool HasName { get; private set; }
        public bool HasType { get; private set; }
        public bool HasColorName { get; private set; }
        public bool HasIsTab { get; private set; }
        public bool HasIsInsert { get; private set; }
        public bool HasMinWidth { get; private set; }
        public bool HasMaxWidth { get; private set; }
        public bool HasMinLength { get; private set; }
        public bool HasMaxLength { get; private set; }
        public bool HasMinWeight { get; private set; }
        public bool HasMaxWeight { get; private set; }
        public bool HasPunchCount { get; private set; }
        public bool HasCycleLength { get; private set; }
    }

    public class MediaFormat
    {
        public FormatId Id { get; set; }
        public string Name { get; set; }
        public string ImperialName { get; set; }
        public int Width { get; set; }
        public int Length { get; set; }
        public List<Region> RegionList { get; set; }
    }

    /// <summary>A region a paper format belongs to; callers only create empty lists of it.</summary>
    public class Region
    {
    }
}
