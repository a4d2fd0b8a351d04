/*
 * Holds the input for building a generated type: the ordered property definitions plus options for
 * mutability, base type, attributes, interfaces and which properties take part in equality.
 * Implementing IEnumerable together with Add lets callers fill it with a collection initializer,
 * and unset options stay null or false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Telrovik.Utils.AnonymousTypes;

namespace Telrovik.Utils.Reflection
{
    /// <summary>
    /// Beschreibt einen anonymen Typ: seine Eigenschaften und die Optionen, mit denen er erzeugt wird.
    /// </summary>
    public class AnonymousTypeDefinition : IEnumerable<PropertyDefinition>
    {
        /// <summary>
        /// Kept in insertion order, which becomes the constructor argument order; Add does not
        /// check for duplicate names.
        /// </summary>
        private readonly List<PropertyDefinition> properties = new List<PropertyDefinition>();

        public bool IsMutable { get; set; }
        public Type BaseType { get; set; }
        public IEnumerable<CustomAttributeData> Attributes { get; set; }
        public IEnumerable<Type> Interfaces { get; set; }
        public bool UseBaseEquality { get; set; }
        public IEnumerable<string> EqualityProperties { get; set; }

        public void Add(PropertyDefinition property)
        {
            properties.Add(property);
        }

        public IEnumerator<PropertyDefinition> GetEnumerator()
        {
            return properties.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
