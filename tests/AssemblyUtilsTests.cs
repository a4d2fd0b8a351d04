/*
 * Checks the reflection helpers: finding referenced assemblies and derived types, generic subclass
 * and interface tests, inheritance distance, and collection element types. It also covers property
 * types along dotted paths, direct properties with hidden members, and getting or calling methods
 * named in expression trees. The nested types form small hierarchies for these cases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Xunit;

namespace Telrovik.Utils.Tests
{
    public class AssemblyUtilsTests
    {
        public class Animal
        {
            public string Name { get; set; }
            public int Legs { get; set; }
        }

        public class Dog : Animal
        {
            /// <summary>
            /// Hides the inherited int Legs with a string property; the direct properties list Legs
            /// once, with type string.
            /// </summary>
            public new string Legs { get; set; }
            public Owner Owner { get; set; }
            public int? Age { get; set; }
            /// <summary>
            /// A nullable struct on a path makes the resolved property type nullable.
            /// </summary>
            public Tag? Tag { get; set; }
        }

        public struct Tag
        {
            public int Code { get; set; }
        }

        public class Owner
        {
            public int Id { get; set; }
            public DateTime? Since { get; set; }
        }

        /// <summary>
        /// BigIntBox derives from IntBox, which derives from Box&lt;int&gt;, so GetDistance from
        /// BigIntBox to Box&lt;int&gt; is 2.
        /// </summary>
        public class Box<T>
        {
        }

        public class IntBox : Box<int>
        {
        }

        public class BigIntBox : IntBox
        {
        }

        /// <summary>
        /// Implements IEnumerable&lt;string&gt;, yet the test expects IsCollectionType to be false
        /// for it.
        /// </summary>
        public class Names : IEnumerable<string>
        {
            public IEnumerator<string> GetEnumerator() => Enumerable.Empty<string>().GetEnumerator();
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }

        /// <summary>
        /// Generic method used to find a generic definition from a call and to close it over
        /// another type argument.
        /// </summary>
        public static T Echo<T>(T value) => value;

        [Fact]
        public void FindsAssembliesAndDerivedTypes()
        {
            var testAssembly = typeof(AssemblyUtilsTests).Assembly;
            Assert.Contains(typeof(AssemblyUtils).Assembly, testAssembly.GetAllReferencedAssemblies());

            Assert.Contains(typeof(Dog), AssemblyUtils.GetLoadedTypesDerived<Animal>());
            // The open definition Box<> itself is in the result, along with both subclasses.
            Assert.Equal(new HashSet<Type> { typeof(Box<>), typeof(IntBox), typeof(BigIntBox) }, new HashSet<Type>(AssemblyUtils.GetLoadedTypesDerived(typeof(Box<>))));
            Assert.Equal(new HashSet<Type> { typeof(Animal), typeof(Dog) }, new HashSet<Type>(testAssembly.GetTypesDerived<Animal>(false)));
            Assert.Equal(new HashSet<Type> { typeof(IntBox), typeof(BigIntBox) }, new HashSet<Type>(typeof(IntBox).GetTypesDerived()));
            // No loaded type derives from Dog, so only Dog itself comes back.
            Assert.Equal(new[] { typeof(Dog) }, AssemblyUtils.GetSubtypes<Dog>());
        }

        [Fact]
        public void TypeRelations()
        {
            Assert.True(typeof(BigIntBox).IsSubclassOfGeneric(typeof(Box<>)));
            // An implemented generic interface does not count as a generic subclass here, though
            // ImplementsGenericType below accepts it.
            Assert.False(typeof(List<int>).IsSubclassOfGeneric(typeof(IEnumerable<>)));
            Assert.True(typeof(Dog).Implements<Animal>());
            Assert.False(typeof(Animal).Implements(typeof(Dog)));
            Assert.True(typeof(BigIntBox).ImplementsGenericType(typeof(Box<>)));
            Assert.False(typeof(Dog).ImplementsGenericType(typeof(Box<>)));
            Assert.True(typeof(List<int>).ImplementsGenericType(typeof(IEnumerable<>)));
            Assert.True(typeof(IEnumerable<int>).ImplementsGenericInterface(typeof(IEnumerable<>)));
            // A closed generic type is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => typeof(Dog).ImplementsGenericInterface(typeof(IEnumerable<int>)));
            Assert.Equal(2, typeof(BigIntBox).GetDistance(typeof(Box<int>)));
            // Dog is not on IntBox's inheritance chain, so there is no distance and the call
            // throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => typeof(Dog).GetDistance(typeof(IntBox)));
            Assert.True(new { A = 1 }.GetType().IsAnonymousType());
            Assert.False(typeof(Dog).IsAnonymousType());
            Assert.True(typeof(string).IsPrimitiveType());
            // string counts as primitive here; decimal does not.
            Assert.False(typeof(decimal).IsPrimitiveType());

            // Element types come from arrays, from IEnumerable<T> itself and from types
            // implementing it.
            Assert.Equal(typeof(int), typeof(int[]).GetCollectionType());
            Assert.Equal(typeof(string), typeof(IEnumerable<string>).GetCollectionType());
            Assert.Equal(typeof(int), typeof(List<int>).GetCollectionType());
            Assert.True(typeof(HashSet<Dog>).IsCollectionType(out var elementType));
            Assert.Equal(typeof(Dog), elementType);
            Assert.False(typeof(Names).IsCollectionType());
        }

        [Fact]
        public void PropertyTypesAlongPaths()
        {
            Assert.Equal(typeof(int), typeof(Dog).GetPropertyType("Owner.Id"));
            Assert.Equal(typeof(int?), typeof(Dog).GetPropertyType("Age"));
            // With true, the final int is widened to int?.
            Assert.Equal(typeof(int?), typeof(Dog).GetPropertyType("Owner.Id", true));
            Assert.Equal(typeof(DateTime?), AssemblyUtils.GetPropertyType<Dog>("Owner.Since"));
            // Tag is a nullable struct, so Code resolves as int? even without the flag.
            Assert.Equal(typeof(int?), typeof(Dog).GetPropertyType("Tag.Code"));
            // An unknown segment anywhere on the path throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => typeof(Dog).GetPropertyType("Owner.Missing"));

            var properties = typeof(Dog).GetDirectProperties().ToList();
            Assert.Equal(new[] { "Age", "Legs", "Name", "Owner", "Tag" }, properties.Select(p => p.Name).OrderBy(n => n));
            Assert.Equal(typeof(string), properties.Single(p => p.Name == "Legs").PropertyType);
        }

        [Fact]
        public void MethodsFromExpressions()
        {
            Assert.Equal(typeof(Console).GetMethod("WriteLine", Type.EmptyTypes), AssemblyUtils.GetMethod(() => Console.WriteLine()));
            // A body that is not a method call is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => AssemblyUtils.GetMethod(() => new object()));

            var definition = typeof(AssemblyUtilsTests).GetMethod(nameof(Echo));
            Assert.Equal(definition, AssemblyUtils.GetGenericMethod(() => Echo(1)));
            Expression<Action> echo = () => Echo("x");
            Assert.Equal(definition, echo.GetGenericMethod());
            // The extra type argument closes the found definition, giving Echo<long>.
            Assert.Equal(definition.MakeGenericMethod(typeof(long)), AssemblyUtils.GetGenericMethod(() => Echo(1), typeof(long)));

            // The type argument written in the expression is replaced by long, and the method is
            // called with 5L.
            Assert.Equal(5L, AssemblyUtils.CallStaticGenericMethod(() => Echo<object>(null), new[] { typeof(long) }, 5L));
            // An instance method is refused with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => AssemblyUtils.CallStaticGenericMethod(() => new List<int>().ConvertAll<object>(null), new[] { typeof(int) }));
        }
    }
}
