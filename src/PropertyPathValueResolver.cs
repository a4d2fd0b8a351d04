/*
 * Reads values along dotted property paths at run time through FastMember type accessors, and
 * checks or types such paths statically through reflection. ResolveValue steps through the parts
 * using each object's run-time type and returns null at the first null value. Once a value
 * implements ICollection<>, it applies the rest of the path to every element and returns a
 * List<object>. The accessor cache belongs to the instance, so a reused resolver creates each
 * type's accessor only once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FastMember;

namespace Telrovik.Utils
{
    public class PropertyPathValueResolver
    {
        private readonly Dictionary<Type, TypeAccessor> typeAccessorCache = new Dictionary<Type, TypeAccessor>();

        public object ResolveValue(object obj, string propertyPath)
        {
            var propertyPathParts = propertyPath.Split('.');
            return ResolveValue(obj, propertyPathParts);
        }

        private object ResolveValue(object obj, string[] propertyPathParts)
        {
            var res = obj;
            var i = 0;
            foreach (var item in propertyPathParts)
            {
                if (res == null)
                    return null;
                var accessor = CreateTypeAccessor(res.GetType());
                try
                {
                    // FastMember signals an unknown member with ArgumentOutOfRangeException, which
                    // is rethrown as an exception naming the whole path.
                    res = accessor[res, item];
                }
                catch (ArgumentOutOfRangeException)
                {
                    throw new Exception("Die Property mit dem Pfad " + string.Join(".", propertyPathParts) +
                                        " konnte nicht aufgelöst werden.");
                }
                // Example: for an order and the path Lines.Price with Lines a List<Line>, the list
                // is reached after the first part and each line's Price is collected. If the
                // collection is the last part, the empty remainder returns each element itself.
                if (res != null && res.GetType().ImplementsGenericInterface(typeof(ICollection<>)))
                    return ResolveListValues((IEnumerable)res, propertyPathParts.Skip(i + 1).ToArray());
                ++i;
            }
            return res;
        }

        public static bool IsPropertyPathValid(Type type, string propertyPath)
        {
            var propertyPathParts = propertyPath.Split('.');
            return IsPropertyPathValid(type, propertyPathParts);
        }

        /// <summary>
        /// Works from declared property types, not run-time values. A generic property that
        /// implements ICollection&lt;&gt; hands the remaining parts over to the type of its first
        /// generic argument.
        /// </summary>
        private static bool IsPropertyPathValid(Type type, string[] propertyPathParts)
        {
            var resType = type;
            var i = 0;
            foreach (var item in propertyPathParts)
            {

                var info = resType.GetProperty(item);
                if (info == null)
                    return false;
                resType = info.PropertyType;
                if (resType.IsGenericType && resType.ImplementsGenericInterface(typeof(ICollection<>)))
                    return IsListItemPropertyPathValid(resType, propertyPathParts.Skip(i + 1).ToArray());
                ++i;
            }
            return true;
        }

        private static bool IsListItemPropertyPathValid(Type collectionType, string[] propertyPathParts)
        {
            return IsPropertyPathValid(collectionType.GenericTypeArguments[0], propertyPathParts);
        }

        private List<object> ResolveListValues(IEnumerable listItems, string[] propertyPathParts)
        {
            return
                listItems.Cast<object>()
                    .Select(listItem => ResolveValue(listItem, propertyPathParts)).ToList();
        }

        /// <summary>
        /// Returns the cached accessor for the type, creating and storing it on first use.
        /// </summary>
        private TypeAccessor CreateTypeAccessor(Type type)
        {
            TypeAccessor accessor;
            if (typeAccessorCache.TryGetValue(type, out accessor))
                return accessor;
            accessor = TypeAccessor.Create(type);
            typeAccessorCache.Add(type, accessor);
            return accessor;
        }

        /// <summary>
        ///     Ermittelt den Typ der angegebenen Eigenschaft auf Basis eines Property Paths. Sollte die genaue Eigenschaft nicht
        ///     ermittelt werden können, da sie nicht existiert oder sich nicht auflösen lässt,
        ///     wird eine Exception ausgelöst.
        /// </summary>
        public static Type GetPropertyType(Type baseType, string propertyPath)
        {
            // Each intermediate generic type is replaced by its first type argument before the
            // next lookup, so List<Line> continues on Line and Nullable<int> on int. The final
            // type is unwrapped the same way. Example: Lines.Price with Price of type decimal?
            // returns decimal.
            var propertyPathParts = propertyPath.Split('.');

            // erste Eigenschaft einmal validieren
            var property = baseType.GetProperty(propertyPathParts[0]);

            // Schleife ab der zweiten Eigenschaft
            for (var i = 1; i < propertyPathParts.Count(); i++)
            {
                // Typ der nächsten Property bestimmen 
                var newType = property.PropertyType;

                // ist der Property-Type ein generischer Type, wird der erste generische Type ermittelt
                if (newType.IsGenericType)
                    newType = newType.GetGenericArguments().FirstOrDefault();

                // nächste Property ermitteln
                property = newType.GetProperty(propertyPathParts[i]);
            }

            // der Property-Typ steht nun fest...
            var propertyType = property?.PropertyType;

            // ... ist es ein generischer Type wird der erste generische Type verwendet
            if (propertyType.IsGenericType)
                propertyType = propertyType.GetGenericArguments().FirstOrDefault();

            return propertyType;
        }
    }
}
