/*
 * Tests TupleUtils.GetValue, which resolves a path written as member names joined with no
 * separator. The path can run through properties, fields, tuple elements by their declared names,
 * and string Length. The cases fix the result for overlapping member names, unnamed tuple
 * elements, nested tuples with supplied names, and null values.
 */
using System;
using Xunit;

namespace Telrovik.Utils.Tests
{
    public class TupleUtilsTests
    {
        public class Report
        {
            public (int Sum, string Title) Totals { get; set; }
            public string Name { get; set; }
            public string NameSuffix { get; set; }
            public (int, string Label) Pair { get; set; }
            public string Note;
        }

        [Fact]
        public void GetValueFollowsMembersAndTupleElementNames()
        {
            var report = new Report { Totals = (7, "Summe"), Name = "R", NameSuffix = "S" };

            Assert.Equal("R", TupleUtils.GetValue(report, "Name"));
            Assert.Equal(7, TupleUtils.GetValue(report, "TotalsSum", out Type valueType));
            Assert.Equal(typeof(int), valueType);
            Assert.Equal("Summe", TupleUtils.GetValue(report, "TotalsTitle", out valueType));
            Assert.Equal(typeof(string), valueType);
            // "NameSuffixLength" resolves as NameSuffix then Length, so "S" gives 1, rather than
            // as Name followed by SuffixLength.
            Assert.Equal(1, TupleUtils.GetValue(report, "NameSuffixLength"));

            (int Count, (string Inner, int Total) Nested) tuple = (1, ("i", 2));
            // Names of a local tuple's elements are not kept at runtime, so the outer names are
            // passed in, and the inner tuple is reached through Item2.
            Assert.Equal(2, TupleUtils.GetValue(tuple, "NestedItem2", new[] { "Count", "Nested" }, out valueType));
            // Name is null here, so reading its Length throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => TupleUtils.GetValue(new Report(), "NameLength"));

            report.Pair = (0, "L");
            // Pair's first element has no name, but its named Label element still resolves, and
            // "L" has length 1.
            Assert.Equal(1, TupleUtils.GetValue(report, "PairLabelLength"));
            // A null field still reports its declared type through valueType.
            Assert.Null(TupleUtils.GetValue(report, "Note", out valueType));
            Assert.Equal(typeof(string), valueType);
            Assert.Throws<ArgumentException>(() => TupleUtils.GetValue(report, "Unknown"));
        }
    }
}
