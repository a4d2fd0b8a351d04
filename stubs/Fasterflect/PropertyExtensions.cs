// Stand-in for the Fasterflect package, which is not served here: only the lookup that
// Telrovik.Utils calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Fasterflect
{
    public static class PropertyExtensions
    {
        /// <summary>
        /// The properties of the type that match the binding flags, inherited ones included. With
        /// ExcludeHiddenMembers, a property hidden by one of the same name declared in a more
        /// derived type is left out.
        /// </summary>
        public static IList<PropertyInfo> Properties(this Type type, Flags flags)
        {
            var properties = type.GetProperties((BindingFlags)(flags & ~Flags.ExcludeHiddenMembers));
            if ((flags & Flags.ExcludeHiddenMembers) == 0)
                return properties;
            return properties
                .Where(p => !properties.Any(other => other.Name == p.Name && other.DeclaringType != p.DeclaringType
                                                     && p.DeclaringType.IsAssignableFrom(other.DeclaringType)))
                .ToList();
        }
    }
}
