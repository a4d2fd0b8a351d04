/*
 * Checks the generated anonymous-like types: value equality, hash code and ToString of objects
 * built from dictionaries, read-only versus mutable properties with change notification, and base
 * classes. It also covers copied type attributes, implemented interfaces, per-property attributes,
 * limited or base-inclusive equality, and building from an AnonymousTypeDefinition. The nested
 * types serve as bases, interfaces and attribute carriers, and the helpers build property lists
 * and create instances through constructors whose arguments follow the property order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Telrovik.Utils.AnonymousTypes;
using Telrovik.Utils.Reflection;
using Xunit;

namespace Telrovik.Utils.Tests
{
    public class AnonymousTypeUtilsTests
    {
        /// <summary>
        /// A generated type may only implement this interface if it has a Name property of type
        /// string; the test expects ArgumentException otherwise.
        /// </summary>
        public interface INamed
        {
            string Name { get; }
        }

        /// <summary>
        /// Its protected constructor sets Init to 7, which shows that the generated constructor
        /// runs the base constructor.
        /// </summary>
        public abstract class Parent
        {
            public int Init;

            protected Parent()
            {
                Init = 7;
            }
        }

        /// <summary>
        /// A base that already has OnPropertyChanged; a mutable type derived from it is expected to
        /// call that method from its setters, and Raised records each call.
        /// </summary>
        public class Observable : INotifyPropertyChanged
        {
            public readonly List<string> Raised = new List<string>();

            public event PropertyChangedEventHandler PropertyChanged;

            public void OnPropertyChanged(string propertyName)
            {
                Raised.Add(propertyName);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Equality by Group only, so with useBaseEquality the generated Equals also depends on
        /// this inherited value.
        /// </summary>
        public class ComparedParent
        {
            public int Group { get; set; }

            public override bool Equals(object obj) => obj is ComparedParent other && other.Group == Group;

            public override int GetHashCode() => Group;
        }

        /// <summary>
        /// Only carries an attribute whose data is copied onto a generated type.
        /// </summary>
        [Description("Typ")]
        private class Described
        {
        }

        private static PropertyDefinition[] Properties(params (string Name, Type Type)[] properties)
        {
            return properties.Select(p => new PropertyDefinition(p.Name, p.Type)).ToArray();
        }

        /// <summary>
        /// Passes values positionally, in the order the properties were defined.
        /// </summary>
        private static object Create(Type type, params object[] values) => Activator.CreateInstance(type, values);

        [Fact]
        public void CreateObjectBuildsAValueTypeLikeObject()
        {
            var values = new Dictionary<string, object> { { "A", 1 }, { "B", "x" } };
            var first = AnonymousTypeUtils.CreateObject(values);
            var second = AnonymousTypeUtils.CreateObject(values);

            // Same format as compiler-made anonymous types: property names and values in
            // definition order.
            Assert.Equal("{ A = 1, B = x }", first.ToString());
            Assert.Equal(first, second);
            Assert.Equal(first.GetHashCode(), second.GetHashCode());
            Assert.NotEqual(first, AnonymousTypeUtils.CreateObject(new Dictionary<string, object> { { "A", 2 }, { "B", "x" } }));
            Assert.False(first.Equals(null));
            Assert.Equal(typeof(string), first.GetType().GetProperty("B").PropertyType);
            // Without the mutable flag the properties get no setter.
            Assert.Null(first.GetType().GetProperty("A").SetMethod);
            // Passing the type of the first object reuses that type, so the result equals the
            // first object.
            Assert.Equal(first, AnonymousTypeUtils.CreateObject(values, first.GetType()));
        }

        [Fact]
        public void MutableTypesRaisePropertyChanged()
        {
            // The mutable type has a parameterless constructor and implements
            // INotifyPropertyChanged.
            var type = AnonymousTypeUtils.CreateType(Properties(("A", typeof(int))), true);
            var instance = (INotifyPropertyChanged)Activator.CreateInstance(type);
            var changed = new List<string>();
            instance.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            type.GetProperty("A").SetValue(instance, 5);

            Assert.Equal(new[] { "A" }, changed);
            Assert.Equal(5, type.GetProperty("A").GetValue(instance));
            // CreateObject can also fill a given mutable type from the dictionary.
            Assert.Equal(6, type.GetProperty("A").GetValue(AnonymousTypeUtils.CreateObject(new Dictionary<string, object> { { "A", 6 } }, type)));

            var observed = AnonymousTypeUtils.CreateType(Properties(("A", typeof(int))), true, typeof(Observable));
            var observable = (Observable)Activator.CreateInstance(observed);
            observed.GetProperty("A").SetValue(observable, 1);
            Assert.Equal(new[] { "A" }, observable.Raised);
        }

        [Fact]
        public void ParentTypeAttributesAndInterfacesAreApplied()
        {
            var attributes = typeof(Described).GetCustomAttributesData();
            // Parent is abstract and has only a protected constructor; the generated type takes
            // Name as its one constructor argument.
            var type = AnonymousTypeUtils.CreateType(Properties(("Name", typeof(string))), false, typeof(Parent), attributes.ToArray());
            var instance = (Parent)Create(type, "n");

            Assert.Equal(7, instance.Init);
            Assert.Equal("Typ", type.GetCustomAttribute<DescriptionAttribute>().Description);

            var named = AnonymousTypeUtils.CreateType(Properties(("Name", typeof(string)), ("Age", typeof(int))), false, null, typeof(INamed));
            Assert.Equal("n", ((INamed)Create(named, "n", 3)).Name);
            // A missing property and a property of the wrong type both make CreateType throw,
            // while extra properties of any type are allowed.
            Assert.Throws<ArgumentException>(() => AnonymousTypeUtils.CreateType(Properties(("Age", typeof(int))), false, null, typeof(INamed)));
            Assert.Throws<ArgumentException>(() => AnonymousTypeUtils.CreateType(Properties(("Name", typeof(int))), false, null, typeof(INamed)));

            var namedLong = AnonymousTypeUtils.CreateType(Properties(("Name", typeof(string)), ("Age", typeof(long))), false, null, typeof(INamed));
            Assert.Equal(typeof(long), namedLong.GetProperty("Age").PropertyType);
            Assert.Equal("m", ((INamed)Create(namedLong, "m", 3L)).Name);
        }

        [Fact]
        public void PropertyAttributesAreAttachedAndNameTheType()
        {
            var attributes = new[] { new PropertyDefinition.AttributeInfo(() => new DescriptionAttribute("d")) };
            var described = AnonymousTypeUtils.CreateType(new[] { new PropertyDefinition("A", typeof(int), attributes) });
            var plain = AnonymousTypeUtils.CreateType(Properties(("A", typeof(int))));

            Assert.Equal("d", described.GetProperty("A").GetCustomAttribute<DescriptionAttribute>().Description);
            Assert.Null(plain.GetProperty("A").GetCustomAttribute<DescriptionAttribute>());
            // Generated types are generic definitions, and a property attribute leads to a
            // different definition, so types that differ only in attributes are not shared.
            Assert.NotEqual(plain.GetGenericTypeDefinition(), described.GetGenericTypeDefinition());

            var again = new[] { new PropertyDefinition.AttributeInfo(() => new DescriptionAttribute("d")) };
            // Two separate lambdas creating the same attribute give equal hash codes, and so do
            // the property definitions holding them.
            Assert.Equal(attributes[0].GetHashCode(), again[0].GetHashCode());
            Assert.Equal(new PropertyDefinition("A", typeof(int), attributes).GetHashCode(), new PropertyDefinition("A", typeof(int), again).GetHashCode());
        }

        [Fact]
        public void EqualityCanBeLimitedAndIncludeTheBase()
        {
            // Only A takes part in equality, so B may differ.
            var onlyA = AnonymousTypeUtils.CreateType(Properties(("A", typeof(int)), ("B", typeof(string))), equalityProperties: new[] { "A" });
            Assert.Equal(Create(onlyA, 1, "x"), Create(onlyA, 1, "y"));
            Assert.NotEqual(Create(onlyA, 1, "x"), Create(onlyA, 2, "x"));
            // Naming a property in equalityProperties that the type does not have throws.
            Assert.Throws<ArgumentException>(() => AnonymousTypeUtils.CreateType(Properties(("A", typeof(int))), equalityProperties: new[] { "C" }));

            // With useBaseEquality, ComparedParent.Equals is checked as well: equal A but a
            // different Group makes the objects unequal.
            var withBase = AnonymousTypeUtils.CreateType(Properties(("A", typeof(int))), true, typeof(ComparedParent), useBaseEquality: true);
            var first = (ComparedParent)Create(withBase, 1);
            var second = (ComparedParent)Create(withBase, 1);
            Assert.Equal(first, second);
            second.Group = 2;
            Assert.NotEqual(first, second);
        }

        [Fact]
        public void ADefinitionCreatesItsType()
        {
            // The collection initializer relies on Add and IEnumerable; CreateType is then called
            // on the finished definition.
            var definition = new AnonymousTypeDefinition
            {
                new PropertyDefinition("Name", typeof(string)),
                new PropertyDefinition("Size", typeof(int))
            };
            definition.IsMutable = true;
            definition.Interfaces = new[] { typeof(INamed) };
            definition.EqualityProperties = new[] { "Name" };

            var type = definition.CreateType();
            var instance = (INamed)Activator.CreateInstance(type);
            type.GetProperty("Name").SetValue(instance, "d");

            Assert.Equal("d", instance.Name);
            Assert.True(typeof(INotifyPropertyChanged).IsAssignableFrom(type));
            // Equality is limited to Name, so Size 1 and Size 2 still compare equal; the
            // constructor takes Name, then Size.
            Assert.Equal(Create(type, "d", 1), Create(type, "d", 2));
        }
    }
}
