using Ixvera.IFace.Mcat;
using Ixvera.Proglibs.Dus;
using System.Linq;

namespace Ixvera.Ctlrsvc.MCat2.Extensions
{
	public static class ParameterDetailExtensions
	{
		/// <summary>
		/// Restricts a ParameterDetail (head) using a restrictive parameter (tail).
		/// Eetr.: the English phrase is "Use Head restricted by Tail, using the Tail restrictive"
		/// </summary>
		/// <returns>A new ParameterDetail that is derived from inputDetail.</returns>
		public static ParameterDetail CopyRestrictedByParameter(this ParameterDetail inputDetail, Parameter restrictiveParameter)
		{
			// A missing restrictive parameter leaves the detail unrestricted, as an unchanged
			// copy.
			if (null == restrictiveParameter)
			{
				Dus.Trace2("Could not find a parameter for key " + inputDetail.Key + ".");
				return new ParameterDetail(inputDetail);
			}

			switch (inputDetail.ParameterType)
			{
				case ParameterType.Integer:
					{
						var newValue = restrictiveParameter.GetIntValue();
						// A value outside the range is ignored rather than clamped, so the copy
						// keeps the full range.
						if (newValue >= inputDetail.Range.Min && newValue <= inputDetail.Range.Max)
						{
							// Collapses the range to one value, e.g. range 0..100 with tail value
							// 40 becomes 40..40, default 40.
							return new ParameterDetail(inputDetail)
							{
								Range = new Range(inputDetail.Range)
								{
									Min = newValue,
									Max = newValue,
								},
								Defaultvalue = restrictiveParameter.Value
							};
						}
						return new ParameterDetail(inputDetail);
					}

				case ParameterType.Enum:
					{
						// Narrows the choices to the single tail value only when that value is
						// already allowed.
						if (inputDetail.EnumValues.Contains(restrictiveParameter.Value))
						{
							return new ParameterDetail(inputDetail)
							{
								EnumValues = new System.Collections.Generic.List<string>() { restrictiveParameter.Value },
								Defaultvalue = restrictiveParameter.Value
							};
						}
						return new ParameterDetail(inputDetail);
					}

				case ParameterType.String:
				case ParameterType.Boolean:
					return new ParameterDetail(inputDetail);

				default:
					Dus.Fatal("Unhandled enum " + inputDetail.ParameterType);
					return new ParameterDetail(inputDetail);
			}
		}

		/// <summary>
		/// Ensures that a parameter's value is within its boundaries
		/// as per the ParameterDetail's specification.
		/// </summary>
		public static void MakeParameterCompliant(this ParameterDetail parameterDetail, Parameter parameter)
		{
			switch (parameterDetail.ParameterType)
			{
				case ParameterType.Integer:
					{
						// Example: range 10..50, value 70 becomes 50, value 3 becomes 10.
						var clampedValue = Clamp(parameter.GetIntValue(), parameterDetail.Range.Min, parameterDetail.Range.Max);
						parameter.Value = clampedValue.ToString();
						break;
					}

				case ParameterType.Enum:
					{
						if (!parameterDetail.EnumValues.Contains(parameter.Value))
						{
							// An unknown choice falls back to the default, which is not itself
							// checked against the list.
							parameter.Value = parameterDetail.Defaultvalue;
						}
						break;
					}

				case ParameterType.String:
				case ParameterType.Boolean:
					break;

				default:
					Dus.Fatal("Unhandled enum " + parameterDetail.ParameterType);
					break;
			}
		}

		/// <summary>
		/// Ensures that each parameter's value is within its boundaries
		/// as per each ParameterDetail's specification.
		/// </summary>
		public static void MakeParametersCompliant(this System.Collections.Generic.IEnumerable<ParameterDetail> parameterDetails, System.Collections.Generic.IEnumerable<Parameter> parameters)
		{
			foreach (var parameter in parameters)
			{
				// Only the first detail with a matching key is used; parameters without a detail
				// are left as they are.
				var matchingParameterDetail = parameterDetails.FirstOrDefault(pd => pd.Key == parameter.Key);
				if (null != matchingParameterDetail)
				{
					matchingParameterDetail.MakeParameterCompliant(parameter);
				}
			}
		}

		/// <summary>
		/// Creates a copy of a parameter that is made compliant with a parameter
		/// detail's restrictions.
		/// </summary>
		/// <param name="originalParameter">A reference to the original parameter (optional).</param>
		public static Parameter CreateCompliantParameterCopy(this ParameterDetail parameterDetail, Parameter originalParameter)
		{
			// Without an original, the parameter is built from the default and counts as defined
			// only when the detail is not critical.
			if (null == originalParameter)
			{
				return new Parameter()
				{
					IsDefined = !parameterDetail.Critical,
					Key = parameterDetail.Key,
					Value = parameterDetail.Defaultvalue,
				};
			}

			// The original is copied first so it is never changed.
			var newParameter = new Parameter(originalParameter);
			parameterDetail.MakeParameterCompliant(newParameter);
			return newParameter;
		}

		/// <summary>
		/// Creates a copy of a parameter detail that is made compliant with the specified reference detail
		/// (loosely: "brought in line", according to English-German dictionary).
		/// Examples: Value clamping (meaning static), capping lists, updating defaults.
		/// </summary>
		public static ParameterDetail CopyCompliantToOther(this ParameterDetail parameterDetail, ParameterDetail referenceDetail)
		{
			var newDetail = new ParameterDetail(parameterDetail);
			switch (parameterDetail.ParameterType)
			{
				case ParameterType.Integer:
					// Both bounds are clamped into the reference range, e.g. 0..200 against
					// 50..100 gives 50..100.
					var min = Clamp(parameterDetail.Range.Min, referenceDetail.Range.Min, referenceDetail.Range.Max);
					var max = Clamp(parameterDetail.Range.Max, referenceDetail.Range.Min, referenceDetail.Range.Max);
					Dus.Assert(min <= max, "Min bigger than max indicates that the reference detail contains an invalid range");
					// The default is parsed as an integer and moved into the new bounds, e.g. 20
					// in 50..100 becomes 50.
					var defaultValue = Clamp(int.Parse(parameterDetail.Defaultvalue), min, max).ToString();
					newDetail.Range.Min = min;
					newDetail.Range.Max = max;
					newDetail.Defaultvalue = defaultValue;
					newDetail.Range.StepSize = referenceDetail.Range.StepSize;
					break;

				case ParameterType.Enum:
					// Keeps only choices allowed by both, in this detail's order.
					newDetail.EnumValues = parameterDetail.EnumValues.Intersect(referenceDetail.EnumValues).ToList();
					if (newDetail.EnumValues.Count == 0)
					{
						// An empty intersection falls back to the reference default so the list
						// never ends up empty.
						newDetail.EnumValues.Add(referenceDetail.Defaultvalue);
					}
					if (!newDetail.EnumValues.Contains(newDetail.Defaultvalue))
					{
						// A default that is no longer allowed is replaced by the first remaining
						// choice.
						newDetail.Defaultvalue = newDetail.EnumValues[0];
					}
					break;

				case ParameterType.String:
				case ParameterType.Boolean:
					break;

				default:
					Dus.Fatal("Unhandled enum " + parameterDetail.ParameterType);
					break;
			}

			return newDetail;
		}

		private static int Clamp(int value, int min, int max)
		{
			// Assumes min is not above max; otherwise max wins.
			return System.Math.Min(System.Math.Max(value, min), max);
		}
	}
}
