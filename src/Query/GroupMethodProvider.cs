/*
 * Rewrites an aggregate expression written against a group parameter so that it reads one chosen
 * member from the rows of a given group expression. Provide hands each call to a fresh Visitor,
 * which holds the group expression, the parameter to replace and the member, and shares no state
 * between calls. A recognised Enumerable call is replaced whole by the matching aggregate over the
 * group, using a selector that reads the member. A use of the group parameter becomes a grouping
 * that keeps the group's key and yields the member's values. Member chains collapse to that
 * member, and other calls raise NotSupportedException.
 */
namespace Telrovik.Utils.Query
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;

    internal class GroupMethodProvider : ExpressionVisitor
    {
        private readonly Expression groupExpression;
        private readonly Expression originalGroupExpression;

        /// <summary>
        /// Only groupExpression is checked for null; with a null originalGroupExpression no
        /// parameter matches, so none is replaced.
        /// </summary>
        public GroupMethodProvider(Expression groupExpression, Expression originalGroupExpression)
        {
            this.groupExpression = groupExpression ?? throw new ArgumentNullException(nameof(groupExpression));
            this.originalGroupExpression = originalGroupExpression;
        }

        public Expression Provide(Expression expression, MemberInfo member)
        {
            return new Visitor(this.groupExpression, this.originalGroupExpression, member).Visit(expression);
        }

        private class Visitor : ExpressionVisitor
        {
            /// <summary>
            /// Keeps the selector overloads of Enumerable.Sum; GetSum and GetCount pick one by
            /// result type with Single, which throws InvalidOperationException when none returns
            /// that type, such as for a string member.
            /// </summary>
            private static readonly MethodInfo[] sumMethods = typeof(Enumerable).GetMethods()
                                                                                 .Where(m => m.Name == nameof(Enumerable.Sum) && m.GetParameters().Length == 2)
                                                                                 .ToArray();

            /// <summary>
            /// Each lambda here is only inspected, never run: its body names the overload, which is
            /// later closed over the group's row type with MakeGenericMethod.
            /// </summary>
            private static readonly MethodInfo allMethod = ((Expression<Action>)(() => Enumerable.All(default(IEnumerable<bool>), default(Func<bool, bool>)))).GetGenericMethod();

            private static readonly MethodInfo anyMethod = ((Expression<Action>)(() => Enumerable.Any(default(IEnumerable<bool>), default(Func<bool, bool>)))).GetGenericMethod();

            private static readonly MethodInfo firstOrDefaultMethod = ((Expression<Action>)(() => Enumerable.FirstOrDefault(default(IEnumerable<object>)))).GetGenericMethod();

            private static readonly MethodInfo selectManyMethod = ((Expression<Action>)(() => Enumerable.SelectMany(default(IEnumerable<object>), (Func<object, IEnumerable<object>>)(x => new object[0])))).GetGenericMethod();

            private static readonly MethodInfo selectMethod = ((Expression<Action>)(() => Enumerable.Select(default(IEnumerable<object>), (Func<object, object>)(x => x)))).GetGenericMethod();

            private readonly Expression groupExpression;
            private readonly Expression originalGroupExpression;
            private readonly Type groupCollectionType;
            private readonly MemberInfo member;

            public Visitor(Expression groupExpression, Expression originalGroupExpression, MemberInfo member)
            {
                this.groupExpression = groupExpression ?? throw new ArgumentNullException(nameof(groupExpression));
                this.originalGroupExpression = originalGroupExpression;
                // The group type must be generic with at least two type arguments: the second is
                // the row type, and the first is the key type used in VisitParameter; anything
                // else throws here.
                this.groupCollectionType = groupExpression.Type.GenericTypeArguments[1];
                this.member = member ?? throw new ArgumentNullException(nameof(member));
            }

            /// <summary>
            /// The call's own arguments are never visited, so the result depends only on the method
            /// name: a lambda passed to Sum or Any is dropped and replaced by one reading the
            /// member.
            /// </summary>
            protected override Expression VisitMethodCall(MethodCallExpression node)
            {
                if (node.Method.DeclaringType != typeof(System.Linq.Enumerable))
                {
                    throw new NotSupportedException();
                }

                var pe = Expression.Parameter(this.member.DeclaringType);
                var inner = Expression.Lambda(Expression.PropertyOrField(pe, this.member.Name), pe);
                switch (node.Method.Name)
                {
                    case nameof(System.Linq.Enumerable.Sum):
                        return this.GetSum(node.Method.ReturnType, inner);
                    case nameof(System.Linq.Enumerable.All):
                        return this.GetAll(inner);
                    case nameof(System.Linq.Enumerable.Any):
                    case nameof(System.Linq.Enumerable.Contains):
                        return this.GetAny(inner);
                    case nameof(System.Linq.Enumerable.Count):
                        // Count is turned into a sum of the member over the group, in the member's
                        // own type, such as long.
                        return this.GetCount(inner);
                    // Only the parameterless FirstOrDefault is handled; the predicate overload
                    // falls to the default branch and throws. The member of the first row is read.
                    case nameof(System.Linq.Enumerable.FirstOrDefault) when node.Method.GetParameters().Length == 1:
                        return Expression.PropertyOrField(Expression.Call(firstOrDefaultMethod.MakeGenericMethod(this.groupCollectionType), this.groupExpression), this.member.Name);
                    default:
                        throw new NotSupportedException();
                }
            }

            /// <summary>
            /// Traced cases: a decimal? member under a decimal Sum unwraps to decimal, so the
            /// decimal overload is kept and the selector is rewritten below. An int member unwraps
            /// to null, which never equals the sum type, so sumType becomes int. An int? member
            /// gives int?, whose overload skips null rows.
            /// </summary>
            private MethodCallExpression GetSum(Type sumType, Expression inner)
            {
                // A member wider than the sum, such as long for an int sum, is summed in its own
                // type.
                if (Nullable.GetUnderlyingType(((LambdaExpression)inner).ReturnType) != sumType)
                {
                    sumType = ((LambdaExpression)inner).ReturnType;
                }

                var method = sumMethods.Single(m => m.ReturnType == sumType).MakeGenericMethod(this.groupCollectionType);
                // Reached only when the member is the nullable form of the sum type; the HasValue
                // test turns null rows into default(sumType), which is zero, so the selector fits
                // the non-nullable overload picked above.
                if (inner is LambdaExpression lambdaExpression && Nullable.GetUnderlyingType(lambdaExpression.ReturnType) == sumType)
                {
                    Expression body = lambdaExpression.Body;
                    inner = Expression.Lambda(
                        Expression.Condition(Expression.IsTrue(Expression.PropertyOrField(body, nameof(Nullable<int>.HasValue))),
                                             Expression.PropertyOrField(body, nameof(Nullable<int>.Value)),
                                             Expression.Default(sumType)),
                                             lambdaExpression.Parameters);
                }

                return Expression.Call(method, this.groupExpression, inner);
            }

            /// <summary>
            /// The member must be bool, since All and Any take a Func of row to bool;
            /// Expression.Call rejects any other selector with ArgumentException.
            /// </summary>
            private MethodCallExpression GetAll(Expression inner)
            {
                return Expression.Call(allMethod.MakeGenericMethod(this.groupCollectionType), this.groupExpression, inner);
            }

            /// <summary>
            /// Contains lands here too, so the value it searched for is not used; the result is
            /// whether any row's member is true.
            /// </summary>
            private MethodCallExpression GetAny(Expression inner)
            {
                return Expression.Call(anyMethod.MakeGenericMethod(this.groupCollectionType), this.groupExpression, inner);
            }

            private MethodCallExpression GetCount(Expression inner)
            {
                var method = sumMethods.Single(m => m.ReturnType == ((LambdaExpression)inner).ReturnType).MakeGenericMethod(this.groupCollectionType);
                return Expression.Call(method, this.groupExpression, inner);
            }

            /// <summary>
            /// For a chain such as g.A.B the loop walks down to the root g and visits it, then
            /// reads the member by name from the result, so every intermediate name is discarded.
            /// Expression.Property requires a property here, not a field.
            /// </summary>
            protected override Expression VisitMember(MemberExpression node)
            {
                while (node.Expression is MemberExpression)
                {
                    node = (MemberExpression)node.Expression;
                }

                return Expression.Property(this.Visit(node.Expression), this.member.Name);
            }

            /// <summary>
            /// When the rewritten operand already has the Convert's target type, such as a cast to
            /// long around a value that is now long, the cast is dropped; otherwise the base
            /// visitor rebuilds the node around a freshly visited operand.
            /// </summary>
            protected override Expression VisitUnary(UnaryExpression node)
            {
                if (node.NodeType == ExpressionType.Convert)
                {
                    Expression operand = this.Visit(node.Operand);
                    if (operand.Type == node.Type)
                    {
                        return operand;
                    }
                }

                return base.VisitUnary(node);
            }

            /// <summary>
            /// Matching is by reference to the constructor's parameter. The result is new
            /// FakeGrouping(group.Key, values), where values is group.Select(r =&gt; r.Member), or
            /// group.SelectMany(r =&gt; r.Member) when the member is a sequence, so code that
            /// enumerated the group now sees member values under the same key.
            /// </summary>
            protected override Expression VisitParameter(ParameterExpression node)
            {
                if (node == this.originalGroupExpression)
                {
                    var pe = Expression.Parameter(this.groupCollectionType);
                    Expression accessExpression = Expression.Property(pe, this.member.Name);
                    // A member that holds the group as object or as a plain sequence holds each
                    // source's rows; it is read as a sequence of them, so the rows are flattened.
                    var rowsType = typeof(IEnumerable<>).MakeGenericType(this.originalGroupExpression.Type.GenericTypeArguments[1]);
                    if (accessExpression.Type.IsAssignableFrom(rowsType))
                    {
                        accessExpression = Expression.Convert(accessExpression, rowsType);
                    }

                    var selector = Expression.Lambda(accessExpression, pe);
                    var type = accessExpression.Type;
                    if (type.ImplementsGenericInterface(typeof(IEnumerable<>)))
                    {
                        var targetType = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>) ?
                                type : type.GetInterface("IEnumerable`1");
                        type = targetType.GenericTypeArguments[0];
                    }

                    // A member that is not a collection is selected as it is, not flattened.
                    var method = (type == accessExpression.Type ? selectMethod : selectManyMethod).MakeGenericMethod(this.groupCollectionType, type);
                    var valuesCall = Expression.Call(method, this.groupExpression, selector);

                    var keyType = this.groupExpression.Type.GenericTypeArguments[0];
                    var fakeGroupingType = typeof(FakeGrouping<,>).MakeGenericType(keyType, type);
                    var keyExpression = Expression.Property(this.groupExpression, nameof(IGrouping<int, int>.Key));

                    return Expression.New(fakeGroupingType.GetConstructors().Single(), keyExpression, valuesCall);
                }

                return base.VisitParameter(node);
            }

            /// <summary>
            /// Stores the key and the sequence as given, without copying, so each enumeration runs
            /// the Select or SelectMany over the group again.
            /// </summary>
            private class FakeGrouping<TKey, TValue> : IGrouping<TKey, TValue>
            {
                private readonly IEnumerable<TValue> values;

                public FakeGrouping(TKey key, IEnumerable<TValue> values)
                {
                    this.Key = key;
                    this.values = values;
                }

                public TKey Key { get; }

                public IEnumerator<TValue> GetEnumerator()
                {
                    return this.values.GetEnumerator();
                }

                IEnumerator IEnumerable.GetEnumerator()
                {
                    return this.GetEnumerator();
                }
            }
        }
    }
}
