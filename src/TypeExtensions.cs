/*
 * Tells whether a type is a built-in integer or floating-point type or decimal, looking through
 * Nullable<T>, so int? counts as numeric.
 */
namespace Telrovik.Utils
{
    using System;
    using System.Collections.Generic;

    public static class TypeExtensions
    {
        private static readonly HashSet<TypeCode> numericTypes = new HashSet<TypeCode>()
        {
            TypeCode.Byte,
            TypeCode.SByte,
            TypeCode.UInt16,
            TypeCode.UInt32,
            TypeCode.UInt64,
            TypeCode.Int16,
            TypeCode.Int32,
            TypeCode.Int64,
            TypeCode.Decimal,
            TypeCode.Double,
            TypeCode.Single,
        };

        public static bool IsNumericType(this Type type)
        {
            Type underlyingType = Nullable.GetUnderlyingType(type);
            if (underlyingType != null)
            {
                return underlyingType.IsNumericType();
            }

            // Type.GetTypeCode gives an enum its underlying type's code, so enums count too; char
            // and bool do not.
            return numericTypes.Contains(Type.GetTypeCode(type));
        }
    }
}
