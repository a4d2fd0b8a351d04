/*
 * Describes a property by its name, its type and a list of attribute descriptions, as a value that
 * compares and hashes by content. An attribute description comes either from the reflection data
 * of an existing attribute or from a lambda that constructs one. Both paths reduce it to a
 * constructor, its argument values and named property and field values. Equality and hashing walk
 * these parts in enumeration order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Telrovik.Utils.AnonymousTypes
{
	public struct PropertyDefinition
	{
		/// <summary>
		/// This form sets the attribute list to empty rather than null, so Equals and GetHashCode
		/// can enumerate it.
		/// </summary>
		public PropertyDefinition(string name, Type type)
		{
			Name = name ?? throw new ArgumentNullException("name");
			Type = type ?? throw new ArgumentNullException("type");
			Attributes = new AttributeInfo[0];
		}

		/// <summary>
		/// Chains to the two-argument constructor first, so a null name or type throws before the
		/// attribute list is checked.
		/// </summary>
		public PropertyDefinition(string name, Type type, IEnumerable<AttributeInfo> attributes) : this(name, type)
		{
			Attributes = attributes ?? throw new ArgumentNullException("attributes");
		}

		public string Name { get; }
		public Type Type { get; }
		
		internal IEnumerable<AttributeInfo> Attributes { get; }

		public struct AttributeInfo
		{
			public AttributeInfo(CustomAttributeData attributeData)
			{
				this.Type = attributeData.AttributeType;
				this.Constructor = attributeData.Constructor;
				this.ConstructorArguments = attributeData.ConstructorArguments.Select(a => a.Value).ToArray();
				// Named arguments are split by IsField into a property map and a field map;
				// ToDictionary throws if the same member appears twice.
				this.Properties = attributeData.NamedArguments.Where(a => !a.IsField).ToDictionary(a => (PropertyInfo)a.MemberInfo, a => a.TypedValue.Value);
				this.Fields = attributeData.NamedArguments.Where(a => a.IsField).ToDictionary(a => (FieldInfo)a.MemberInfo, a => a.TypedValue.Value);
			}

			public AttributeInfo(Expression<Func<Attribute>> expression)
			{
				NewExpression constructorCall;
				IDictionary<PropertyInfo, object> properties;

				// An initializer such as new XAttribute(1) { P = 2 } arrives as a
				// MemberInitExpression, and only assignments to properties are kept from it.
				if (expression.Body is MemberInitExpression memberInitExpression)
				{
					constructorCall = memberInitExpression.NewExpression;
					// Each bound value is evaluated by wrapping it in a parameterless lambda,
					// compiling it and invoking it, so the stored value is fixed when this
					// constructor runs.
					properties = memberInitExpression.Bindings
						.OfType<MemberAssignment>()
						.Where(b => b.Member is PropertyInfo)
						.ToDictionary(a => (PropertyInfo)a.Member, a => Expression.Lambda(a.Expression).Compile().DynamicInvoke());
				}
				else if (expression.Body is NewExpression newExpression)
				{
					constructorCall = newExpression;
					properties = new Dictionary<PropertyInfo, object>();
				}
				else
				{
					throw new ArgumentException("Der Ausdruck ruft keinen Konstruktor auf.", nameof(expression));
				}

				// This check runs after the shape test, so a body that is not a constructor call
				// reports that error first.
				if (!AssemblyUtils.Implements<Attribute>(constructorCall.Type))
				{
					throw new ArgumentException("Der Ausdruck gibt keine Instanz eines Typs zurück, der Attribute erweitert.", nameof(expression));
				}

				this.Type = constructorCall.Type;
				this.Constructor = constructorCall.Constructor;
				// Constructor argument expressions are evaluated the same way, in order, to give
				// the positional values.
				this.ConstructorArguments = constructorCall.Arguments.Select(e => Expression.Lambda(e).Compile().DynamicInvoke()).ToArray();
				this.Properties = properties;
				this.Fields = new Dictionary<FieldInfo, object>();
			}

			public Type Type { get; }
			public ConstructorInfo Constructor { get; }
			public IEnumerable<object> ConstructorArguments { get; }
			public IDictionary<PropertyInfo, object> Properties { get; }
			public IDictionary<FieldInfo, object> Fields { get; }

			public override bool Equals(object obj)
			{
				if (!(obj is AttributeInfo))
				{
					return false;
				}

				var attrInfo = (AttributeInfo)obj;
				// The attribute type is not compared on its own, only the constructor. The
				// dictionaries are compared as ordered sequences of key-value pairs.
				return EqualityComparer<ConstructorInfo>.Default.Equals(Constructor, attrInfo.Constructor) &&
					   ConstructorArguments.SequenceEqual(attrInfo.ConstructorArguments) &&
					   Properties.SequenceEqual(attrInfo.Properties) &&
					   Fields.SequenceEqual(attrInfo.Fields);
			}

			public override int GetHashCode()
			{
				var hashCode = 931916908;
				// Each step multiplies by a fixed constant and adds the next part's hash. Overflow
				// wraps in C#'s default unchecked context.
				hashCode = hashCode * -1521134295 + EqualityComparer<ConstructorInfo>.Default.GetHashCode(Constructor);
				// The contents are hashed in enumeration order, as Equals compares them.
				hashCode = ConstructorArguments.Aggregate(hashCode, (h, a) => h * -1521134295 + EqualityComparer<object>.Default.GetHashCode(a));
				hashCode = Properties.Aggregate(hashCode, (h, p) => h * -1521134295 + p.GetHashCode());
				hashCode = Fields.Aggregate(hashCode, (h, f) => h * -1521134295 + f.GetHashCode());
				return hashCode;
			}
		}

		public override bool Equals(object obj)
		{
			if (!(obj is PropertyDefinition))
			{
				return false;
			}

			var pd = (PropertyDefinition)obj;
			// The names must be equal as ordinal strings, and the attributes must match one for
			// one in the same order.
			return Name == pd.Name &&
				   EqualityComparer<Type>.Default.Equals(Type, pd.Type) &&
				   Attributes.SequenceEqual(pd.Attributes);
		}

		public override int GetHashCode()
		{
			var hashCode = -845429914;
			hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Name);
			hashCode = hashCode * -1521134295 + EqualityComparer<Type>.Default.GetHashCode(Type);
			// Folds in each attribute's hash in list order, matching the ordered comparison in
			// Equals.
			hashCode = Attributes.Aggregate(hashCode, (h, a) => h * -1521134295 + a.GetHashCode());
			return hashCode;
		}
	}
}
