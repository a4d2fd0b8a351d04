/*
 * Checks building member access chains on a parameter: a dotted path, and a path through a
 * nullable struct whose result becomes nullable and yields null when the struct is missing. It
 * also checks a not-null test on a property.
 */
using System;
using System.Linq.Expressions;
using Xunit;

namespace Telrovik.Utils.Tests
{
    public class ExpressionUtilsTests
    {
        public class Order
        {
            public Customer Customer { get; set; }
            /// <summary>
            /// A nullable struct on the path; the expression built through it has type int?.
            /// </summary>
            public Size? Size { get; set; }
        }

        public class Customer
        {
            public string Name { get; set; }
        }

        public struct Size
        {
            public int Width { get; set; }
        }

        [Fact]
        public void PropertyPathFollowsTheChainAndGuardsNullables()
        {
            var param = Expression.Parameter(typeof(Order));

            var name = Expression.Lambda<Func<Order, string>>(param.PropertyPath("Customer.Name"), param).Compile();
            Assert.Equal("Kunde", name(new Order { Customer = new Customer { Name = "Kunde" } }));

            var widthExpression = param.Property("Size", "Width");
            Assert.Equal(typeof(int?), widthExpression.Type);
            var width = Expression.Lambda<Func<Order, int?>>(widthExpression, param).Compile();
            // Size is null, so the chain stops and gives null instead of throwing.
            Assert.Null(width(new Order()));
            Assert.Equal(4, width(new Order { Size = new Size { Width = 4 } }));

            var customerParam = Expression.Parameter(typeof(Customer));
            // NotNull turns the string property into a bool test that is false for a null Name.
            var hasName = Expression.Lambda<Func<Customer, bool>>(customerParam.Property("Name").NotNull<string>(), customerParam).Compile();
            Assert.True(hasName(new Customer { Name = "x" }));
            Assert.False(hasName(new Customer()));
        }
    }
}
