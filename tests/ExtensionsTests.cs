/*
 * Unit tests for the ParameterDetail extension methods: restricting a detail to one parameter
 * value, clamping a parameter to a detail, creating a parameter from a detail, and fitting one
 * detail inside a reference detail. Results are compared by content with Assert.Equal, and the
 * tests also check that the source object keeps its values.
 */
using System.Collections.Generic;
using Ixvera.Ctlrsvc.MCat2.Extensions;
using Ixvera.IFace.Mcat;
using Xunit;
using Range = Ixvera.IFace.Mcat.Range;

namespace Mcat2.Tests
{
    /// <summary>001's rules for bringing family details and print-mode parameters in line.</summary>
    public class ExtensionsTests
    {
        /// <summary>
        /// Every helper uses key k, so results can compare equal.
        /// </summary>
        private static ParameterDetail Int(int min, int max, string dflt, int? step = null) =>
            new ParameterDetail { Key = "k", ParameterType = ParameterType.Integer, Range = new Range { Min = min, Max = max, StepSize = step }, Defaultvalue = dflt };

        private static ParameterDetail Enum(string dflt, params string[] values) =>
            new ParameterDetail { Key = "k", ParameterType = ParameterType.Enum, EnumValues = new List<string>(values), Defaultvalue = dflt };

        private static Parameter P(string value) => new Parameter { Key = "k", Value = value, IsDefined = true };

        [Fact]
        public void CopyRestrictedByParameterNarrowsToAnAllowedValueOnly()
        {
            var range = Int(0, 100, "10", 5);
            // A value inside the range collapses it to that value as minimum, maximum and default,
            // and keeps the step. 140 lies outside 0–100 and null gives nothing to restrict, so
            // both return an unchanged copy, a new object each time.
            Assert.Equal(Int(40, 40, "40", 5), range.CopyRestrictedByParameter(P("40")));
            Assert.Equal(Int(0, 100, "10", 5), range);
            Assert.Equal(range, range.CopyRestrictedByParameter(P("140")));
            Assert.Equal(range, range.CopyRestrictedByParameter(null));
            Assert.NotSame(range, range.CopyRestrictedByParameter(null));

            var list = Enum("a", "a", "b");
            // For enums the list is cut to the given value; z is not in the list, so nothing
            // changes, and a string detail is not restricted.
            Assert.Equal(Enum("b", "b"), list.CopyRestrictedByParameter(P("b")));
            Assert.Equal(list, list.CopyRestrictedByParameter(P("z")));

            var text = new ParameterDetail { Key = "k", ParameterType = ParameterType.String, Defaultvalue = "x" };
            Assert.Equal(text, text.CopyRestrictedByParameter(P("y")));
        }

        [Fact]
        public void MakeParameterCompliantClampsNumbersAndResetsUnknownChoices()
        {
            string Compliant(ParameterDetail detail, string value)
            {
                var p = P(value);
                detail.MakeParameterCompliant(p);
                return p.Value;
            }
            // 70 clamps to the maximum 50 and 3 to the minimum 10; the unknown choice z goes back
            // to the default a, and a Boolean detail leaves free as it is.
            Assert.Equal(new[] { "50", "10" }, new[] { Compliant(Int(10, 50, "20"), "70"), Compliant(Int(10, 50, "20"), "3") });
            Assert.Equal(new[] { "a", "b" }, new[] { Compliant(Enum("a", "a", "b"), "z"), Compliant(Enum("a", "a", "b"), "b") });
            Assert.Equal("free", Compliant(new ParameterDetail { Key = "k", ParameterType = ParameterType.Boolean }, "free"));
        }

        [Fact]
        public void CreateCompliantParameterCopyStartsFromTheDefaultOrACompliantCopy()
        {
            var detail = Int(10, 50, "20");
            detail.Critical = true;
            // With no parameter the copy takes the default 20, and it is defined only when the
            // detail is not critical.
            Assert.Equal(new Parameter { Key = "k", Value = "20", IsDefined = false }, detail.CreateCompliantParameterCopy(null));
            detail.Critical = false;
            Assert.Equal(new Parameter { Key = "k", Value = "20", IsDefined = true }, detail.CreateCompliantParameterCopy(null));

            var original = P("90");
            // A given parameter is copied and clamped, 90 to the maximum 50, while the original
            // stays at 90.
            Assert.Equal(P("50"), detail.CreateCompliantParameterCopy(original));
            Assert.Equal("90", original.Value);
        }

        [Fact]
        public void CopyCompliantToOtherClampsRangesAndCutsChoicesToTheReference()
        {
            var wide = Int(0, 200, "20");
            // The range becomes the overlap of 0–200 and 50–100, the step comes from the
            // reference, and the default 20 is clamped into the overlap as 50; 60–300 against
            // 50–100 overlaps at 60–100, and 250 clamps to 100.
            Assert.Equal(Int(50, 100, "50", 5), wide.CopyCompliantToOther(Int(50, 100, "70", 5)));
            Assert.Equal(Int(0, 200, "20"), wide);
            Assert.Equal(Int(60, 100, "100", 5), Int(60, 300, "250").CopyCompliantToOther(Int(50, 100, "70", 5)));

            // Choices keep their own order and are cut to those that the reference has: a,b,c
            // against b,a,d leaves a,b, and the default c, no longer allowed, becomes a. With no
            // common choice, the reference's default d is the only one left.
            Assert.Equal(Enum("a", "a", "b"), Enum("c", "a", "b", "c").CopyCompliantToOther(Enum("d", "b", "a", "d")));
            Assert.Equal(Enum("b", "b"), Enum("b", "a", "b").CopyCompliantToOther(Enum("b", "b", "c")));
            Assert.Equal(Enum("d", "d"), Enum("x", "x").CopyCompliantToOther(Enum("d", "a", "d")));

            var text = new ParameterDetail { Key = "k", ParameterType = ParameterType.String, Defaultvalue = "x" };
            Assert.Equal(text, text.CopyCompliantToOther(new ParameterDetail { Key = "k", ParameterType = ParameterType.String, Defaultvalue = "y" }));
        }
    }
}
