/*
 * Bundles a parameter detail with its type, export key, ordering value and a string-to-string map
 * of export enum values.
 */
using Ixvera.IFace.Mcat;

namespace Ixvera.Ctlrsvc.Mcat2
{
	public class InternalParameterDetail
	{
		public ParameterDetail ParameterDetail { get; set; }

		public ParamType ParamType { get; set; }

		public string ExportKey { get; set; }

		public int Order { get; set; }

		public System.Collections.Generic.Dictionary<string, string> ExportEnumValues { get; set; }

		public InternalParameterDetail()
		{
			// Only ParameterDetail is created up front, so ExportKey and ExportEnumValues stay
			// null until a caller assigns them.
			this.ParameterDetail = new ParameterDetail();
		}
	}
}
