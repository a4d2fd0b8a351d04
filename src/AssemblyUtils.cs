/*
 * Reflection helpers for finding types and inspecting how types are built. Type searches either
 * scan every non-dynamic assembly loaded in the current AppDomain, looking only at exported types,
 * or scan one assembly plus the assemblies it references directly, looking at all of their types.
 * Referenced assemblies are loaded on demand and remembered in a static cache shared by every
 * caller. The other methods walk base-type chains, interface lists and expression trees to answer
 * questions about generic definitions, collection element types, property paths and method
 * handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Fasterflect;

namespace Telrovik.Utils
{
    public static class AssemblyUtils
    {
        /// <summary>
        /// Cache of referenced assemblies keyed by full name, filled lazily as
        /// GetAllReferencedAssemblies is enumerated and never emptied. Assemblies from the global
        /// assembly cache are not stored, so they are loaded and rejected again on each call.
        /// </summary>
        private static readonly Dictionary<string, Assembly> assemblies = new Dictionary<string, Assembly>();

        /// <summary>
        /// Yields only the direct references of the assembly, not their references in turn. Because
        /// this is an iterator, loading and caching happen as the caller enumerates, and stopping
        /// early leaves later references unloaded.
        /// </summary>
        public static IEnumerable<Assembly> GetAllReferencedAssemblies(this Assembly assembly)
        {
            AssemblyName[] referencedAssemblies = assembly.GetReferencedAssemblies();
            foreach (AssemblyName referencedAssemblyName in referencedAssemblies)
                if (!string.IsNullOrEmpty(referencedAssemblyName.FullName))
                {
                    if (!assemblies.ContainsKey(referencedAssemblyName.FullName))
                    {
                        Assembly referencedAssembly = null;
                        // A reference that cannot be loaded is silently dropped:
                        // referencedAssembly stays null and nothing is yielded for it.
                        try
                        {
                            referencedAssembly = Assembly.Load(referencedAssemblyName.FullName);
                            // Assemblies from the global assembly cache are skipped before
                            // caching, so they never appear in the result.
                            if (referencedAssembly.GlobalAssemblyCache)
                                continue;
                            assemblies.Add(referencedAssemblyName.FullName, referencedAssembly);
                        }
                        catch
                        {
                        }

                        if (referencedAssembly != null)
                            yield return referencedAssembly;
                    }
                    else
                    {
                        yield return assemblies[referencedAssemblyName.FullName];
                    }
                }
        }

        /// <summary>
        /// Covers exported types only. T itself matches because a type is assignable from itself,
        /// and interfaces and abstract types that fit T are included too.
        /// </summary>
        public static IEnumerable<Type> GetLoadedTypesDerived<T>()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Dynamic assemblies are skipped because GetExportedTypes is not supported on
                // them.
                if (assembly.IsDynamic)
                    continue;
                var types = assembly.GetExportedTypes();
                foreach (var type in types)
                    if (typeof(T).IsAssignableFrom(type))
                        yield return type;
            }
        }

        public static IEnumerable<Type> GetTypesDerived<T>(this Assembly assembly, bool referenced = true)
        {
            return GetTypesDerived(typeof(T), assembly, referenced);
        }

        public static IEnumerable<Type> GetTypesDerived(this Type type, bool referenced = true)
        {
            return GetTypesDerived(type, type.Assembly, referenced);
        }

        /// <summary>
        /// Resolves to the Type extension overload, so the search starts at the assembly that
        /// declares T.
        /// </summary>
        public static IEnumerable<Type> GetSubtypes<T>(bool referenced = true)
        {
            return GetTypesDerived(typeof(T), referenced);
        }

        /// <summary>
        /// Unlike the AppDomain scans, GetTypes also returns non-public types. With referenced set,
        /// the given assembly is searched first and then each of its direct references.
        /// </summary>
        private static IEnumerable<Type> GetTypesDerived(Type baseType, Assembly assembly, bool referenced)
        {
            var searchedAssemblies = new List<Assembly> { assembly };
            if (referenced)
                searchedAssemblies.AddRange(GetAllReferencedAssemblies(assembly));

            foreach (var item in searchedAssemblies)
                foreach (var type in item.GetTypes())
                    if (baseType.IsAssignableFrom(type))
                        yield return type;
        }

        public static IEnumerable<Type> GetLoadedTypesDerived(Type generic)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic)
                    continue;
                var types = assembly.GetExportedTypes();
                foreach (var type in types)
                    if (type.IsSubclassOfGeneric(generic))
                        yield return type;
            }
        }

        /// <summary>
        /// Walks the base-class chain starting at toCheck itself and compares each class's generic
        /// definition with generic. Example: for class Foo : Base&lt;int&gt;, Foo does not match
        /// Base&lt;&gt;, but its base Base&lt;int&gt; reduces to Base&lt;&gt; and the method
        /// returns true. Interfaces are not examined, and the walk stops before object.
        /// </summary>
        public static bool IsSubclassOfGeneric(this Type toCheck, Type generic)
        {
            while (toCheck != null && toCheck != typeof(object))
            {
                var cur = toCheck.IsGenericType ? toCheck.GetGenericTypeDefinition() : toCheck;
                if (generic == cur)
                    return true;
                toCheck = toCheck.BaseType;
            }

            return false;
        }

        /// <summary>
        /// Plain assignability, so it holds for base classes as well as interfaces, and for the
        /// type itself.
        /// </summary>
        public static bool Implements(this Type type, Type typeToCheck)
        {
            return typeToCheck.IsAssignableFrom(type);
        }

        public static bool Implements<TCheck>(this Type type)
        {
            return type.Implements(typeof(TCheck));
        }

        /// <summary>
        /// Finds an element type in three steps: the array element type, then the argument of
        /// IEnumerable&lt;T&gt; itself, then, for other generic types, the single
        /// IEnumerable&lt;&gt; among their interfaces. Example: List&lt;int&gt; has
        /// IEnumerable&lt;int&gt;, and the recursive call on that returns int. Non-generic types
        /// return null even when they implement IEnumerable&lt;T&gt;, so string gives null.
        /// </summary>
        public static Type GetCollectionType(this Type type)
        {
            var elementType = type.GetElementType();
            if (elementType != null)
                return elementType;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                return type.GetGenericArguments()[0];
            if (type.IsGenericType)
            {
                // SingleOrDefault throws InvalidOperationException when the type implements
                // IEnumerable<> for more than one type argument.
                var enumerableInterface =
                    type.GetInterfaces()
                        .SingleOrDefault(
                            t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>));

                if (enumerableInterface == null)
                    return null;

                return enumerableInterface.GetCollectionType();
            }

            return null;
        }

        public static bool IsCollectionType(this Type type)
        {
            Type elementType;
            return type.IsCollectionType(out elementType);
        }

        public static bool IsCollectionType(this Type type, out Type elementType)
        {
            elementType = type.GetCollectionType();
            return elementType != null;
        }

        /// <summary>
        /// IsPrimitive covers bool, char, the built-in integer and floating-point types and
        /// IntPtr/UIntPtr. String is added here, while decimal and DateTime count as non-primitive.
        /// </summary>
        public static bool IsPrimitiveType(this Type type)
        {
            return type.IsPrimitive || type == typeof(string);
        }

        /// <summary>
        /// Splits only at the first dot and recurses on the rest, so each call resolves one public
        /// property segment. A missing segment throws ArgumentOutOfRangeException naming the
        /// property and the type that was searched.
        /// </summary>
        public static Type GetPropertyType(this Type type, string path, bool returnNullable = false)
        {
            var props = path.Split(new[] { '.' }, 2);
            var property = type.GetProperty(props[0]);
            if (property == null)
                throw new ArgumentOutOfRangeException("path", $"Property {props[0]} does not exist in type {type.Name}");
            var propType = property.PropertyType;
            if (props.Length > 1)
            {
                // A nullable segment is unwrapped so the next property is looked up on the
                // underlying value type.
                propType = Nullable.GetUnderlyingType(property.PropertyType) ?? propType;

                // The flag is passed on, set as well by a nullable segment. For "A.B" with A of type
                // int?, B's type comes back wrapped in Nullable<>.
                return propType.GetPropertyType(props[1], returnNullable || Nullable.GetUnderlyingType(property.PropertyType) != null);
            }
            else
            {
                // When the flag is set, the final type must be a non-nullable value type, since
                // Nullable<> accepts nothing else.
                return returnNullable ?
                    typeof(Nullable<>).MakeGenericType(propType) :
                    propType;
            }
        }

        public static Type GetPropertyType<T>(string path)
        {
            return typeof(T).GetPropertyType(path);
        }

        /// <summary>
        /// Expects a lambda whose body is a single method call, such as () =&gt; Foo.Bar(x). The
        /// call is never executed; only its MethodInfo is read.
        /// </summary>
        public static MethodInfo GetMethod(Expression<Action> expression)
        {
            var methodCall = expression.Body as MethodCallExpression;
            if (methodCall == null)
                throw new ArgumentOutOfRangeException("expression");
            return methodCall.Method;
        }

        /// <summary>
        /// The call in the expression only selects the method. Its type arguments are discarded by
        /// taking the generic definition, which throws if the method is not generic, and a body
        /// that is not a method call fails the cast.
        /// </summary>
        public static MethodInfo GetGenericMethod(this Expression<Action> expression)
        {
            var methodCall = (MethodCallExpression) expression.Body;
            return methodCall.Method.GetGenericMethodDefinition();
        }

        public static MethodInfo GetGenericMethod(Expression<Action> expression, params Type[] typeArguments)
        {
            return GetGenericMethod(expression).MakeGenericMethod(typeArguments);
        }

        /// <summary>
        /// The arguments written inside the expression are ignored. The method is rebuilt with
        /// typeArguments, invoked through reflection with arguments, and its result is cast to T.
        /// </summary>
        public static T CallStaticGenericMethod<T>(Expression<Func<T>> expression, Type[] typeArguments,
            params object[] arguments)
        {
            var methodCall = (MethodCallExpression) expression.Body;
            // Instance methods are rejected because Invoke is called with a null target.
            if (methodCall.Object != null)
                throw new InvalidOperationException("Aufgerufene Methode ist nicht statisch.");
            return (T) methodCall.Method
                .GetGenericMethodDefinition()
                .MakeGenericMethod(typeArguments)
                .Invoke(null, arguments);
        }

        /// <summary>
        /// Interface checks are handed to ImplementsGenericInterface. For classes the base chain is
        /// walked comparing generic definitions, so genericType must be an open definition such as
        /// Base&lt;&gt;; a constructed type like Base&lt;int&gt; passes the IsGenericType check but
        /// never equals a definition.
        /// </summary>
        public static bool ImplementsGenericType(this Type type, Type genericType)
        {
            if (type.IsInterface || genericType.IsInterface)
                return type.ImplementsGenericInterface(genericType);

            if (!genericType.IsGenericType)
                throw new ArgumentException("Der Typ, gegen den geprüft werden soll, ist kein generischer Typ.");

            while (type != typeof(object))
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == genericType)
                    return true;

                type = type.BaseType;
            }

            return false;
        }

        /// <summary>
        /// Tests the type itself and every interface it implements against the open definition.
        /// Example: List&lt;int&gt; checked against ICollection&lt;&gt; matches through its
        /// interface ICollection&lt;int&gt;.
        /// </summary>
        public static bool ImplementsGenericInterface(this Type type, Type genericInterface)
        {
            if (!genericInterface.IsGenericTypeDefinition)
                throw new ArgumentException("Die angegebene Schnittstelle stellt keine generischen Typendefinition dar.", "genericInterface");

            Func<Type, bool> isGenericInterface = t => t.IsGenericType && t.GetGenericTypeDefinition() == genericInterface;
            return isGenericInterface(type) || type.GetInterfaces().Any(isGenericInterface);
        }

        /// <summary>
        /// Recognises anonymous types by how the compiler emits them: compiler-generated, generic,
        /// non-public, with AnonymousType in the name and a "&lt;&gt;" or "VB$" prefix. The
        /// attribute lookup ignores inherited attributes.
        /// </summary>
        public static bool IsAnonymousType(this Type type)
        {
            if (type == null)
                throw new ArgumentNullException("type");

            return Attribute.IsDefined(type, typeof(CompilerGeneratedAttribute), false)
                   && type.IsGenericType && type.Name.Contains("AnonymousType")
                   && (type.Name.StartsWith("<>") || type.Name.StartsWith("VB$"))
                   && (type.Attributes & TypeAttributes.NotPublic) == TypeAttributes.NotPublic;
        }

        /// <summary>
        /// Counts base-class steps from type up to parentType. Example: with C : B and B : A,
        /// GetDistance(typeof(C), typeof(A)) visits C, B and A and returns 2, and the same type
        /// gives 0. Reaching object without meeting parentType throws ArgumentOutOfRangeException,
        /// while a parentType of object yields the full depth.
        /// </summary>
        public static int GetDistance(this Type type, Type parentType)
        {
            var c = 0;
            while (type != typeof(object) && type != parentType)
            {
                c++;
                type = type.BaseType;
            }

            if (type != parentType)
                throw new ArgumentOutOfRangeException("type implementiert parentType nicht");
            return c;
        }
        
        /// <summary>
        /// Public instance properties read through Fasterflect, with ExcludeHiddenMembers passed so
        /// that hidden members are left out.
        /// </summary>
        public static IEnumerable<PropertyInfo> GetDirectProperties(this Type type)
        {
            return type.Properties(Flags.InstancePublic | Flags.ExcludeHiddenMembers);
        }
    }
}
