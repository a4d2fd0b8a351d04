/*
 * Checks the general extension methods: lazy concatenation and AddRange, finding the innermost
 * exception, and numeric type detection. It also covers the string helpers for SecureString,
 * case-insensitive replace, rich text and natural-language joining.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Xunit;

namespace Telrovik.Utils.Tests
{
    public class GeneralTests
    {
        [Fact]
        public void WithConcatenatesLazilyAndAddRangeAdds()
        {
            var first = new List<int> { 1 };
            var second = new List<int> { 2 };
            var combined = first.With(second);
            // Added after With is called, yet it still shows up, so With reads the lists only when
            // enumerated.
            second.Add(3);

            Assert.Equal(new[] { 1, 2, 3 }, combined);
            // A null argument returns the same list instance.
            Assert.Same(first, first.With(null));

            first.AddRange(new[] { 4, 5 });
            Assert.Equal(new[] { 1, 4, 5 }, first);
        }

        [Fact]
        public void GetMostInnerExceptionFollowsTheChain()
        {
            var inner = new ArgumentException("innen");
            var ex = new InvalidOperationException("außen", new Exception("mitte", inner));

            Assert.Same(inner, ex.GetMostInnerException());
            // An exception without an inner exception is its own innermost one.
            Assert.Same(inner, inner.GetMostInnerException());
        }

        [Fact]
        public void IsNumericTypeIncludesNullableWrappers()
        {
            Assert.True(typeof(int).IsNumericType());
            Assert.True(typeof(decimal?).IsNumericType());
            Assert.False(typeof(bool?).IsNumericType());
            Assert.False(typeof(string).IsNumericType());
        }

        [Fact]
        public void StringExtensionsWork()
        {
            var secure = new SecureString();
            secure.SetString("geheim");
            Assert.Equal(6, secure.Length);
            // SetString leaves the secure string read-only.
            Assert.True(secure.IsReadOnly());

            Assert.Equal("ein Hund und ein Hund", "ein HUND und ein hund".ReplaceIgnoreCase("hund", "Hund"));
            // The replacement text contains the search text but is not searched again: Ab gives
            // aab.
            Assert.Equal("aab", "Ab".ReplaceIgnoreCase("a", "aa"));

            var rtf = "a{b}\\ä";
            Assert.False(rtf.IsRichText());
            Assert.Equal("a\\{b\\}\\\\\\u228?", rtf.ToRichText());
            // Two newlines in a row become \par; a single one becomes \line.
            Assert.Equal("x\\par y\\line z", ("x" + Environment.NewLine + Environment.NewLine + "y" + Environment.NewLine + "z").ToRichText());
            Assert.True(@"{\rtf1 x}".IsRichText());

            // Items are joined with commas and und before the last; one item stands alone, and no
            // items give an empty string.
            Assert.Equal("a, b und c", new[] { "a", "b", "c" }.Join());
            Assert.Equal("a", new[] { "a" }.Join());
            Assert.Equal(string.Empty, new string[0].Join());
            // JoinNames takes the separator and the final conjunction and accepts any objects.
            Assert.Equal("1; 2 oder 3", StringExtensions.JoinNames(new object[] { 1, 2, 3 }, "; ", "oder"));
        }
    }
}
