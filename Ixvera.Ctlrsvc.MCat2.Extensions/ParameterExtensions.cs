/*
 * Parses a parameter's string value as an int, throwing on non-numeric text.
 */
using Ixvera.IFace.Mcat;

namespace Ixvera.Ctlrsvc.MCat2.Extensions
{
	internal static class ParameterExtensions
	{
		internal static int GetIntValue(this Parameter parameter)
		{
			return int.Parse(parameter.Value);
		}
	}
}
