/*
 * Tests PropertyPathValueResolver with dot-separated paths on a small invoice model. ResolveValue
 * walks a live object graph, while the static IsPropertyPathValid and GetPropertyType check a path
 * against a type alone. The cases fix what happens when a path crosses a list, meets a null, or
 * ends on a nullable property.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Telrovik.Utils.Tests
{
    public class PropertyPathValueResolverTests
    {
        public class Invoice
        {
            public Address Address { get; set; }
            public List<Line> Lines { get; set; }
            public int? Number { get; set; }
        }

        public class Address
        {
            public string City { get; set; }
        }

        public class Line
        {
            public decimal Amount { get; set; }
        }

        [Fact]
        public void ResolveValueFollowsThePathAndCollections()
        {
            var resolver = new PropertyPathValueResolver();
            var invoice = new Invoice
            {
                Address = new Address { City = "Ulm" },
                Lines = new List<Line> { new Line { Amount = 1 }, new Line { Amount = 2 } }
            };

            Assert.Equal("Ulm", resolver.ResolveValue(invoice, "Address.City"));
            // Crossing the Lines list yields a List<object> with one Amount per line, so the
            // expected values are boxed decimals 1m and 2m, not ints.
            Assert.Equal(new List<object> { 1m, 2m }, resolver.ResolveValue(invoice, "Lines.Amount"));
            // Address is null on a fresh Invoice, and the walk returns null instead of throwing.
            Assert.Null(resolver.ResolveValue(new Invoice(), "Address.City"));
            // Assert.Throws<Exception> passes only for exactly Exception, not a subtype, when a
            // property name is unknown.
            Assert.Throws<Exception>(() => resolver.ResolveValue(invoice, "Address.Street"));
        }

        [Fact]
        public void PathsAreValidatedAndTyped()
        {
            Assert.True(PropertyPathValueResolver.IsPropertyPathValid(typeof(Invoice), "Address.City"));
            Assert.True(PropertyPathValueResolver.IsPropertyPathValid(typeof(Invoice), "Lines.Amount"));
            Assert.False(PropertyPathValueResolver.IsPropertyPathValid(typeof(Invoice), "Lines.Price"));

            Assert.Equal(typeof(string), PropertyPathValueResolver.GetPropertyType(typeof(Invoice), "Address.City"));
            Assert.Equal(typeof(decimal), PropertyPathValueResolver.GetPropertyType(typeof(Invoice), "Lines.Amount"));
            // Number is declared int?, yet the reported type is the underlying int.
            Assert.Equal(typeof(int), PropertyPathValueResolver.GetPropertyType(typeof(Invoice), "Number"));
        }
    }
}
