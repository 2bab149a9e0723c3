using System.Collections.Generic;
using Ixvera.IFace.Mcat;

namespace Ixvera.Ctlrsvc.Mcat2
{
	public enum MediaType
	{
		Normal,
		FactoryDefault,
		MediaPack
	}

	public enum ParamType
	{
		Generic,
		Media,
		Adjust
	}

    /// <summary>
    /// Maps a parameter key to its export and default metadata; the family export key applies to
    /// the whole set rather than to one parameter.
    /// </summary>
    public class InternalParameterDetails : Dictionary<string, InternalParameterDetail>
    {
        public string ProductFamilyExportKey { get; set; }
    }

    public class InternalParameterDetail
    {
        /// <summary>
        /// ParameterDetail always starts non-null so callers can set its fields directly, but
        /// ExportEnumValues stays null until assigned.
        /// </summary>
        public InternalParameterDetail()
        {
            ParameterDetail = new ParameterDetail();
        }

        public ParameterDetail ParameterDetail { get; set; }
        public string DefaultValue { get; set; }
        public ParamType ParamType { get; set; }
        public string ExportKey { get; set; }
        public int Order { get; set; }
        public Dictionary<string, string> ExportEnumValues { get; set; }
    }
}
