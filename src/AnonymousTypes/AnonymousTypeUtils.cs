namespace Telrovik.Utils.AnonymousTypes
{
	#region Usings

	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Linq.Expressions;
	using System.Reflection;
	using System.Reflection.Emit;
	using System.Security.Cryptography;
	using System.Text;
	using System.Threading;

	using Telrovik.Utils;
	using Telrovik.Utils.Reflection;

	#endregion

	/// <summary>
	/// Möglichkeiten zum Erzeugen von anonymen Objekten und Typen.
	/// </summary>
	public static class AnonymousTypeUtils
	{
		#region Fields

		/// <summary>
		/// The name of the dynamic assembly used to create types.
		/// </summary>
		public const string AssemblyName = "TelrovikUtilsAnonymousTypes";

		/// <summary>
		/// The dynamic module used to create types.
		/// </summary>
		private static readonly ModuleBuilder moduleBuilder;

		/// <summary>
		/// An object that is used as sync root for the dynamic module.
		/// </summary>
		private static readonly object syncRoot = new object();

		#endregion

		#region Constructors

		static AnonymousTypeUtils()
		{
			var moduleName = new AssemblyName { Name = AssemblyName };
			var currentDomain = Thread.GetDomain();
			var assembly = currentDomain.DefineDynamicAssembly(moduleName, AssemblyBuilderAccess.Run);
			moduleBuilder = assembly.DefineDynamicModule(moduleName.Name);
		}

		#endregion

		#region CreateObject

		/// <summary>
		/// Erzeugt ein Objekt zu einem angegebenen Anonymous-Type-Wörterbuch.
		/// </summary>
		/// <param name="valueDictionary">Das Wörterbuch mit den Anonymous-Type-Informationen.</param>
		/// <returns>Das erzeugte Objekt.</returns>
		public static object CreateObject(IDictionary<string, object> valueDictionary)
		{
			// A null value has no runtime type, so its property is typed as object; every other
			// property gets the exact runtime type of its value, not the declared type.
			var type = CreateType(
				valueDictionary
					.Select(kv => new PropertyDefinition(kv.Key, kv.Value?.GetType() ?? typeof(object)))
					.ToArray(), false, null, null, null, false, null);
			return CreateObject(valueDictionary, type);
		}

		/// <summary>
		/// Erzeugt ein Objekt zu einem angegebenen Anonymous-Type-Wörterbuch und dem zu erzeugenden Anonymous Type.
		/// </summary>
		/// <param name="valueDictionary">Das Wörterbuch mit den Anonymous-Type-Informationen.</param>
		/// <param name="anonymousType">Der anonyme Typ.</param>
		/// <returns>Das erzeugte Objekt.</returns>
		public static object CreateObject(IDictionary<string, object> valueDictionary, Type anonymousType)
		{
			// The constructor that takes the values; a type created as mutable also has a
			// parameterless one.
			var ctor = anonymousType.GetConstructors().Single(c => c.GetParameters().Any());
			// Values are matched to constructor parameters by name, which equals the property
			// name. A parameter without a dictionary key throws KeyNotFoundException, and extra
			// keys are ignored.
			var ctorParameters = (from p in ctor.GetParameters() select valueDictionary[p.Name]).ToArray();
			return ctor.Invoke(ctorParameters);
		}
		#endregion

		#region CreateType

		/// <summary>
		/// Creates an anonymous type with the specified properties.
		/// </summary>
		/// <param name="properties">An <see cref="IEnumerable{T}"/> providing all properties of the anonymous type.</param>
		/// <param name="isMutable">Determines whether the generated type is mutable or not.</param>
		/// <param name="parent">The parent type of the anonymous type.</param>
		/// <param name="attributes">Optional attributes which should be attached to the generated type.</param>
		/// <returns>A dynamically generated type that contains the specified properties.</returns>
		/// <remarks>
		/// The generated type is immutable by default which means that the type must be initialized through its constructor.
		/// Otherwise, if <paramref name="isMutable"/> is set to <c>true</c>, the generated type will provide a default constructor
		/// and allows you to change property values after the initialization process.
		/// 
		/// Generated types are defined as generic by default. In either case, the type will provide an appropriate constructor:
		/// 
		/// The generated constructor will share the types and names of all provided properties
		/// and assigns the corresponding values to all backing fields.
		/// 
		/// If a parent type is specified (such as <see cref="object"/>), its parameterless constructor is called as well.
		/// 
		/// If the generated types are defined to be mutable, the types will always provide a default constructor!
		/// 
		/// If you need to disambiguate a generated type from other type instances, you need to attach a unique type annotation 
		/// to the definition through either of the provided overloads of <see cref="CreateType(IEnumerable{PropertyDefinition},bool,Type,CustomAttributeData[])"/>.
		/// </remarks>
		public static Type CreateType(IEnumerable<PropertyDefinition> properties, bool isMutable = false, Type parent = null, params CustomAttributeData[] attributes)
		{
			return CreateType(properties, isMutable, false, parent, attributes, false, null);
		}

		/// <summary>
		/// Creates an anonymous type with the specified properties.
		/// </summary>
		/// <param name="properties">An <see cref="IEnumerable{T}"/> providing all properties of the anonymous type.</param>
		/// <param name="isMutable">Determines whether the generated type is mutable or not.</param>
		/// <param name="isExtendable">Determines if the generated type can be use as base type for other Types.</param>
		/// <param name="parent">The parent type of the anonymous type.</param>
		/// <param name="attributes">Optional attributes which should be attached to the generated type.</param>
		/// <param name="useBaseEquality">Setzt fest, ob für den anonymen Typ auch die Equality der Basisklasse berücksichtigt werden soll.</param>
		/// <param name="equalityProperties">Setzt die Eigenschaften fest, die für den anonymen Typ die Equality ausmachen sollen. Wenn <see langword="null"/> oder ein leeres Array, dann sind alle Eigenschaften für den Vergleich relevant.</param>
		/// <returns>A dynamically generated type that contains the specified properties.</returns>
		/// <remarks>
		/// The generated type is immutable by default which means that the type must be initialized through its constructor.
		/// Otherwise, if <paramref name="isMutable"/> is set to <c>true</c>, the generated type will provide a default constructor
		/// and allows you to change property values after the initialization process.
		/// 
		/// Generated types are defined as generic by default. In either case, the type will provide an appropriate constructor:
		/// 
		/// The generated constructor will share the types and names of all provided properties
		/// and assigns the corresponding values to all backing fields.
		/// 
		/// If a parent type is specified (such as <see cref="object"/>), its parameterless constructor is called as well.
		/// 
		/// If the generated types are defined to be mutable, the types will always provide a default constructor!
		/// 
		/// If you need to disambiguate a generated type from other type instances, you need to attach a unique type annotation 
		/// to the definition through either of the provided overloads of <see cref="CreateType(IEnumerable{PropertyDefinition},bool,Type,CustomAttributeData[])"/>.
		/// </remarks>
		private static Type CreateType(IEnumerable<PropertyDefinition> properties, bool isMutable, bool isExtendable, Type parent, CustomAttributeData[] attributes, bool useBaseEquality, IEnumerable<string> equalityProperties)
		{
			#region Precondition checks

			#region "properties"

			if (properties == null)
				throw new ArgumentNullException(nameof(properties));

			#endregion

			#endregion

			// The definition is cached by property names and options only, because the property
			// types become generic arguments. For example, { A = 1 } and { A = "x" } share one
			// definition and differ only in the MakeGenericType call below.
			var genericTypeDefinition = GetOrCreateGenericTypeDefinition(properties.ToArray(), isMutable, isExtendable, parent, attributes ?? new CustomAttributeData[] { }, useBaseEquality, equalityProperties ?? new string[] { });
			// The order of the type arguments must match the order of the properties passed to the
			// definition, since the generic parameters are defined in that order.
			var typeParameters = properties.Select(pair => pair.Type);
			return genericTypeDefinition.MakeGenericType(typeParameters.ToArray());
		}

		/// <summary>
		/// Erzeugt einen anonymen Typ mit den angegebenen Eigenschaften.
		/// </summary>
		/// <param name="properties">Eine <see cref="IEnumerable{T}"/>, die alle Eigenschaften des anonymen Typs enthält.</param>
		/// <param name="isMutable">Legt fest, ob der generierte Typ veränderbar ist.</param>
		/// <param name="parent">Der übergeordnete Typ des anonymen Typs.</param>
		/// <param name="attributes">Attribute, die an den angegebenen Typ angehängt werden sollen.</param>
		/// <param name="useBaseEquality">Setzt fest, ob für den anonymen Typ auch die Equality der Basisklasse berücksichtigt werden soll.</param>
		/// <param name="interfaces">Die Schnittstellen, die der generierte Typ implementieren soll.</param>
		/// <param name="equalityProperties">Setzt die Eigenschaften fest, die für den anonymen Typ die Equality ausmachen sollen. Wenn <see langword="null"/> oder ein leeres Array, dann sind alle Eigenschaften für den Vergleich relevant.</param>
		/// <returns>Ein dynamisch generierter Typ mit den angegebenen Eigenschaften.</returns>
		/// <remarks>
		/// Der generierte Typ ist grundsätzlich nicht veränderbar, was bedeutet, dass der Typ über seinen Konstruktor initialisiert werden muss.
		/// Andernfalls wird der generierte Typ einen Standardkonstruktor bereitstellen und ermöglicht es Ihnen, die Eigenschaftswerte nach dem Initialisierungsprozess zu ändern,
		/// wenn <paramref name="isMutable"/> auf <see langword="true"/> gesetzt ist.
		/// 
		/// Generierte Typen sind standardmäßig als generisch definiert. In jedem Fall stellt der Typ einen entsprechenden Konstruktor bereit:
		/// 
		/// Im generierten Konstruktor werden die Typen und Namen aller bereitgestellten Eigenschaften
		/// geteilt und den entsprechenden Werten alle Eigenschaften zugewiesen.
		/// 
		/// Wenn ein übergeordneter Typ angegeben ist (wie z. B. <see cref="object"/>), wird zusätzlich dessen parameterloser Konstruktor aufgerufen.
		/// 
		/// Wenn die generierten Typen als veränderbar definiert sind, werden die Typen einen Standardkonstruktor bereitstellen!
		/// 
		/// Wenn Sie einen generierten Typ von anderen Typen zu unterscheiden haben, müssen Sie der Definition 
		/// durch einen der in <see cref="AnonymousTypeUtils.CreateType(IEnumerable{PropertyDefinition},bool,Type,CustomAttributeData[])"/>
		/// angegebenen Bezeichner eindeutige Typ-Anmerkungen zuweisen.
		///
		/// Die gewünschten Schnittstellen werden automatisch auch auf Eigenschaften überprüft. Wenn diese Ihre Erwartungen
		/// nicht entsprechen, wird eine <see cref="ArgumentException"/> ausgelöst.
		///
		/// Über den Vergleichungsprozess, welche Eigenschaften einer Schnittstelle zuzuordnen sind, entscheiden allein die Namen und die Typen der Eigenschaften.
		/// </remarks>
		public static Type CreateType(IEnumerable<PropertyDefinition> properties, bool isMutable = false, Type parent = null, IEnumerable<CustomAttributeData> attributes = null, IEnumerable<Type> interfaces = null, bool useBaseEquality = false, IEnumerable<string> equalityProperties = null)
		{
			// Materialized once because properties is enumerated several times below, and a lazy
			// sequence must not be re-evaluated.
			properties = properties.ToArray();
			var hasInterface = interfaces != null && interfaces.Any();

			Type typeDefinition;
			if (hasInterface)
			{
				CheckInterfaces(interfaces, isMutable);

				// Properties with the same name in several interfaces collapse into one entry.
				// CheckInterfaces has already rejected differing types for such a name, so taking
				// the first entry is enough.
				var interfaceProperties = interfaces
					.SelectMany(i => i.GetProperties())
					.GroupBy(p => p.Name)
					.ToDictionary(g => g.Key, g => g.FirstOrDefault().PropertyType);

				// Only names that an interface declares are compared. Additional properties that
				// no interface knows are allowed.
				var differences = properties.Where(p => interfaceProperties.ContainsKey(p.Name)).ToArray()
					.Where(p => interfaceProperties[p.Name] != p.Type)
					.ToArray();

				if (differences.Any())
				{
					throw new ArgumentException(
						$@"Es existiert mindestens eine angegebene Eigenschaft, die von einer Schnittstelle mit dem gleichen Namen, jedoch mit einem unterschiedlichen Typ deklariert wird.{Environment.NewLine}Betroffene Eigenschaften: {string.Join(", ", differences.Select(p => p.Name))}");
				}

				// Every interface property must be supplied, because the generated type implements
				// interface members only through its own properties of the same name.
				var missing = interfaceProperties
					.Where(ip => !properties.Any(p => p.Name == ip.Key))
					.ToArray();

				if (missing.Any())
				{
					throw new ArgumentException(
						$@"Es existiert mindestens eine Eigenschaften, die von einer Schnittstelle implementiert wird, aber nicht angegeben wurde.{Environment.NewLine}Betroffene Eigenschaften: {string.Join(", ", missing)}");
				}
			}

			// When interfaces are requested the base type is built extendable, which leaves it
			// unsealed and makes its accessors virtual. This lets the derived type below satisfy
			// the interface properties with the inherited accessors.
			typeDefinition = CreateType(properties, isMutable, hasInterface, parent, attributes?.ToArray() ?? new CustomAttributeData[] { }, useBaseEquality, equalityProperties);

			if (hasInterface)
			{
				// The name depends on the name of the constructed generic type and on the sorted
				// interface names, so the same interface set in any order reuses one derived type.
				string typeDefinitionName = GenerateTypeDefinitionName(typeDefinition, interfaces);
				var baseType = typeDefinition;
				// Lookup and definition in the shared module must happen under one lock; otherwise
				// two threads could both miss the lookup and define the same name twice.
				lock (syncRoot)
				{
					typeDefinition = CreateTypeDefinitionWithInterfacesNoLock(interfaces, typeDefinitionName, baseType);
				}
			}

			return typeDefinition;
		}

		#region Nur Schnittstellenunterstützung

		/// <summary>
		/// Erstellt einen anonymen Typ mit den angegebenen Schnittstellen und Eigenschaften.
		/// </summary>
		/// <param name="properties">Eine <see cref="IEnumerable{T}"/>, die alle Eigenschaften des anonymen Typs enthält.</param>
		/// <param name="isMutable">Legt fest, ob der generierte Typ veränderbar ist.</param>
		/// <param name="parent">Der übergeordnete Typ des anonymen Typs.</param>
		/// <param name="interfaces">Die Schnittstellen, die der generierte Typ implementieren soll.</param>
		/// <returns>Ein dynamisch generierter Typ mit den angegebenen Schnittstellen und Eigenschaften.</returns>
		/// <remarks>
		/// Der generierte Typ ist grundsätzlich nicht veränderbar, was bedeutet, dass der Typ über seinen Konstruktor initialisiert werden muss.
		/// Andernfalls wird der generierte Typ einen Standardkonstruktor bereitstellen und ermöglicht es Ihnen, die Eigenschaftswerte nach dem Initialisierungsprozess zu ändern,
		/// wenn <paramref name="isMutable"/> auf <see langword="true"/> gesetzt ist.
		///
		/// Generierte Typen sind standardmäßig als generisch definiert. In jedem Fall stellt der Typ einen entsprechenden Konstruktor bereit:
		///
		/// Im generierten Konstruktor werden die Typen und Namen aller bereitgestellten Eigenschaften
		/// geteilt und den entsprechenden Werten alle Eigenschaften zugewiesen.
		///
		/// Wenn ein übergeordneter Typ angegeben ist (wie z. B. <see cref="object"/>), wird zusätzlich dessen parameterloser Konstruktor aufgerufen.
		///
		/// Wenn die generierten Typen als veränderbar definiert sind, werden die Typen einen Standardkonstruktor bereitstellen!
		///
		/// Wenn Sie einen generierten Typ von anderen Typen zu unterscheiden haben, müssen Sie der Definition 
		/// durch einen der in <see cref="AnonymousTypeUtils.CreateType(IEnumerable{PropertyDefinition},bool,Type,CustomAttributeData[])"/>
		/// angegebenen Bezeichner eindeutige Typ-Anmerkungen zuweisen.
		///
		/// Die gewünschten Schnittstellen werden automatisch auch auf Eigenschaften überprüft. Wenn diese Ihre Erwartungen
		/// nicht entsprechen, wird eine <see cref="ArgumentException"/> ausgelöst.
		///
		/// Über den Vergleichungsprozess, welche Eigenschaften einer Schnittstelle zuzuordnen sind, entscheiden allein die Namen und die Typen der Eigenschaften.
		/// </remarks>
		public static Type CreateType(IEnumerable<PropertyDefinition> properties, bool isMutable = false, Type parent = null, params Type[] interfaces)
		{
			return CreateType(properties, isMutable, parent, new CustomAttributeData[] { }, interfaces, false, null);
		}

		#endregion

		#region Erweiterungsmethoden

		/// <summary>
		/// Erstellt den anonymen Typ, der durch diese Definition beschrieben wird.
		/// </summary>
		/// <param name="definition">Die beschreibende Definition des anonymen Typs.</param>
		/// <returns>Ein dynamisch generierter Typ mit den Eigenschaften dieser Definition.</returns>
		public static Type CreateType(this AnonymousTypeDefinition definition)
		{
			// The definition itself is passed as the property sequence, so it must enumerate
			// PropertyDefinition items.
			return CreateType(definition, definition.IsMutable, definition.BaseType, definition.Attributes, definition.Interfaces, definition.UseBaseEquality, definition.EqualityProperties);
		}
		#endregion

		#endregion

		#region CreateType

		/// <summary>
		/// Gets or creates a generic type definition for the properties specified by <paramref name="properties"/>.
		/// </summary>
		/// <param name="properties">The generic properties.</param>
		/// <param name="isMutable">Legt fest, ob der generierte Typ veränderbar ist.</param>
		/// <param name="isExtendable">Legt fest, ob der generierte Typ als übergeordneter Typ dient.</param>
		/// <param name="parent">Der übergeordnete Typ des anonymen Typs.</param>
		/// <param name="attributes">Attribute, die an den angegebenen Typ angehängt werden sollen.</param>
		/// <param name="useBaseEquality">Setzt fest, ob für den anonymen Typ auch die Equality der Basisklasse berücksichtigt werden soll.</param>
		/// <param name="equalityProperties">Setzt die Eigenschaften fest, die für den anonymen Typ die Equality ausmachen sollen. Wenn <see langword="null"/> oder ein leeres Array, dann sind alle Eigenschaften für den Vergleich relevant.</param>
		/// <returns>An existing or new type definition.</returns>
		private static Type GetOrCreateGenericTypeDefinition(ICollection<PropertyDefinition> properties, bool isMutable, bool isExtendable, Type parent, IEnumerable<CustomAttributeData> attributes, bool useBaseEquality, IEnumerable<string> equalityProperties)
		{
			#region Precondition checks

			#region "properties"

			// Zero properties are rejected; the name carries the arity, and a generic type needs
			// at least one parameter.
			if (!properties.Any())
				throw new ArgumentOutOfRangeException(nameof(properties), properties.Count, "At least one property is required to create an anonymous type");

			#endregion

			#region "parent"

			if (parent != null)
			{
				// Non-public parameterless constructors also count here, as in the generated
				// constructors.
				if (!parent.GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)
					.Any(c => !c.GetParameters().Any()))
					throw new ArgumentException($@"Parent type ""{parent.FullName}"" is not supported because it does not have a default constructor");
			}
			#endregion

			#region "attributes"

			if (attributes == null)
				throw new ArgumentNullException(nameof(attributes));

			#endregion

			#endregion

			// The name is computed outside the lock because it needs no shared state. Only the
			// lookup and definition in the module are serialized.
			string typeDefinitionName = GenerateGenericTypeDefinitionName(properties,
				isMutable,
				isExtendable,
				parent,
				attributes,
				useBaseEquality,
				equalityProperties);
			Type result;
			lock (syncRoot)
			{
				// Returns the previously emitted definition for an identical description, so each
				// combination of names and options is emitted only once per process.
				result = moduleBuilder.GetType(typeDefinitionName);
				if (result == null)
				{
					// Property attributes are part of the name as well, so the same names with
					// different attributes lead to separate definitions. Duplicate property names
					// make ToDictionary throw at this point.
					result = CreateGenericTypeDefinitionNoLock(typeDefinitionName,
						properties.ToDictionary(
							p => p.Name,
							p => p.Attributes.ToArray()),
						isMutable,
						isExtendable,
						parent,
						attributes,
						useBaseEquality,
						equalityProperties);
				}
			}
			return result;
		}

		/// <summary>
		/// Generates a unique type definition name that represents the specified properties.
		/// </summary>
		/// <param name="properties">The properties to generate a type name for.</param>
		/// <param name="isMutable">Legt fest, ob der generierte Typ veränderbar ist.</param>
		/// <param name="isExtendable">Legt fest, ob der generierte Typ als übergeordneter Typ dient.</param>
		/// <param name="parent">Der übergeordnete Typ des anonymen Typs.</param>
		/// <param name="attributes">Attribute, die an den angegebenen Typ angehängt werden sollen.</param>
		/// <param name="useBaseEquality">Setzt fest, ob für den anonymen Typ auch die Equality der Basisklasse berücksichtigt werden soll.</param>
		/// <param name="equalityProperties">Setzt die Eigenschaften fest, die für den anonymen Typ die Equality ausmachen sollen. Wenn <see langword="null"/> oder ein leeres Array, dann sind alle Eigenschaften für den Vergleich relevant.</param>
		/// <returns>A unique type name based on the property names and their types.</returns>
		/// <remarks>This method generates type names by encoding all properties into the type name itself. However, the naming convention is considered an implementation detail.</remarks>
		[SuppressMessage("Microsoft.Security.Cryptography", "CA5350:Do Not Use Weak Cryptographic Algorithms", Justification = "The cryptographic hash algorithm is not used to encrypt any sensitive data.")]
		private static string GenerateGenericTypeDefinitionName(IEnumerable<PropertyDefinition> properties, bool isMutable, bool isExtendable, Type parent, IEnumerable<CustomAttributeData> attributes, bool useBaseEquality, IEnumerable<string> equalityProperties)
		{
			var typeDefinitionStringBuilder = new StringBuilder();
			typeDefinitionStringBuilder.Append('{');
			typeDefinitionStringBuilder.Append("properties=[");
			// Property types are left out on purpose, since they are generic arguments. Quotes are
			// doubled so that a name containing a quote cannot produce the same text as a
			// different set of names.
			var propertyStrings = properties.Select(property =>
			{
				if (property.Attributes.Any())
				{
					var attributeJsons = property.Attributes.Select(GetAttributeJsonString);
					return @"{""" + property.Name.Replace("\"", "\"\"") + @""":" + string.Join(",", attributeJsons) +
					       @"}";
				}

				return @"""" + property.Name.Replace("\"", "\"\"") + @"""";
			});
			typeDefinitionStringBuilder.Append(string.Join(",", propertyStrings));
			typeDefinitionStringBuilder.Append(']');
			if (isMutable)
				typeDefinitionStringBuilder.Append(",isMutable=true");
			if (isExtendable)
				typeDefinitionStringBuilder.Append(",isSealed=false");
			if (parent != null)
			{
				typeDefinitionStringBuilder.Append(@",parent=""");
				typeDefinitionStringBuilder.Append(parent.FullName);
				typeDefinitionStringBuilder.Append(@"""");
			}
			if (attributes.Any())
			{
				typeDefinitionStringBuilder.Append(",attributes=[");
				var attributeStrings = attributes.Select(GetAttributeJsonString);
				typeDefinitionStringBuilder.Append(string.Join(",", attributeStrings));
				typeDefinitionStringBuilder.Append("]");
			}
			if (useBaseEquality)
				typeDefinitionStringBuilder.Append(",withBaseEquality=true");
			// Sorted so that the same equality set in another order produces the same name and
			// reuses the same type.
			if (equalityProperties.Any())
			{
				typeDefinitionStringBuilder.Append(",equality=[");
				typeDefinitionStringBuilder.Append(string.Join(",", equalityProperties.OrderBy(p => p)));
				typeDefinitionStringBuilder.Append("]");
			}
			typeDefinitionStringBuilder.Append('}');

			// SHA-1 of the description, written as 40 uppercase hex characters, keeps the name
			// short whatever the number of properties. The suffix `n is the generic arity that the
			// CLR expects, for example `3 for three properties.
			return $"<>f__TelrovikUtilsAnonymousType{GenerateTypeDefinitionName(typeDefinitionStringBuilder.ToString())}`{properties.Count()}";
		}

		#region CreateTypeDefinitionWithInterface

		/// <summary>
		/// Gets or creates a type definition that derives from <paramref name="baseType"/> and implements the specified interfaces.
		/// </summary>
		/// <param name="interfaces">Die Schnittstellen, die der generierte Typ implementieren soll.</param>
		/// <param name="implementationTypeName">Der generierte Typenname.</param>
		/// <param name="baseType">Das Basistyp.</param>
		/// <returns>An existing or new type definition.</returns>
		private static Type CreateTypeDefinitionWithInterfacesNoLock(IEnumerable<Type> interfaces, string implementationTypeName, Type baseType)
		{
			var result = moduleBuilder.GetType(implementationTypeName);
			if (result == null)
			{
				// Sealed and derived from the generated generic type. Equals, GetHashCode,
				// ToString and the property accessors are all inherited.
				var typeBuilder = moduleBuilder.DefineType(implementationTypeName, TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.BeforeFieldInit, baseType);

				foreach (var @interface in interfaces)
				{
					typeBuilder.AddInterfaceImplementation(@interface);
				}

				// Only public base constructors are copied, so the derived type can be created
				// with the same parameters as the base.
				foreach (var constructor in baseType.GetConstructors())
				{
					if (constructor.GetParameters().Length == 0)
					{
						DefineEmptyConstructor(typeBuilder, constructor);
					}
					else
					{
						DefineConstructor(typeBuilder, constructor);
					}
				}

				result = typeBuilder.CreateType();
			}

			return result;
		}

		/// <summary>
		/// Generates a unique type definition name for a type and the specified interfaces.
		/// </summary>
		/// <param name="parentType">Der Typ, dem weitere Interfaces hinzugefügt werden sollen.</param>
		/// <param name="interfaces">Die Schnittstellen, die der generierte Typ implementieren soll.</param>
		/// <returns>A unique type name.</returns>
		/// <remarks>This method generates type names by encoding the type name and all interfaces into the type name itself. However, the naming convention is considered an implementation detail.</remarks>
		private static string GenerateTypeDefinitionName(Type parentType, IEnumerable<Type> interfaces)
		{
			return $"<>f__TelrovikUtilsAnonymousType{GenerateTypeDefinitionName(parentType.FullName + string.Join(",", interfaces.Select(i => i.FullName).OrderBy(n => n)))}";
		}

		/// <summary>
		/// Generates the type definition name based on the specified <paramref name="data"/>.
		/// </summary>
		/// <param name="data">The data to uniquely identify the type name in the module.</param>
		/// <returns>The generated type name.</returns>
		[SuppressMessage("Microsoft.Security.Cryptography", "CA5350:Do Not Use Weak Cryptographic Algorithms", Justification = "The cryptographic hash algorithm is not used to encrypt any sensitive data.")]
		private static string GenerateTypeDefinitionName(string data)
		{
			using (var sha1 = new SHA1Managed())
			{
				// Dashes are removed, so a 20-byte hash becomes a 40-character identifier.
				return BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(data))).Replace("-", string.Empty);
			}
		}
		#endregion

		/// <summary>
		/// Serializes the specified <paramref name="attribute"/> to a JSON string representation.
		/// </summary>
		/// <param name="attribute">The attribute to serialize to a JSON string representation.</param>
		/// <returns>The JSON string that represents the specified attribute as well as 
		/// its constructor- and named-parameters.</returns>
		/// <remarks>This method is conseptually identical with <see cref="GetAttributeJsonString(PropertyDefinition.AttributeInfo)"/>.
		/// The difference lies in the source of the <see cref="CustomAttributeData"/>.</remarks>
		private static string GetAttributeJsonString(CustomAttributeData attribute)
		{
			// The values are written as text via ToString. A null argument value therefore throws
			// here.
			var constructorParameters = attribute.ConstructorArguments.Select(a => @"""" + a.Value.ToString().Replace("\"", "\"\"") + @"""");
			var namedParameters = attribute.NamedArguments.Select(a => @"""" + a.MemberName + @""":""" + a.TypedValue.Value.ToString().Replace("\"", "\"\"") + @"""");

			return @"{""" + attribute.AttributeType.FullName + @""":[" +
			       string.Join(", ", constructorParameters.Concat(namedParameters)) + @"]}";
		}

		/// <summary>
		/// Serializes the specified <paramref name="attribute"/> to a JSON string representation.
		/// </summary>
		/// <param name="attribute">The attribute to serialize to a JSON string representation.</param>
		/// <returns>The JSON string that represents the specified attribute as well as 
		/// its constructor- and named-parameters.</returns>
		/// <remarks>This method is conseptually identical with <see cref="GetAttributeJsonString(CustomAttributeData)"/>.
		/// The difference lies in the source of the <see cref="CustomAttributeData"/>.</remarks>
		private static string GetAttributeJsonString(PropertyDefinition.AttributeInfo attribute)
		{
			var constructorParameters = attribute.ConstructorArguments.Select(a => @"""" + a.ToString().Replace("\"", "\"\"") + @"""");
			// Field and property names share one namespace in this text. The key is the member's
			// ToString, which includes the member type.
			var namedParameters = attribute.Fields.ToDictionary(f => (MemberInfo)f.Key, f => f.Value)
				.Concat(attribute.Properties.ToDictionary(p => (MemberInfo)p.Key, p => p.Value))
				.Select(a => @"""" + a.Key + @""":""" + a.Value.ToString().Replace("\"", "\"\"") + @"""");

			return @"{""" + attribute.Type.FullName + @""":[" +
			       string.Join(", ", constructorParameters.Concat(namedParameters)) + @"]}";
		}

		#region DynamicBuilderCoding

		/// <summary>
		/// Creates a new generic type definition with the specified name and properties.
		/// </summary>
		/// <param name="genericTypeDefinitionName">The name of the generic type definition.</param>
		/// <param name="properties">The properties of the type.</param>
		/// <param name="isMutable">Legt fest, ob der generierte Typ veränderbar ist.</param>
		/// <param name="isExtendable">Legt fest, ob der generierte Typ als übergeordneter Typ dient.</param>
		/// <param name="parent">Der übergeordnete Typ des anonymen Typs.</param>
		/// <param name="attributes">Attribute, die an den angegebenen Typ angehängt werden sollen.</param>
		/// <param name="useBaseEquality">Setzt fest, ob für den anonymen Typ auch die Equality der Basisklasse berücksichtigt werden soll.</param>
		/// <param name="equalityProperties">Setzt die Eigenschaften fest, die für den anonymen Typ die Equality ausmachen sollen. Wenn <see langword="null"/> oder ein leeres Array, dann sind alle Eigenschaften für den Vergleich relevant.</param>
		/// <returns>The dynamically created generic type definition.</returns>
		/// <remarks>This method accesses the dynamic module and is *not thread-safe*! Please acquire a lock on the module for synchronization.</remarks>
		[SuppressMessage("ReSharper", "StringLiteralTypo")]
		private static Type CreateGenericTypeDefinitionNoLock(string genericTypeDefinitionName, IDictionary<string, PropertyDefinition.AttributeInfo[]> properties, bool isMutable, bool isExtendable, Type parent, IEnumerable<CustomAttributeData> attributes, bool useBaseEquality, IEnumerable<string> equalityProperties)
		{
			// Create new type

			var typeAttributes = TypeAttributes.Public | TypeAttributes.BeforeFieldInit;
			// Types that get interfaces added later are built extendable, because a second type
			// derives from them; all others are sealed.
			if (!isExtendable)
			{
				// Sealed is default
				typeAttributes |= TypeAttributes.Sealed;
			}

			// Create new type
			var typeBuilder = moduleBuilder.DefineType(genericTypeDefinitionName, typeAttributes, parent);

			// Attach attributes to new type
			foreach (var attribute in attributes)
			{
				typeBuilder.SetCustomAttribute(GetCustomAttributeBuilder(attribute));
			}

			// Prepare generation of constructor and accessors like 'get_X(), set_X(T value), ctor()'...

			Action<ILGenerator, string, FieldInfo> changeValueMethodCode = null;

			// If mutable, the setters have to raise PropertyChanged: either through a method of a base type
			// that already implements INotifyPropertyChanged, or through an own implementation of INotifyPropertyChanged
			if (isMutable)
			{
				if (parent != null && AssemblyUtils.Implements<INotifyPropertyChanged>(parent))
				{
					// An OnPropertyChanged(string) or RaisePropertyChanged(string) of the base,
					// public or not, is used, looked up in that order.
					var propChangeMethod = typeBuilder.BaseType.GetMethod("OnPropertyChanged", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, Type.DefaultBinder, new[] { typeof(string) }, null);
					if (propChangeMethod == null)
					{
						propChangeMethod = typeBuilder.BaseType.GetMethod("RaisePropertyChanged", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, Type.DefaultBinder, new[] { typeof(string) }, null);
					}

					if (propChangeMethod == null)
						throw new InvalidOperationException("Der Basistyp implementiert INotifyPropertyChanged, stellt jedoch keine Methoden zur Verfügung, um das Ereignis aus einem abgeleiteten Typ aufzurufen. Implementieren Sie eine OnPropertyChanged(string)-Methode, die das Ereignis aufruft.");

					// The captured method is emitted into every setter, so it must take exactly
					// one string argument and be callable from the derived type.
					changeValueMethodCode = (generator, propertyName, @field) => AddChangeValueWithPropertyChangedMethodCode(generator, propertyName, @field, propChangeMethod);
				}
				else
				{
					// Add event field
					AddINotifyPropertyChanged(typeBuilder, out FieldInfo propertyChangedField);
					changeValueMethodCode = (generator, propertyName, @field) => AddChangeValueWithPropertyChangedCode(generator, propertyName, @field, propertyChangedField);
				}
			}

			// Create generic type definitions for property to define generic backing fields and properties
			// Typenname: <{pName}>j__TPar
			var typeParameterNames = properties.Select(property => $"<{property.Key}>j__TPar")
				.ToArray();
			// The constructor signature and the hash and text output all rely on this order
			// staying consistent.
			var typeParameters = typeBuilder.DefineGenericParameters(typeParameterNames);
			var propertyTypePairs = properties
				.Zip(typeParameters,
					(property, typeParameter) => new KeyValuePair<KeyValuePair<string, PropertyDefinition.AttributeInfo[]>, GenericTypeParameterBuilder>(property, typeParameter))
				.ToArray();

			var accessorMethodAttributes = MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName;
			// Virtual accessors let a derived type map interface properties onto these accessors.
			if (isExtendable) {
				accessorMethodAttributes |= MethodAttributes.Virtual;
			}

			var fieldBuilders = new List<FieldBuilder>(propertyTypePairs.Length);
			// Für jede Eigenschaft das jeweilige Eigenschaftswertfeld erzeugen
			foreach (var propertyTypePair in propertyTypePairs)
			{
				var propertyName = propertyTypePair.Key.Key;
				var typeParameter = propertyTypePair.Value;

				// Das Eigenschaftswertfeld erzeugen
				var fieldBuilder = AddBackingField(typeBuilder, propertyName, typeParameter, isMutable);
				fieldBuilders.Add(fieldBuilder);

				// Nun die jeweilige Eigenschaft erzeugen
				var propertyBuilder = typeBuilder.DefineProperty(propertyName, PropertyAttributes.None, typeParameter, Type.EmptyTypes);
				
				// Bzw. vorhandene Attribute an Eigenschaft anhängen
				foreach (var attribute in propertyTypePair.Key.Value)
				{
					// Property attributes are copied with their constructor, property and field
					// arguments, in the same pairing of keys and values.
					propertyBuilder.SetCustomAttribute(new CustomAttributeBuilder(attribute.Constructor, attribute.ConstructorArguments.ToArray(), attribute.Properties.Keys.ToArray(), attribute.Properties.Values.ToArray(), attribute.Fields.Keys.ToArray(), attribute.Fields.Values.ToArray()));
				}

				// Dann den Getter erzeugen
				var getMethodBuilder = typeBuilder.DefineMethod($"get_{propertyName}", accessorMethodAttributes, CallingConventions.Standard | CallingConventions.HasThis, typeParameter, Type.EmptyTypes);
				var gIlGenerator = getMethodBuilder.GetILGenerator();
				gIlGenerator.Emit(OpCodes.Ldarg_0);         // push "this" onto the stack
				gIlGenerator.Emit(OpCodes.Ldfld, fieldBuilder);  // push property value field onto the stack
				gIlGenerator.Emit(OpCodes.Ret);             // return value on top of stack
				propertyBuilder.SetGetMethod(getMethodBuilder);

				// Only mutable types get setters. Without them, an interface with a setter cannot
				// be satisfied, which CheckInterfaces already enforces.
				if (isMutable)
				{
					// Auch den Setter erzeugen
					var setMethodBuilder = typeBuilder.DefineMethod($"set_{propertyName}", accessorMethodAttributes, CallingConventions.Standard | CallingConventions.HasThis, null, new[] { typeParameter });
					var sIlGenerator = setMethodBuilder.GetILGenerator();
					// The delegate is set whenever isMutable is true, so it is never null here.
					changeValueMethodCode(sIlGenerator, propertyName, fieldBuilder);
					propertyBuilder.SetSetMethod(setMethodBuilder);
				}
			}

			// Die Eigenschaftsnamen in der Reihenfolge der Konstruktorparameter
			var constructorArgumentPattern = properties.Select(p => p.Key)
				.ToArray();

			// Wenn wir erben und der Parenttyp einen parameterlosen Konstruktor hat, muss dieser vom generierten Konstruktor aufgerufen werden
			var emptyParentConstructor = parent?.GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)
				.Where(c => !c.GetParameters().Any())
				.FirstOrDefault();

			// Konstruktor erzeugen
			if (emptyParentConstructor != null)
			{
				// Wir vererben und der Parenttyp hat einen parameterlosen Konstruktor
				DefineConstructor(typeBuilder, typeParameters, constructorArgumentPattern, fieldBuilders, emptyParentConstructor);

				// Mutable types get an additional parameterless constructor so that they can be
				// created empty and filled through the setters.
				if (isMutable)
				{
					DefineEmptyConstructor(typeBuilder, emptyParentConstructor);
				}
			}
			else
			{
				// We do not inherit, so, setup the constructor and let it call the System.Object-Constructor
				DefineConstructor(typeBuilder, typeParameters, constructorArgumentPattern, fieldBuilders);

				if (isMutable)
				{
					DefineEmptyConstructor(typeBuilder, null);
				}
			}

			// Wertefelder und Eigenschaften wurden erzeugt, jetzt brauchen wir Equals, GetHashCode und ToString

			var fieldPairs = constructorArgumentPattern
				.Zip(fieldBuilders, (propertyName, fieldBuilder) => new KeyValuePair<string, FieldBuilder>(propertyName, fieldBuilder))
				.ToArray();

			FieldBuilder[] equalityFieldBuilders;
			// Equality fields follow the order given by the caller, and this also decides the
			// order of the hash combination.
			if (equalityProperties.Any())
			{
				equalityFieldBuilders = equalityProperties.ToArray().Select(e =>
				{
					var equalFieldPair = fieldPairs.FirstOrDefault(p => p.Key == e);
					// A default pair means the name was not found; the exception below lists the
					// unknown name.
					if (!equalFieldPair.Equals(default(KeyValuePair<string, FieldBuilder>)))
					{
						return equalFieldPair.Value;
					}

					throw new ArgumentException($@"Die Eigenschaft '{e}' ist nicht vorhanden oder kann nicht für einen Vergleich herangezogen werden.");
				}).ToArray();
			}
			else
			{
				// With no equality properties given, all fields take part in Equals and
				// GetHashCode.
				equalityFieldBuilders = fieldBuilders.ToArray();
			}

			DefineEqualsMethod(typeBuilder, equalityFieldBuilders, useBaseEquality);
			DefineGetHashCodeMethod(typeBuilder, equalityFieldBuilders, useBaseEquality);
			DefineToStringMethod(typeBuilder, fieldPairs);

			return typeBuilder.CreateType();
		}
		#endregion

		#endregion

		/// <summary>
		/// Adds an empty backing field to the specified type builder.
		/// </summary>
		/// <param name="typeBuilder">The <see cref="TypeBuilder"/> to add the backing field to.</param>
		/// <param name="propertyName">The name of the property, for which the backing field is created.</param>
		/// <param name="type">The property type of the field.</param>
		/// <param name="isMutable">Legt fest, ob der generierte Typ veränderbar ist.</param>
		/// <returns>Generated FieldBuilder.</returns>
		private static FieldBuilder AddBackingField(TypeBuilder typeBuilder, string propertyName, Type type, bool isMutable)
		{
			var fieldAttributes = FieldAttributes.Private;
			if (!isMutable)
				fieldAttributes |= FieldAttributes.InitOnly;
			// The field is named <Name>i__Field. GetHashCode seeds its hash from these names.
			return typeBuilder.DefineField($"<{propertyName}>i__Field", type, fieldAttributes);
		}

		/// <summary>
		/// Defines a constructor with the specified parameter list.
		/// </summary>
		/// <param name="typeBuilder">The <see cref="TypeBuilder"/> the constructor is defined on.</param>
		/// <param name="typeParameters">The types of the parameters.</param>
		/// <param name="propertyNames">The names of the parameters.</param>
		/// <param name="fieldBuilders">The field definitions the parameters are assigned to.</param>
		/// <param name="baseConstructor">The optional parent constructor that is called as well.</param>
		/// <remarks>This method is supported to receive an optionally provided parent constructor and calls it.
		/// The call is performed after assigning the given parameter values to the fields.</remarks>
		private static void DefineConstructor(TypeBuilder typeBuilder, Type[] typeParameters, ICollection<string> propertyNames, ICollection<FieldBuilder> fieldBuilders, ConstructorInfo baseConstructor = null)
		{
			var constructorBuilder = typeBuilder.DefineConstructor(MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName,
				CallingConventions.Standard | CallingConventions.HasThis,
				typeParameters);

			foreach (var pair in propertyNames.Select((propertyName, index) => new { propertyName, index }))
			{
				// Set up index parameters (thanks to constructorBuilder.DefineParameter)
				constructorBuilder.DefineParameter(pair.index + 1, ParameterAttributes.None, pair.propertyName);
			}

			var ilGenerator = constructorBuilder.GetILGenerator();

			// First we need to call base constructor
			ilGenerator.Emit(OpCodes.Ldarg_0);      // Push "this" onto the stack
			// Call base constructor Object ()
			ilGenerator.Emit(OpCodes.Call, typeof(object).GetConstructors().Single());

			// Then we need to initialize our properties
			foreach (var pair in fieldBuilders.Select((fieldBuilder, index) => new { fieldBuilder, index }))
			{
				ilGenerator.Emit(OpCodes.Ldarg_0);  // Push "this" onto the stack
				// Ldarg_1 to Ldarg_3 are the short forms for the first three arguments. The byte
				// operand of Ldarg_S limits this path to 255 arguments.
				switch (pair.index)
				{
					case 0:
						ilGenerator.Emit(OpCodes.Ldarg_1);  // Push "value<index>" onto the stack
						break;
					case 1:
						ilGenerator.Emit(OpCodes.Ldarg_2);  // Push "value<index>" onto the stack
						break;
					case 2:
						ilGenerator.Emit(OpCodes.Ldarg_3);  // Push "value<index>" onto the stack
						break;
					default:
						// index + 1 skips this. The cast to byte wraps above 254 parameters.
						ilGenerator.Emit(OpCodes.Ldarg_S, (byte)(pair.index + 1));// Push "value<index>" onto the stack
						break;
				}

				// Fields are assigned before the parent constructor runs, so parent constructor
				// code already sees the values.
				ilGenerator.Emit(OpCodes.Stfld, pair.fieldBuilder);  // Sets the "value<index+1>" field.
			}

			// Call the parameterless parent constructor
			if (baseConstructor != null)
			{
				ilGenerator.Emit(OpCodes.Ldarg_0);          // Push "this" onto the stack
				ilGenerator.Emit(OpCodes.Call, baseConstructor); // call parent constructor
			}

			ilGenerator.Emit(OpCodes.Ret);              // Mark end of method
		}

		/// <summary>
		/// Defines a constructor with the specified parameter list.
		/// </summary>
		/// <param name="typeBuilder">The <see cref="TypeBuilder"/> the constructor is defined on.</param>
		/// <param name="baseConstructor">The base constructor whose parameters are taken over and which is called.</param>
		/// <remarks>All parameters are passed on to the base constructor.</remarks>
		private static void DefineConstructor(TypeBuilder typeBuilder, ConstructorInfo baseConstructor)
		{
			if (baseConstructor == null)
				throw new ArgumentNullException(nameof(baseConstructor));

			var constructorBuilder = typeBuilder.DefineConstructor(
				MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName,
				CallingConventions.Standard | CallingConventions.HasThis,
				baseConstructor.GetParameters().Select(p => p.ParameterType).ToArray());

			foreach (var pair in baseConstructor.GetParameters().Select((p, index) => new { p.Name, index }))
			{
				// Set up index parameters (thanks to constructorBuilder.DefineParameter)
				constructorBuilder.DefineParameter(pair.index + 1, ParameterAttributes.None, pair.Name);
			}

			var ilGenerator = constructorBuilder.GetILGenerator();

			// Then we need to push all arguments
			ilGenerator.Emit(OpCodes.Ldarg_0);      // Push "this" onto the stack
			foreach (var pair in baseConstructor.GetParameters().Select((p, index) => new { p.Name, index }))
			{
				// Arguments are pushed in declaration order, so the base constructor receives them
				// unchanged.
				switch (pair.index)
				{
					case 0:
						ilGenerator.Emit(OpCodes.Ldarg_1);  // Push "value<index>" onto the stack
						break;
					case 1:
						ilGenerator.Emit(OpCodes.Ldarg_2);  // Push "value<index>" onto the stack
						break;
					case 2:
						ilGenerator.Emit(OpCodes.Ldarg_3);  // Push "value<index>" onto the stack
						break;
					default:
						ilGenerator.Emit(OpCodes.Ldarg_S, (byte)(pair.index + 1));// Push "value<index>" onto the stack
						break;
				}
			}

			// Call base constructor
			ilGenerator.Emit(OpCodes.Call, baseConstructor);

			ilGenerator.Emit(OpCodes.Ret);              // Mark end of method
		}

		/// <summary>
		/// Defines a constructor with a parameterless base constructor.
		/// </summary>
		/// <param name="typeBuilder">The <see cref="TypeBuilder"/> the constructor is defined on.</param>
		/// <param name="baseConstructor">The optional parent constructor that is called as well.</param>
		/// <remarks>This method is supported to receive an optionally provided parent constructor and calls it
		/// after the constructor of <see cref="object"/>.</remarks>
		private static void DefineEmptyConstructor(TypeBuilder typeBuilder, ConstructorInfo baseConstructor = null)
		{
			// No parameters given - ctor()
			var constructorBuilder = typeBuilder.DefineConstructor(
				MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName,
				CallingConventions.Standard | CallingConventions.HasThis,
				Type.EmptyTypes);

			var ilGenerator = constructorBuilder.GetILGenerator();

			ilGenerator.Emit(OpCodes.Ldarg_0); // this
			ilGenerator.Emit(OpCodes.Call, typeof(object).GetConstructors().Single()); // System.Object()

			// check whether base type has an empty constructor...
			// ... call it own empty constructor to initialize base stuff first
			if (baseConstructor != null && baseConstructor.DeclaringType != typeof(object))
			{
				ilGenerator.Emit(OpCodes.Ldarg_0); // this
				ilGenerator.Emit(OpCodes.Call, baseConstructor); // base()
			}

			// return
			ilGenerator.Emit(OpCodes.Ret); // return
		}

		private static void DefineEqualsMethod(TypeBuilder typeBuilder, ICollection<FieldBuilder> fields, bool baseEquals)
		{
			var methodBuilder = typeBuilder.DefineMethod("Equals", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig,
				typeof(bool),
				new[] { typeof(object) });

			var ilGenerator = methodBuilder.GetILGenerator();
			ilGenerator.DeclareLocal(typeBuilder); // local-0, other instance
			ilGenerator.DeclareLocal(typeof(bool)); // local-1, result

			var ifBlockBegin = ilGenerator.DefineLabel();
			var endIfAndEnd = ilGenerator.DefineLabel();
			var lblReturnValue = ilGenerator.DefineLabel();

			// Short branches only reach a limited distance, so the first comparisons of larger types use long branches
			int normalBranchingJumpThreshold = Math.Max(fields.Count - 5, 0);

			if (baseEquals)
			{
				// With base equality the base Equals must succeed first; if it is false the method
				// returns false without looking at the fields.
				var fieldValueEqualsMeth = typeBuilder.BaseType.GetMethod("Equals", new[] { typeof(object) });
				// The lookup is repeated on the declaring type when the method was found only
				// through inheritance.
				if (fieldValueEqualsMeth.DeclaringType.FullName != fieldValueEqualsMeth.ReflectedType.FullName)
				{
					fieldValueEqualsMeth = fieldValueEqualsMeth.DeclaringType.GetMethod("Equals", new[] { typeof(object) });
				}

				ilGenerator.Emit(OpCodes.Ldarg_0);          // load "this"
				ilGenerator.Emit(OpCodes.Ldarg_1);          // load "other"

				ilGenerator.EmitCall(OpCodes.Call, fieldValueEqualsMeth, null);

				if (fields.Count < 5)
				{
					ilGenerator.Emit(OpCodes.Brfalse_S, ifBlockBegin);
				}
				else
				{
					ilGenerator.Emit(OpCodes.Brfalse, ifBlockBegin);
				}
			}

			ilGenerator.Emit(OpCodes.Ldarg_1);          // load "other"
			// Isinst returns null for null or for other types. The first Brfalse in the loop then
			// returns false.
			ilGenerator.Emit(OpCodes.Isinst, typeBuilder); // Check against the dynamically created type for inequality
			ilGenerator.Emit(OpCodes.Stloc_0);          // store into local-0

			// compare values from field by instance equality
			ilGenerator.Emit(OpCodes.Ldloc_0);          // load local-0

			// The value on the stack before each Brfalse is the instance cast on the first pass
			// and the result of the previous comparison afterwards. So the first check fails for
			// null or a foreign type, and later ones stop at the first unequal field.
			int i = 0;
			foreach (var field in fields)
			{
				var eqCompType = typeof(EqualityComparer<>);

				var eqCompTypeEquals = eqCompType.GetMethods().Single(m => m.Name == "Equals" && m.GetParameters().Length == 2);
				var eqCompTypeDefaultGetter = eqCompType.GetProperty("Default", BindingFlags.Static | BindingFlags.Public).GetGetMethod();
				// EqualityComparer<T>.Default over the generic field type compares values without
				// boxing and handles null on both sides.
				var eqCompTypeInstance = eqCompType.MakeGenericType(field.FieldType);

				var eqCompTypeEqualsMethod = TypeBuilder.GetMethod(eqCompTypeInstance, eqCompTypeEquals);
				var eqCompTypeDefaultGetterMethod = TypeBuilder.GetMethod(eqCompTypeInstance, eqCompTypeDefaultGetter);

				if (i >= normalBranchingJumpThreshold)
					ilGenerator.Emit(OpCodes.Brfalse_S, ifBlockBegin);
				else
					ilGenerator.Emit(OpCodes.Brfalse, ifBlockBegin);
				ilGenerator.EmitCall(OpCodes.Call, eqCompTypeDefaultGetterMethod, null); // EqualityComparer<T>.Default
				ilGenerator.Emit(OpCodes.Ldarg_0);          // load "this"
				ilGenerator.Emit(OpCodes.Ldfld, field);
				ilGenerator.Emit(OpCodes.Ldloc_0);          // load local-0 (created type instance)
				ilGenerator.Emit(OpCodes.Ldfld, field);     // load corresponding field from created type instance

				// call the comparer instance to compare values from field
				ilGenerator.EmitCall(OpCodes.Callvirt, eqCompTypeEqualsMethod, null);
				i++;
			}

			// After the last field the result of its Equals is still on the stack and becomes the
			// return value.
			ilGenerator.Emit(OpCodes.Br_S, endIfAndEnd);   // End label

			// The failure path replaces the dropped value with false, so both paths reach the next
			// label with one bool on the stack.
			ilGenerator.MarkLabel(ifBlockBegin);
			ilGenerator.Emit(OpCodes.Ldc_I4_0);            // load [integer] 0 (false)

			// Declare return label and return!
			ilGenerator.MarkLabel(endIfAndEnd);
			ilGenerator.Emit(OpCodes.Nop);                      // [No-Operation]
			ilGenerator.Emit(OpCodes.Stloc_1);                  // store [Boolean] comparison result

			ilGenerator.Emit(OpCodes.Br_S, lblReturnValue); // return
			ilGenerator.MarkLabel(lblReturnValue);
			ilGenerator.Emit(OpCodes.Ldloc_1);                  // load local-1
			ilGenerator.Emit(OpCodes.Ret);                      // return

			typeBuilder.DefineMethodOverride(methodBuilder, typeof(object).GetMethod("Equals", new[] { typeof(object) }));
		}

		private static void DefineGetHashCodeMethod(TypeBuilder typeBuilder, IEnumerable<FieldBuilder> fields, bool baseGetHashCode)
		{
			var methodBuilder = typeBuilder.DefineMethod("GetHashCode", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig,
				typeof(int),
				Type.EmptyTypes);

			var ilGenerator = methodBuilder.GetILGenerator();

			ilGenerator.DeclareLocal(typeof(int)); // local-0, hash value
			ilGenerator.DeclareLocal(typeof(int)); // local-1, result

			// Initialize new int with a hash of the field names
			int hash = 0;
			// The seed depends only on field names and is computed while the type is built. Types
			// with equal values but different property names therefore usually hash differently.
			foreach (var field in fields)
			{
				// C# is unchecked by default, so the multiplication wraps around on overflow. Each
				// step computes hash = hash * -1521134295 + nameHash, starting from 0.
				hash = hash * -1521134295 + field.Name.GetHashCode();
			}

			ilGenerator.Emit(OpCodes.Ldc_I4, hash);      // push (hashcode-int) onto the stack
			ilGenerator.Emit(OpCodes.Stloc_0);           // store into local-0

			if (baseGetHashCode)
			{
				// The base hash is mixed in the same way as a field hash, right after the seed.
				var baseGetHashCodeMeth = typeBuilder.BaseType.GetMethod("GetHashCode", Type.EmptyTypes);
				if (baseGetHashCodeMeth.DeclaringType.FullName != baseGetHashCodeMeth.ReflectedType.FullName)
				{
					baseGetHashCodeMeth = baseGetHashCodeMeth.DeclaringType.GetMethod("GetHashCode", Type.EmptyTypes);
				}

				ilGenerator.Emit(OpCodes.Ldc_I4, -1521134295); // Push [Int] -1521134295
				ilGenerator.Emit(OpCodes.Ldloc_0);
				ilGenerator.Emit(OpCodes.Mul);                 // Push [Int] "haseKey" * [Int] -1521134295
				ilGenerator.Emit(OpCodes.Ldarg_0);             // Push [This] instance onto the stack
				ilGenerator.EmitCall(OpCodes.Call, baseGetHashCodeMeth, null);   // Push [Int] base..GetHashCode()
				ilGenerator.Emit(OpCodes.Add);                 // Push ([Int] "hashKey" * [Int] -1521134295) + base..GetHashCode()
				ilGenerator.Emit(OpCodes.Stloc_0);             // store into local-0
			}

			foreach (FieldBuilder field in fields)
			{
				// Get generated field

				var eqCompType = typeof(EqualityComparer<>);

				var eqCompTypeDefaultGetter = eqCompType.GetProperty("Default", BindingFlags.Static | BindingFlags.Public).GetGetMethod();
				var eqCompTypeGetHashCode = eqCompType.GetMethods().Single(m => m.Name == "GetHashCode" && m.GetParameters().Length == 1);

				var eqCompTypeInstance = eqCompType.MakeGenericType(field.FieldType);

				var eqCompTypeDefaultGetterMethod = TypeBuilder.GetMethod(eqCompTypeInstance, eqCompTypeDefaultGetter);
				var eqCompTypeGetHashCodeMethod = TypeBuilder.GetMethod(eqCompTypeInstance, eqCompTypeGetHashCode);

				// For each field the rule is hash = hash * -1521134295 + comparerHash(field), with
				// wrap-around on overflow. A null field adds the comparer's value for null.
				ilGenerator.Emit(OpCodes.Ldc_I4, -1521134295); // Push [Int] -1521134295
				ilGenerator.Emit(OpCodes.Ldloc_0);
				ilGenerator.Emit(OpCodes.Mul);                 // Push [Int] "haseKey" * [Int] -1521134295
				ilGenerator.EmitCall(OpCodes.Call, eqCompTypeDefaultGetterMethod, null); // [Object]EqualityComparer<T>.Default
				ilGenerator.Emit(OpCodes.Ldarg_0);             // Push [This] instance onto the stack
				ilGenerator.Emit(OpCodes.Ldfld, field);        // Push instance field onto the stack

				// call comparer to get the hashcode of the field value
				ilGenerator.EmitCall(OpCodes.Callvirt, eqCompTypeGetHashCodeMethod, null);

				// Push hash value
				ilGenerator.Emit(OpCodes.Add);                 // Push ([Int] "hashKey" * [Int] -1521134295) + field hash
				ilGenerator.Emit(OpCodes.Stloc_0);             // store into local-0
			}

			// Push hash value
			ilGenerator.Emit(OpCodes.Ldloc_0);                  // load local-0
			ilGenerator.Emit(OpCodes.Stloc_1);                  // store into local-1
			ilGenerator.Emit(OpCodes.Ldloc_1);                  // load local-1
			ilGenerator.Emit(OpCodes.Ret);                      // return

			typeBuilder.DefineMethodOverride(methodBuilder, typeof(object).GetMethod("GetHashCode"));
		}

		private static void DefineToStringMethod(TypeBuilder typeBuilder, IEnumerable<KeyValuePair<string, FieldBuilder>> fieldPairs)
		{
			var methodBuilder = typeBuilder.DefineMethod("ToString",
				MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig,
				typeof(string),
				Type.EmptyTypes);

			var ilGenerator = methodBuilder.GetILGenerator();

			ilGenerator.DeclareLocal(typeof(StringBuilder)); // local-0, new StringBuilder..ctor()
			ilGenerator.DeclareLocal(typeof(string)); // local-1, result

			// Create new StringBuilder..ctor()
			ilGenerator.Emit(OpCodes.Newobj, typeof(StringBuilder).GetConstructor(Type.EmptyTypes)); // push the string builder on the stack
			ilGenerator.Emit(OpCodes.Stloc_0);             // store into local-0

			var appendStringMethod = typeof(StringBuilder).GetMethod("Append", new[] { typeof(string) });
			var appendObjectMethod = typeof(StringBuilder).GetMethod("Append", new[] { typeof(object) });

			bool isFirst = true;
			// The text is { A = 1, B = x }. The literal parts are fixed while the type is built,
			// and only the values are appended at runtime.
			foreach (var fieldPair in fieldPairs)
			{
				string propertyName = fieldPair.Key;
				var field = fieldPair.Value;
				var stringBuilder = new StringBuilder();

				// Write all properties into extern stringbuilder [local-0]
				if (isFirst)
				{
					stringBuilder.Append("{ ");
					isFirst = false;
				}
				else
				{
					stringBuilder.Append(", ");
				}
				stringBuilder.Append(propertyName);
				stringBuilder.Append(" = ");

				// Append initial text
				ilGenerator.Emit(OpCodes.Ldloc_0);     // push the string builder on the stack
				ilGenerator.Emit(OpCodes.Ldstr, stringBuilder.ToString());           	 // push constant string
				// Call StringBuilder.Append(string)
				ilGenerator.Emit(OpCodes.Callvirt, appendStringMethod);
				ilGenerator.Emit(OpCodes.Pop);         // discard return value

				// Append value
				ilGenerator.Emit(OpCodes.Ldloc_0);     // push the string builder on the stack
				// Push "this" onto the stack
				ilGenerator.Emit(OpCodes.Ldarg_0);
				// Load field
				ilGenerator.Emit(OpCodes.Ldfld, field);

				// Call StringBuilder.Append(object)
				ilGenerator.Emit(OpCodes.Box, field.FieldType);
				ilGenerator.Emit(OpCodes.Callvirt, appendObjectMethod);
				ilGenerator.Emit(OpCodes.Pop);                  // discard return value
			}

			// Primitv StringBuilder.Append(" }").ToString()

			ilGenerator.Emit(OpCodes.Ldloc_0);     // push the string builder on the stack
			ilGenerator.Emit(OpCodes.Ldstr, " }");             // Append closing brace
			ilGenerator.Emit(OpCodes.Callvirt, appendStringMethod);
			ilGenerator.Emit(OpCodes.Pop);         // discard return value

			// Convert the built string to the override method return value
			ilGenerator.Emit(OpCodes.Ldloc_0);                          // Push StringBuilder instance
			// A virtual call on object.ToString dispatches to StringBuilder.ToString.
			ilGenerator.Emit(OpCodes.Callvirt, typeof(object).GetMethod("ToString")); // Push String (out argument [method return value])
			ilGenerator.Emit(OpCodes.Stloc_1);                          //  Pop String (out argument)

			// End and return
			ilGenerator.Emit(OpCodes.Ldloc_1);                   // push return local #1
			ilGenerator.Emit(OpCodes.Ret);                       // return

			typeBuilder.DefineMethodOverride(methodBuilder, typeof(object).GetMethod("ToString"));
		}

		private static void AddINotifyPropertyChanged(TypeBuilder typeBuilder, out FieldInfo propertyChangedField)
		{
			typeBuilder.AddInterfaceImplementation(typeof(INotifyPropertyChanged));

			var eventBuilder = typeBuilder.DefineEvent("PropertyChanged", EventAttributes.None, typeof(PropertyChangedEventHandler));

			// Provides a private field that will store the PropertyChanged-Handler then (should be null)
			propertyChangedField = typeBuilder.DefineField("PropertyChanged", typeof(PropertyChangedEventHandler), FieldAttributes.Private);

			// Provides a 'add' and a 'remove' method to be set as add- and remove-groups for the Handler
			var ilGenerator1 = typeBuilder.DefineMethod("add_PropertyChanged", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.VtableLayoutMask | MethodAttributes.SpecialName, CallingConventions.Standard | CallingConventions.HasThis, null, new[] { typeof(PropertyChangedEventHandler) })
				.GetILGenerator();

			Label lblIfCondition = ilGenerator1.DefineLabel();
			ilGenerator1.DeclareLocal(typeof(PropertyChangedEventHandler)); // local-0, PropertyChangedEvent
			ilGenerator1.DeclareLocal(typeof(PropertyChangedEventHandler)); // local-1, PropertyChangedEventHandler-Delegate
			ilGenerator1.DeclareLocal(typeof(PropertyChangedEventHandler)); // local-2, PropertyChangedEventHandler-Delegate

			object nullObj = null;

			// The generic CompareExchange closed over the handler type allows an atomic swap of
			// the delegate field.
			MethodInfo compareExchangeMethod = AssemblyUtils.GetGenericMethod(() => Interlocked.CompareExchange<object>(ref nullObj, null, null),
						typeof(PropertyChangedEventHandler));

			ilGenerator1.Emit(OpCodes.Ldarg_0);     // push "this" onto the stack
			ilGenerator1.Emit(OpCodes.Ldfld, propertyChangedField); // get current property change event handler backing field
			ilGenerator1.Emit(OpCodes.Stloc_0);         // store into local-0

			// Lock-free add loop: combine with the snapshot, swap only if the field still holds
			// the snapshot, and otherwise retry with the new value.
			ilGenerator1.MarkLabel(lblIfCondition); // label for while-do loop

			ilGenerator1.Emit(OpCodes.Ldloc_0);         // load local-0
			ilGenerator1.Emit(OpCodes.Stloc_1);         // store into local-1
			ilGenerator1.Emit(OpCodes.Ldloc_1);         // load local-1, EventDelegate

			ilGenerator1.Emit(OpCodes.Ldarg_1);         // load parameter (eventHandler := PropertyChangedEvent)
			ilGenerator1.Emit(OpCodes.Call, typeof(Delegate).GetMethod("Combine", new[] { typeof(Delegate), typeof(Delegate) })); // Call(Concatenate [event] and backing-field [event-handler])

			ilGenerator1.Emit(OpCodes.Castclass, typeof(PropertyChangedEventHandler));   // Type cast to PropertyChangedEventHandler

			ilGenerator1.Emit(OpCodes.Stloc_2);         // store into local-2
			ilGenerator1.Emit(OpCodes.Ldarg_0);         // load "this"
			ilGenerator1.Emit(OpCodes.Ldflda, propertyChangedField); // load address of backing-field (instance value)
			ilGenerator1.Emit(OpCodes.Ldloc_2);         // load local-2 (delegate instance)
			ilGenerator1.Emit(OpCodes.Ldloc_1);         // load local-1
			ilGenerator1.Emit(OpCodes.Call, compareExchangeMethod); // exchange backing-field with local-2 if it still equals local-1

			ilGenerator1.Emit(OpCodes.Stloc_0);         // store output value in local-0
			ilGenerator1.Emit(OpCodes.Ldloc_0);         // load local-0, objpropertyChangedField
			ilGenerator1.Emit(OpCodes.Ldloc_1);         // load local-1, delegate (eventHandler := PropertyChangedEvent)

			// Compare (E) == (E+t)?
			ilGenerator1.Emit(OpCodes.Bne_Un_S, lblIfCondition);   // jump to start of while-loop if val-1 != val-2

			ilGenerator1.Emit(OpCodes.Ret);             // return

			var ilGenerator2 = typeBuilder.DefineMethod("remove_PropertyChanged", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.VtableLayoutMask | MethodAttributes.SpecialName, CallingConventions.Standard | CallingConventions.HasThis, null, new[] { typeof(PropertyChangedEventHandler) })
				.GetILGenerator();

			// remove uses the same retry loop as add, with Delegate.Remove in place of Combine.
			lblIfCondition = ilGenerator2.DefineLabel();
			ilGenerator2.DeclareLocal(typeof(PropertyChangedEventHandler)); // local-0
			ilGenerator2.DeclareLocal(typeof(PropertyChangedEventHandler)); // local-1
			ilGenerator2.DeclareLocal(typeof(PropertyChangedEventHandler)); // local-2

			ilGenerator2.Emit(OpCodes.Ldarg_0);         // push "this" onto the stack
			ilGenerator2.Emit(OpCodes.Ldfld, propertyChangedField); // get current property change event handler backing field
			ilGenerator2.Emit(OpCodes.Stloc_0);         // store into local-0

			ilGenerator2.MarkLabel(lblIfCondition); // label for while-do loop

			ilGenerator2.Emit(OpCodes.Ldloc_0);         // load local-0
			ilGenerator2.Emit(OpCodes.Stloc_1);         // store into local-1
			ilGenerator2.Emit(OpCodes.Ldloc_1);         // load local-1, EventDelegate
			ilGenerator2.Emit(OpCodes.Ldarg_1);         // load delegate
			ilGenerator2.Emit(OpCodes.Call,
				typeof(Delegate).GetMethod("Remove", new[] { typeof(Delegate), typeof(Delegate) }));
			ilGenerator2.Emit(OpCodes.Castclass, typeof(PropertyChangedEventHandler));
			ilGenerator2.Emit(OpCodes.Stloc_2);         // store into local-2
			ilGenerator2.Emit(OpCodes.Ldarg_0);         // load "this"
			ilGenerator2.Emit(OpCodes.Ldflda, propertyChangedField);
			ilGenerator2.Emit(OpCodes.Ldloc_2);         // load local-2
			ilGenerator2.Emit(OpCodes.Ldloc_1);         // load local-1
			ilGenerator2.Emit(OpCodes.Call, compareExchangeMethod);
			ilGenerator2.Emit(OpCodes.Stloc_0);         // store output value in local-0
			ilGenerator2.Emit(OpCodes.Ldloc_0);         // load local-0
			ilGenerator2.Emit(OpCodes.Ldloc_1);         // load local-1

			// Here, too (see above)
			ilGenerator2.Emit(OpCodes.Bne_Un_S, lblIfCondition);
			ilGenerator2.Emit(OpCodes.Ret);             // return
		}

		private static void AddChangeValueWithPropertyChangedCode(ILGenerator generator, string propertyName, FieldInfo backingField, FieldInfo propertyChangedField)
		{
			var conditionsMet = generator.DefineLabel();
			var conditionsNotMet = generator.DefineLabel();

			generator.Emit(OpCodes.Ldarg_0);                    // load "this"
			generator.Emit(OpCodes.Ldarg_1);                    // load "value"
			// The value is stored unconditionally, so the event is raised even when the new value
			// equals the old one.
			generator.Emit(OpCodes.Stfld, backingField);        // store value into property field

			generator.Emit(OpCodes.Ldarg_0);                    // load "this"
			generator.Emit(OpCodes.Ldfld,
				propertyChangedField);          // load the eventHandler field

			// The handler is read once and duplicated, so a handler removed between the check and
			// the call does not cause a null call.
			generator.Emit(OpCodes.Dup);                        // duplicate
			generator.Emit(OpCodes.Brtrue_S, conditionsMet);
			generator.Emit(OpCodes.Pop);                        // discard top value on stack
			generator.Emit(OpCodes.Br_S, conditionsNotMet);

			generator.MarkLabel(conditionsMet);
			generator.Emit(OpCodes.Ldarg_0);                    // load "this"
			generator.Emit(OpCodes.Ldstr, propertyName);        // load constant string
			generator.Emit(OpCodes.Newobj,
				typeof(PropertyChangedEventArgs).GetConstructor(new[] { typeof(string) }));
			generator.Emit(OpCodes.Callvirt,
				typeof(PropertyChangedEventHandler).GetMethod("Invoke"));

			generator.MarkLabel(conditionsNotMet);

			generator.Emit(OpCodes.Ret);                        // return
		}

		private static void AddChangeValueWithPropertyChangedMethodCode(ILGenerator generator, string propertyName, FieldInfo backingField, MethodInfo propertyChangedMethod)
		{
			generator.Emit(OpCodes.Ldarg_0);                    // load "this"
			generator.Emit(OpCodes.Ldarg_1);                    // load "value"
			generator.Emit(OpCodes.Stfld, backingField);        // store value into property field

			generator.Emit(OpCodes.Ldarg_0);                    // load "this"
			generator.Emit(OpCodes.Ldstr, propertyName);        // load constant string

			// The base method is called with the property name after the field has been written,
			// so handlers see the new value.
			generator.Emit(OpCodes.Callvirt, propertyChangedMethod);

			generator.Emit(OpCodes.Ret);                        // return
		}

		private static void CheckInterfaces(IEnumerable<Type> interfaces, bool isMutable)
		{
			foreach (var i in interfaces)
			{
				if (!i.IsInterface)
				{
					throw new ArgumentException($@"Der Typ '{i.Name}' ist keine Schnittstelle.");
				}

				// Only accessor methods are allowed, because the generated type provides nothing
				// except property accessors.
				if (i.GetMethods().Any(m => !m.Name.StartsWith("get_") && !m.Name.StartsWith("set_")))
				{
					throw new ArgumentException(
						$@"Der Typ '{i.Name}' enthält Methoden. Diese können nicht von anonymen Typen implementiert werden.");
				}

				if (!isMutable)
				{
					// Immutable types have no setters, so an interface property with a setter
					// could not be implemented.
					if (i.GetProperties().Any(p => p.SetMethod != null))
					{
						throw new ArgumentException(
							$@"Der Typ '{i.Name}' enthält Eigenschaften, die einen Setter deklarieren, der anonyme Typ ist jedoch nicht als veränderbar markiert.");
					}
				}
			}

			// A property name declared with different types in several interfaces cannot be served
			// by one property.
			var differences = interfaces
				.SelectMany(i => i.GetProperties())
				.GroupBy(p => p.Name)
				.Where(g => g.Select(p => p.PropertyType).Distinct().Count() > 1)
				.Select(g => g.Key);

			if (differences.Any())
			{
				throw new ArgumentException(
					$@"Mindestens eine Eigenschaft wird von mehreren Schnittstellen mit unterschiedlichen Typen implementiert.{Environment.NewLine}Betroffene Eigenschaften: {string.Join(", ", differences)}");
			}
		}

		#region Convert

		internal static CustomAttributeBuilder GetCustomAttributeBuilder(CustomAttributeData attribute)
		{
			object[] constructorParameterValues = attribute.ConstructorArguments.Select(a => a.Value).ToArray();
			// Named arguments are split into properties and fields, because CustomAttributeBuilder
			// takes them as separate arrays. A member set twice makes ToDictionary throw.
			var properties = attribute.NamedArguments
				.Where(a => !a.IsField)
				.ToDictionary(a => (PropertyInfo)a.MemberInfo, a => a.TypedValue.Value);
			var fields = attribute.NamedArguments
				.Where(a => a.IsField)
				.ToDictionary(a => (FieldInfo)a.MemberInfo, a => a.TypedValue.Value);
			return new CustomAttributeBuilder(attribute.Constructor, constructorParameterValues, properties.Keys.ToArray(), properties.Values.ToArray(), fields.Keys.ToArray(), fields.Values.ToArray());
		}
		#endregion
	}
}
