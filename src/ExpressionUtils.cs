/*
 * Builds member-access expression trees from property names, lifting through nullable value types
 * so that a null intermediate value yields null instead of throwing when the expression runs.
 */
using System;
using System.Linq.Expressions;

namespace Telrovik.Utils
{
    public static class ExpressionUtils
    {
        /// <summary>
        /// Recurses one name at a time: propertyName is accessed on instance, the first of
        /// propertyNames becomes the next step, and GetArgs passes the rest along. When a step is a
        /// nullable value type, the remainder is built on its value and wrapped in a conditional.
        /// Example: for o.Date.Year with Date of type DateTime?, it builds o.Date.HasValue ?
        /// (int?)o.Date.Value.Year : null.
        /// </summary>
        public static Expression Property(this Expression instance, string propertyName, params string[] propertyNames)
        {
            // Returns propertyNames without its first element, which the recursive call consumes.
            string[] GetArgs()
            {
                if (propertyNames.Length < 2)
                    return new string[0];
                var args = new string[propertyNames.Length - 1];
                Array.Copy(propertyNames, 1, args, 0, propertyNames.Length - 1);
                return args;
            }

            Expression res;
            Type type;
            var propExpr = Expression.PropertyOrField(instance, propertyName);
            if (Nullable.GetUnderlyingType(propExpr.Type) != null)
            {
                res = Expression.Property(Expression.PropertyOrField(instance, propertyName), "value");
                if (propertyNames.Length > 0)
                    res = res.Property(propertyNames[0], GetArgs());
                type = typeof(Nullable<>).MakeGenericType(res.Type);
                return Expression.Condition(
                    Expression.Property(Expression.PropertyOrField(instance, propertyName), "HasValue"),
                    Expression.Convert(res, type),
                    Expression.Constant(null, type),
                    type);
            }

            if (propertyNames.Length == 0)
                return propExpr;

            return propExpr.Property(propertyNames[0], GetArgs());
        }

        /// <summary>
        /// A path without dots gives an empty names array, so only a single member access is built.
        /// </summary>
        public static Expression PropertyPath(this Expression param, string path)
        {
            var args = path.Split('.');
            var names = new string[args.Length - 1];
            Array.Copy(args, 1, names, 0, args.Length - 1);
            return Property(param, args[0], names);
        }

        /// <summary>
        /// The null constant is typed as T so that NotEqual compares operands of matching type.
        /// </summary>
        public static BinaryExpression NotNull<T>(this Expression left)
        {
            return Expression.NotEqual(left, Expression.Constant(null, typeof(T)));
        }
    }
}
