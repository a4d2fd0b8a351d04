/*
 * Presents several IQueryable sources of one element type as a single IQueryable. LINQ operators
 * applied to it are recorded in an expression tree whose root is a constant holding the
 * MultiQueryable itself. On enumeration or execution, the QueryProvider copies that tree once per
 * source, swaps the root constant for the source's own expression, and lets each source's provider
 * run its copy. Enumerated results are concatenated, and a trailing GroupBy+Select or Distinct is
 * redone in memory. Scalar results from Execute are gathered into an in-memory queryable and
 * merged by CombinedQueryBuilder; for example, Count becomes a Sum of the per-source counts.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Telrovik.Utils.Query
{
    /// <summary>
    /// Ermöglicht das parallele Ausführen von Abfragen von mehreren gleichartigen Datenquellen unterschiedlicher DbContexts ohne zusätzliche Paketierung von folgenden Methoden-Aufrufen.
    /// </summary>
    public class MultiQueryable<T> : IQueryable<T>
    {
        /// <summary>
        /// Owns the source array for this queryable. Derived queryables get their own provider but,
        /// except after Union or Concat, the same array reference.
        /// </summary>
        protected readonly QueryProvider queryProvider;
        /// <summary>
        /// Open generic definitions of Queryable.GroupBy, Select and Distinct, picked by these
        /// lambdas. Combine compares the outermost calls of an expression against them to decide
        /// what must be redone after merging.
        /// </summary>
        private static readonly MethodInfo groupByMethod = AssemblyUtils.GetGenericMethod(() => Queryable.GroupBy<object, object>(null, null));
        private static readonly MethodInfo selectMethod = AssemblyUtils.GetGenericMethod(() => Queryable.Select<object, object>(null, o => null));
        private static readonly MethodInfo distinctMethod = AssemblyUtils.GetGenericMethod(() => Queryable.Distinct<object>(null));

        /// <summary>
        /// Erstellt ein <see cref="MultiQueryable{T}" />.
        /// </summary>
        /// <param name="queries">Die Abfragen, die ein MultiQueryable darstellen soll. Muss mindestens eine Abfrage enthalten.</param>
        public MultiQueryable(params IQueryable<T>[] queries)
        {
            // The root is a constant holding this instance. ReplaceQueryVisitor later finds it by
            // its type and swaps in each source's expression.
            Expression = Expression.Constant(this);
            queryProvider = GetQueryProvider(queries);
        }

        /// <summary>
        /// Erstellt ein <see cref="MultiQueryable{T}" /> unter Verwendung der übergebenen Eigenschaften.
        /// </summary>
        /// <param name="expression">Der Ausdruck, den das <see cref="MultiQueryable{T}" /> darstellt.</param>
        /// <param name="queries">Die zugrunde liegenden Abfragen, auf die der Ausdruck angewendet wird.</param>
        protected MultiQueryable(Expression expression, params IQueryable[] queries)
        {
            // Here the expression already contains calls stacked on a MultiQueryable constant and
            // is kept as given. The queries array is passed on by reference, not copied.
            Expression = expression;
            queryProvider = GetQueryProvider(queries);
        }

        private QueryProvider GetQueryProvider(IQueryable[] queries)
        {
            return new QueryProvider(this, queries);
        }

        /// <summary>
        /// Gibt den im <see cref="MultiQueryable{T}" /> enthaltenen Ausdruck zurück.
        /// </summary>
        public Expression Expression { get; }
        /// <summary>
        /// Ruft den Typ der Elemente ab, die von einem <see cref="MultiQueryable{T}" /> von einem IQueryable-Objekt abgerufen werden.
        /// </summary>
        /// <returns>
        /// Gibt immer den generischen Typ der Elemente der <see cref="MultiQueryable{T}" /> zurück.
        /// </returns>
        public Type ElementType { get { return typeof(T); } }
        /// <summary>
        /// Gibt den Abfrageanbieter zurück, der Ausdrucksbaumstrukturen für dieses <see cref="MultiQueryable{T}" /> verarbeitet.
        /// </summary>
        /// <returns>
        /// Gibt den Abfrageanbieter dieses <see cref="MultiQueryable{T}" /> zurück.
        /// </returns>
        public IQueryProvider Provider { get { return queryProvider; } }

        /// <summary>
        /// Gibt einen Enumerator zurück, der die <see cref="MultiQueryable{T}" /> durchläuft.
        /// </summary>
        /// <returns>
        /// Ein Objekt vom Typ <see cref="IEnumerator{T}"/>, das bei Enumeration die Entitäten der <see cref="MultiQueryable{T}" /> liefert.
        /// </returns>
        public virtual IEnumerator<T> GetEnumerator()
        {
            // GetQueries rewrites the expression once per source and asks each source's provider
            // for a query. ToArray fixes that list before combining.
            var queryables = queryProvider.GetQueries<T>(Expression).ToArray();
            return CombineQueries(queryables).GetEnumerator();
        }

        protected virtual IEnumerable<T> CombineQueries(params IQueryable<T>[] queries)
        {
            // With one source, its own provider has already grouped or de-duplicated over all
            // rows, so no in-memory recombination is needed. With zero sources, the Aggregate call
            // below throws InvalidOperationException.
            if(queries.Length == 1) return queries[0];
            // The per-source queries are chained as enumerables, so each runs in its own provider.
            // Combine then redoes any trailing GroupBy/Select or Distinct across the merged rows,
            // because each source applied them only to its own rows.
            return Combine(queries.Aggregate<IEnumerable<T>>(Enumerable.Concat), Expression);
        }

        /// <summary>
        /// Wendet eine ausgewählte Methode ab dem verwendeten <see cref="IQueryable{T}"/>s an.
        /// </summary>
        /// <param name="replacementMethod">Funktion, die ausgeführt wird.</param>
        protected void ReplaceQueries(Func<IQueryable, IQueryable> replacementMethod)
        {
            // Swaps each source in place in the array. Every queryable derived from this one that
            // holds the same array therefore also sees the new sources.
            queryProvider.ReplaceQueries(replacementMethod);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Factory used by QueryProvider for every chained operator. A derived class can override
        /// it so chained queries keep that derived type.
        /// </summary>
        protected virtual IQueryable<TElement> CreateQuery<TElement>(Expression expression, IQueryable[] queries)
        {
            return new MultiQueryable<TElement>(expression, queries);
        }

        /// <summary>
        /// Used after Union or Concat: the new queryable starts from a fresh constant root over the
        /// flattened list of source queries.
        /// </summary>
        protected virtual IQueryable<TElement> CreateQuery<TElement>(IQueryable<TElement>[] queries)
        {
            return new MultiQueryable<TElement>(queries);
        }

        /// <summary>
        /// Only the outermost call is examined. A Select directly over a GroupBy triggers a regroup
        /// of the merged rows, and a Distinct triggers Enumerable.Distinct. Anything else, for
        /// example an OrderBy after the Select, returns the concatenation unchanged.
        /// </summary>
        protected static IEnumerable<T> Combine(IEnumerable<T> source, Expression expression)
        {
            if(expression is MethodCallExpression selectCall && selectCall.Method.IsGenericMethod &&
                selectCall.Method.GetGenericMethodDefinition() == selectMethod &&
                selectCall.Arguments[0] is MethodCallExpression groupByCall && groupByCall.Method.IsGenericMethod &&
                groupByCall.Method.GetGenericMethodDefinition() == groupByMethod)
            {
                // Both lambdas sit in Quote nodes as the second argument of their calls, and these
                // casts rely on exactly that shape.
                var selector = (LambdaExpression) ((UnaryExpression) selectCall.Arguments[1]).Operand;
                var keySelector = (LambdaExpression) ((UnaryExpression) groupByCall.Arguments[1]).Operand;
                // Select's generic arguments are IGrouping<TKey, TSource> and the result type, and
                // the grouping's own arguments give TKey and TSource. For example, IGrouping<int,
                // Order> yields int and Order, which instantiate CombineGroupSelect.
                var resultTypes = selectCall.Method.GetGenericArguments();
                var resultType = resultTypes[1];
                var groupKeyType = resultTypes[0].GetGenericArguments()[0];
                var entityType = resultTypes[0].GetGenericArguments()[1];
                try
                {
                    // Invoked by reflection because TSource and TKey are only known at run time.
                    // An exception thrown inside arrives wrapped in TargetInvocationException, so
                    // the catch rethrows the inner one.
                    return (IEnumerable<T>)AssemblyUtils.GetGenericMethod(() => CombineGroupSelect<object, object>(null, null, null), entityType, groupKeyType).Invoke(null, new object[] { source, keySelector, selector });
                }catch(TargetInvocationException e)
                {
                    throw e.InnerException;
                }
            }
            if(expression is MethodCallExpression distinctCall && distinctCall.Method.IsGenericMethod &&
                distinctCall.Method.GetGenericMethodDefinition() == distinctMethod) return source.Distinct();
            return source;
        }

        /// <summary>
        /// Regroups already projected rows of type T from all sources. It derives a key function on
        /// T from the result members that carry the original key, and rewrites the selector into
        /// one over IGrouping&lt;TKey, T&gt;. Both are then run with PLINQ. Every key member must
        /// therefore appear in the result. Members not taken from the key are rebuilt by
        /// GroupMethodProvider from their original expressions.
        /// </summary>
        private static IEnumerable<T> CombineGroupSelect<TSource, TKey>(IEnumerable<T> source, Expression<Func<TSource, TKey>> keySelector, Expression<Func<IGrouping<TKey, TSource>, T>> selector)
        {
            // groupParam stands for one merged result row in the new key function, and selectParam
            // stands for a regrouped set of such rows in the new selector.
            var groupParam = Expression.Parameter(typeof(T));
            var selectParam = Expression.Parameter(typeof(IGrouping<TKey, T>));
            var groupMethodProvider = new GroupMethodProvider(selectParam, selector.Parameters[0]);

            // The key's node kind is read again in GetGroupMember, where a plain member key is
            // handled separately.
            var groupType = keySelector.Body.NodeType;
            IEnumerable<MemberInfo> grouping;
            // Collects the members that make up the original key: the bindings of an initializer,
            // the members of a constructor expression, the one accessed member, or none for a
            // constant key. Any other key shape is rejected.
            switch(keySelector.Body)
            {
                case MemberInitExpression init:
                    grouping = init.Bindings.Select(b => b.Member);
                    break;
                case NewExpression @new:
                    grouping = @new.Members;
                    break;
                case MemberExpression member:
                    grouping = new[] { member.Member };
                    break;
                case ConstantExpression _:
                    grouping = new MemberInfo[0];
                    break;
                default:
                    throw new NotSupportedException("Die Gruppierung wird nicht unterstützt.");
            }

            IDictionary<MemberInfo, PropertyInfo> selectorBindings;
            IDictionary<MemberInfo, Expression> resultExpressions;
            // Maps each result member to its source expression, with a top Convert and a
            // HasValue/Value conditional stripped. The entries that read the grouping key or a
            // member of it are then indexed by the key member read. Example: Id = g.Key.CustomerId
            // maps CustomerId to Id.
            switch(selector.Body)
            {
                case MemberInitExpression init:
                    resultExpressions = init.Bindings.OfType<MemberAssignment>()
                                            .ToDictionary(m => m.Member,
                                                m => m.Expression is UnaryExpression un && un.NodeType == ExpressionType.Convert ? GetUnderlyingExpression(un.Operand) :
                                                     GetUnderlyingExpression(m.Expression));
                    // ToDictionary throws on duplicate keys, so in an initializer each key member
                    // may be read by only one result member.
                    selectorBindings = resultExpressions.Where(e => IsKeyMemberExpression<TKey, TSource>(e.Value))
                                                        .ToDictionary(e => ((MemberExpression)e.Value).Member, e => (PropertyInfo)e.Key);
                    break;
                case NewExpression @new:
                    resultExpressions =
                        @new.Members.Zip(@new.Arguments, (m, a) => new { Member = m, Argument = a })
                            .ToDictionary(m => m.Member, m => GetUnderlyingExpression(m.Argument));
                    // For constructor arguments, a key member read by several result members keeps
                    // the first one.
                    selectorBindings = resultExpressions.Where(e => IsKeyMemberExpression<TKey, TSource>(e.Value))
                                                        .GroupBy(e => ((MemberExpression)e.Value).Member)
                                                        .ToDictionary(g => g.Key, g => (PropertyInfo)g.First().Key);
                    break;
                default:
                    throw new NotSupportedException("Der Selektor wird nicht unterstützt.");
            }

            // If the selector copies the whole key, e.g. Key = g.Key, selectorBindings contains
            // this Key property, and that row property serves directly as the new key.
            var keyProperty = typeof(IGrouping<TKey, TSource>).GetProperty("Key");
            Expression groupKeyExpression;
            // A constant key is reused as is, so every merged row again falls into one group.
            if(keySelector.Body is ConstantExpression)
            {
                groupKeyExpression = keySelector.Body;
            }
            else if(selectorBindings.TryGetValue(keyProperty, out var property))
            {
                groupKeyExpression = Expression.Property(groupParam, property);
            }
            else
            {
                // Otherwise, the key is rebuilt from the result properties that carry each key
                // member. GetGroupMember throws if one of them is missing.
                var groupMembers = grouping.ToDictionary(m => m, GetGroupMember);

                switch(keySelector.Body)
                {
                    case MemberInitExpression _:
                        groupKeyExpression = Expression.MemberInit(Expression.New(typeof(TKey)), groupMembers.Select(b => Expression.Bind(b.Key, b.Value)));
                        break;
                    case NewExpression @new:
                        // Where a key property and the value read from the row differ only by
                        // Nullable, a Convert bridges them. For example, an int? key member can be
                        // filled from an int result property.
                        var args = groupMembers.Select(e => e.Key is PropertyInfo p && (Nullable.GetUnderlyingType(p.PropertyType) == e.Value.Type || Nullable.GetUnderlyingType(e.Value.Type) == p.PropertyType) ? Expression.Convert(e.Value, p.PropertyType) : (Expression)e.Value);
                        // Reuses the original constructor, with arguments and members in the order
                        // taken from grouping.
                        groupKeyExpression = Expression.New(@new.Constructor, args, groupMembers.Keys);
                        break;
                    case MemberExpression _ :
                        // A plain member key has exactly one member, so Single takes its value.
                        groupKeyExpression = groupMembers.Values.Single();
                        break;
                    default :
                        throw new ArgumentException("Ungültiger Gruppierungstyp");
                }
            }

            Expression newBody;
            switch(selector.Body)
            {
                case MemberInitExpression _:
                    // Each result member becomes either a read from the new grouping's key or an
                    // aggregate supplied by GroupMethodProvider.
                    var bindings = CreateMemberExpressions<MemberAssignment>(resultExpressions, Expression.Bind);
                    newBody = Expression.MemberInit(Expression.New(typeof(T)), bindings);
                    break;
                case NewExpression @new:
                    var args = CreateMemberExpressions(resultExpressions, (m, e) => e);
                    // Update keeps the original constructor and members and only swaps in the new
                    // arguments.
                    newBody = @new.Update(args);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            var key = Expression.Lambda<Func<T, TKey>>(groupKeyExpression, groupParam);
            var select = Expression.Lambda<Func<IGrouping<TKey, T>, T>>(newBody, selectParam);
            // AsParallel without AsOrdered gives no ordering guarantee, so the order of groups in
            // the result can vary between runs.
            return source.AsParallel().GroupBy(key.Compile()).Select(select.Compile());

            // Returns the property of a merged row that holds a given key member. For a plain
            // member key, it relies on exactly one result member reading the key, because Single
            // throws otherwise.
            MemberExpression GetGroupMember(MemberInfo groupMember)
            {
                if(groupType == ExpressionType.MemberAccess)
                    return Expression.Property(groupParam, selectorBindings.Values.Single());
                if(!selectorBindings.TryGetValue(groupMember, out var boundProperty))
                    throw new NotSupportedException("Eine Gruppierung kann nicht ausgeführt werden, da mindestens eine Eigenschaft (" + groupMember.Name + "), nach der gruppiert wird, nicht im anschließenden Select enthalten ist.");
                return Expression.Property(groupParam, boundProperty);
            }

            // Builds one expression per result member, in dictionary order, reading on
            // selectParam. Key reads are moved onto the new grouping's key and the rest go to
            // GroupMethodProvider. A Convert is added where the target property and the built
            // value differ only by Nullable.
            TExpression[] CreateMemberExpressions<TExpression>(IDictionary<MemberInfo, Expression> memberExpressions, Func<MemberInfo, Expression, TExpression> expressionSelector)
            {
                return memberExpressions.Select(e =>
                {
                    Expression memberExpression;
                    if(TryGetKeyMemberExpression(e.Value, selectParam, out var keyExpression))
                        memberExpression = keyExpression;
                    else
                        memberExpression = groupMethodProvider.Provide(e.Value, e.Key);
                    if(e.Key is PropertyInfo memberProperty &&
                       (memberProperty.PropertyType == Nullable.GetUnderlyingType(memberExpression.Type) || Nullable.GetUnderlyingType(memberProperty.PropertyType) == memberExpression.Type))
                        memberExpression = Expression.Convert(memberExpression, memberProperty.PropertyType);
                    return expressionSelector(e.Key, memberExpression);
                }).ToArray();
            }
        }

        private static bool IsKeyMemberExpression(Expression expression)
        {
            return expression is MemberExpression me &&
                   ((AssemblyUtils.ImplementsGenericType(me.Member.DeclaringType, typeof(IGrouping<,>)) &&
                     me.Member.Name == "Key") || IsKeyMemberExpression(me.Expression));
        }

        /// <summary>
        /// Recognizes a conditional that unwraps a nullable, such as x.HasValue ? x.Value : 0 or
        /// its negated form with branches swapped, and returns x itself so that a key read inside
        /// can be matched. Any other expression is returned unchanged.
        /// </summary>
        private static Expression GetUnderlyingExpression(Expression expression)
        {
            if(expression is ConditionalExpression conditional && IsNullableHasValueExpression(conditional.Test, out var realExpr))
            {
                bool IsValueExpression(Expression expr)
                {
                    switch(expr)
                    {
                        case UnaryExpression un when un.NodeType == ExpressionType.Convert:
                            return IsValueExpression(un.Operand);
                        case MemberExpression me when me.Member == realExpr.Type.GetProperty("Value"):
                            return true;
                        default:
                            return false;
                    }
                }

                bool IsDefaultType(Expression expr)
                {
                    if(expr is ConstantExpression c)
                    {
                        if (expression.Type.IsValueType && Nullable.GetUnderlyingType(expression.Type) == null)
                        {
                            // For a non-nullable value type, Activator creates the default (e.g. 0
                            // for int) and compares it with the constant. Otherwise, only a null
                            // constant counts as the default.
                            return Activator.CreateInstance(expression.Type).Equals(c.Value);
                        }
                        return c.Value == null;
                    }
                    return false;
                }

                if (IsValueExpression(conditional.IfTrue) && IsDefaultType(conditional.IfFalse) ||
                    IsDefaultType(conditional.IfTrue) && IsValueExpression(conditional.IfFalse))
                    return realExpr;
            }
            return expression;
        }

        /// <summary>
        /// True for g.Key and for any member chain below it, such as g.Key.Address.City, where g is
        /// IGrouping&lt;TKey, TElement&gt;. The check walks down through each member's target.
        /// </summary>
        private static bool IsKeyMemberExpression<TKey, TElement>(Expression expression)
        {
            return expression is MemberExpression me &&
                   ((me.Member.ReflectedType == typeof(IGrouping<TKey, TElement>) && me.Member.Name == "Key") ||
                    IsKeyMemberExpression<TKey, TElement>(me.Expression));
        }

        /// <summary>
        /// Rebuilds a key read onto another grouping expression; for example, g.Key.Name becomes
        /// groupExpression.Key.Name. It recurses from the outer member down to the Key access, and
        /// returns false with null for anything else.
        /// </summary>
        private static bool TryGetKeyMemberExpression(Expression expression, Expression groupExpression,
                                                      out Expression accessExpression)
        {
            if(expression is MemberExpression memberExpression)
            {
                if(AssemblyUtils.ImplementsGenericType(memberExpression.Member.DeclaringType, typeof(IGrouping<,>)) &&
                     memberExpression.Member.Name == "Key")
                {
                    accessExpression = Expression.PropertyOrField(groupExpression, memberExpression.Member.Name);
                    return true;
                }
                if(TryGetKeyMemberExpression(memberExpression.Expression, groupExpression, out accessExpression))
                {
                    accessExpression = Expression.PropertyOrField(accessExpression,
                                                                          memberExpression.Member.Name);
                    return true;
                }
            }
            accessExpression = null;
            return false;
        }

        /// <summary>
        /// Accepts x.HasValue or !x.HasValue for a Nullable x and hands back x. The negation is
        /// simply dropped, so the caller cannot tell which form was seen.
        /// </summary>
        internal static bool IsNullableHasValueExpression(Expression expr, out Expression innerExpr)
        {
            if(expr is UnaryExpression unary && unary.NodeType == ExpressionType.Not)
            {
                expr = unary.Operand;
            }
            if(expr is MemberExpression member)
            {
                innerExpr = member.Expression;
                return Nullable.GetUnderlyingType(innerExpr.Type) != null && member.Member == innerExpr.Type.GetProperty("HasValue");
            }
            innerExpr = null;
            return false;
        }

        /// <summary>
        /// Merges the per-source results of Execute. Visiting the original expression swaps the
        /// MultiQueryable constant for the queryable of those results and drops Where and Select,
        /// because every source has already applied them. The final operator is then turned into
        /// one that combines values.
        /// </summary>
        private class CombinedQueryBuilder : ReplaceQueryVisitor
        {
            public CombinedQueryBuilder(IQueryable queryable) : base(queryable)
            {
            }

            protected override Expression VisitMethodCall(MethodCallExpression node)
            {
                if(node.Method.ReflectedType == typeof(Queryable))
                {
                    switch (node.Method.Name)
                    {
                        case nameof(Queryable.Where):
                        case "Select":
                            return VisitIgnorable(node);
                        case "All":
                            return VisitAll(node);
                        case "Any":
                            return VisitAny(node);
                        case "Count":
                            return VisitCount(node);
                        case "Sum":
                            return VisitSum(node);
                        case nameof(Queryable.FirstOrDefault):
                            return VisitFirstOrDefault(node);
                        case nameof(Queryable.First):
                            return VisitFirst(node);
                        case "SingleOrDefault":
                            return VisitSingleOrDefault(node);
                        case "Single":
                            return VisitSingle(node);
                    }
                }
                return base.VisitMethodCall(node);
            }

            private Expression VisitIgnorable(MethodCallExpression node)
            {
                return Visit(node.Arguments[0]);
            }

            #region Linq-Methoden

            /// <summary>
            /// Generic methods already instantiated: All and Any for bool, and the First and Single
            /// variants for T, since they run over the per-source results.
            /// </summary>
            private static readonly MethodInfo allMethod = AssemblyUtils.GetGenericMethod(() => Queryable.All<object>(null, null), typeof(bool));
            private static readonly MethodInfo anyMethod = AssemblyUtils.GetGenericMethod(() => Queryable.Any<object>(null, null), typeof(bool));
            private static readonly MethodInfo firstOrDefaultMethod = AssemblyUtils.GetGenericMethod(() => Queryable.FirstOrDefault<object>(null, null), typeof(T));
            private static readonly MethodInfo firstMethod = AssemblyUtils.GetGenericMethod(() => Queryable.First<object>(null, null), typeof(T));
            private static readonly MethodInfo singleOrDefaultMethod = AssemblyUtils.GetGenericMethod(() => Queryable.SingleOrDefault<object>(null, null), typeof(T));
            private static readonly MethodInfo singleMethod = AssemblyUtils.GetGenericMethod(() => Queryable.Single<object>(null, null), typeof(T));
            /// <summary>
            /// All one-argument Sum overloads. VisitSum picks the one whose return type matches the
            /// original call, e.g. Sum(IQueryable&lt;decimal&gt;) for a decimal sum.
            /// </summary>
            private static readonly MethodInfo[] sumMethods = typeof(Queryable).GetMethods().Where(m => m.Name == nameof(Queryable.Sum) && m.GetParameters().Length == 1).ToArray();

            private MethodCallExpression VisitAll(MethodCallExpression node)
            {
                // Each source answered All for its own rows, so the total is true only if every
                // per-source answer is true.
                return Expression.Call(allMethod, Visit(node.Arguments[0]), boolExpression);
            }
            private MethodCallExpression VisitAny(MethodCallExpression node)
            {
                // True as soon as at least one source answered true.
                return Expression.Call(anyMethod, Visit(node.Arguments[0]), boolExpression);
            }
            private Expression VisitCount(MethodCallExpression node)
            {
                // Per-source counts are added up; for example, counts 3 and 5 give 8. A predicate
                // of the original Count was already applied per source and is not visited here.
                return Expression.Call(typeof(Queryable).GetMethod(nameof(Queryable.Sum), new[] { typeof(IQueryable<int>) }), Visit(node.Arguments[0]));
            }
            private Expression VisitSum(MethodCallExpression node)
            {
                // Single throws unless exactly one one-argument overload has the call's return
                // type.
                var method = sumMethods.Single(m => m.ReturnType == node.Method.ReturnType);
                return Expression.Call(method, Visit(node.Arguments[0]));
            }

            private Expression VisitFirstOrDefault(MethodCallExpression node)
            {
                // Per-source FirstOrDefault yields null where a source had no match, so only
                // non-null results count, and the first source with a match wins.
                return Expression.Call(firstOrDefaultMethod, Visit(node.Arguments[0]), notNullExpression);
            }
            private Expression VisitFirst(MethodCallExpression node)
            {
                // Throws only when no source returned a non-null result.
                return Expression.Call(firstMethod, Visit(node.Arguments[0]), notNullExpression);
            }
            private Expression VisitSingleOrDefault(MethodCallExpression node)
            {
                // A match in more than one source makes this throw.
                return Expression.Call(singleOrDefaultMethod, Visit(node.Arguments[0]), notNullExpression);
            }
            private Expression VisitSingle(MethodCallExpression node)
            {
                // Throws when no source, or more than one source, returned a non-null result.
                return Expression.Call(singleMethod, Visit(node.Arguments[0]), notNullExpression);
            }

            /// <summary>
            /// Identity predicate, so All and Any test the per-source bool results themselves.
            /// </summary>
            private static readonly Expression<Func<bool, bool>> boolExpression = e => e;
            #endregion
        }

        /// <summary>
        /// Provider behind every MultiQueryable. CreateQuery records operators in new
        /// MultiQueryable instances over the same sources, and Execute runs scalar operators per
        /// source and merges the results.
        /// </summary>
        protected class QueryProvider : IQueryProvider, IGetQueries
        {
            private readonly MultiQueryable<T> originalQuery;
            private readonly IQueryable[] queries;

            public QueryProvider(MultiQueryable<T> originalQuery, params IQueryable[] queries)
            {
                this.originalQuery = originalQuery;
                this.queries = queries;
            }

            public IEnumerable<IQueryable<TElement>> GetQueries<TElement>(Expression expression)
            {
                // The Select is lazy, so each source's expression copy is built when the sequence
                // is enumerated. ReplaceQueryMethodVisitor also turns First and Single into their
                // OrDefault forms.
                return queries.Select(q => q.Provider.CreateQuery<TElement>(ReplaceQueryMethodVisitor.ReplaceQuery(q, expression)));
            }

            public void ReplaceQueries(Func<IQueryable, IQueryable> replacementMethod)
            {
                for(int i = 0; i < queries.Length; i++)
                {
                    queries[i] = replacementMethod(queries[i]);
                }
            }

            /// <summary>
            /// Finds the element type from the expression type and calls the generic overload by
            /// reflection. Example: IOrderedQueryable&lt;Order&gt; is not IQueryable&lt;&gt;
            /// itself, so its IQueryable`1 interface is looked up, giving Order.
            /// </summary>
            public IQueryable CreateQuery(Expression expression)
            {
                var elementType = expression.Type;
                if(!AssemblyUtils.ImplementsGenericInterface(elementType, typeof(IQueryable<>)))
                {
                    throw new NotSupportedException("Es werden nur Ausdrücke unterstützt, die IQueryables zurückgeben.");
                }

                if(!elementType.IsGenericType || elementType.GetGenericTypeDefinition() != typeof(IQueryable<>))
                    elementType = elementType.GetInterface("IQueryable`1");
                elementType = elementType.GetGenericArguments()[0];
                return (IQueryable)AssemblyUtils.GetGenericMethod(() => this.CreateQuery<object>(null), elementType).Invoke(this, new object[] { expression });
            }

            public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
            {
                // Union and Concat bring a second source. Instead of recording the call, both
                // operands are flattened into separate queries that a fresh MultiQueryable
                // concatenates.
                if(expression is MethodCallExpression mce && mce.Method.DeclaringType == typeof(Queryable))
                {
                    if(mce.Method.Name == "Union" || mce.Method.Name == "Concat")
                    {
                        IEnumerable<IQueryable<TElement>> GetQuery(Expression originalExpression)
                        {
                            // Walks the first arguments down to the root, which must be a constant
                            // holding an IQueryable; the cast throws for any other root.
                            Expression rootExpression = originalExpression;
                            while(rootExpression is MethodCallExpression m)
                            {
                                rootExpression = m.Arguments[0];
                            }
                            var query = ((IQueryable)((ConstantExpression)rootExpression).Value).Provider.CreateQuery<TElement>(originalExpression);
                            // An operand that is itself backed by a multi-source provider is
                            // expanded into its per-source queries. This is refused when its chain
                            // contains GroupBy, because Combine would not regroup it under the new
                            // constant root.
                            if(query.Provider is IGetQueries gq)
                            {
                                var queryExpression = query.Expression;
                                while(queryExpression is MethodCallExpression m && m.Method.DeclaringType == typeof(Queryable))
                                {
                                    if(m.Method.Name == "GroupBy")
                                    {
                                        throw new NotSupportedException(mce.Method.Name + " wird für MultiQueryable nicht unterstützt, wenn dieses gruppiert wird.");
                                    }
                                    queryExpression = m.Arguments[0];
                                }
                                return gq.GetQueries<TElement>(query.Expression).ToArray();
                            }
                            return new[] { query };
                        }
                        // Both operands' queries are joined into one list, with the left operand
                        // first.
                        var expressions = GetQuery(mce.Arguments[0]).Concat(GetQuery(mce.Arguments[1])).ToArray();
                        return originalQuery.CreateQuery<TElement>(expressions);
                    }
                }

                // Any other operator keeps the same sources and only extends the expression.
                return originalQuery.CreateQuery<TElement>(expression, queries);
            }

            public object Execute(Expression expression)
            {
                // Untyped execution is rejected; only Execute<TResult> is supported.
                throw new NotSupportedException();
            }

            public TResult Execute<TResult>(Expression expression)
            {
                // Each source runs its own copy of the expression and returns one value. These
                // values become an in-memory queryable that CombinedQueryBuilder rewrites the
                // original expression against.
                var queryables = queries.Select(q => q.Provider.Execute<TResult>(ReplaceQueryMethodVisitor.ReplaceQuery(q, expression)))
                                        .AsQueryable();
                var body = new CombinedQueryBuilder(queryables).Visit(expression);
                // The merged expression runs through the in-memory provider; for example, Any over
                // [false, true] gives true.
                return queryables.Provider.Execute<TResult>(body);
            }
        }

        /// <summary>
        /// Replaces the MultiQueryable root constant with a given query's expression. It serves
        /// both the per-source rewrite and the merge of results.
        /// </summary>
        private class ReplaceQueryVisitor : ExpressionVisitor
        {
            /// <summary>
            /// Non-null test used as the predicate where First or Single had none, both per source
            /// and when merging.
            /// </summary>
            protected static readonly Expression<Func<T, bool>> notNullExpression = e => e != null;
            protected readonly IQueryable queryable;

            public ReplaceQueryVisitor(IQueryable queryable)
            {
                this.queryable = queryable;
            }

            protected override Expression VisitConstant(ConstantExpression node)
            {
                // Matches by the constant's type, so every constant typed as a MultiQueryable is
                // replaced, not only the root.
                if(node.Type == typeof(MultiQueryable<T>) || AssemblyUtils.ImplementsGenericType(node.Type, typeof(MultiQueryable<>)))
                    return queryable.Expression;
                return base.VisitConstant(node);
            }
        }

        private class ReplaceQueryMethodVisitor : ReplaceQueryVisitor
        {
            public ReplaceQueryMethodVisitor(IQueryable queryable) : base(queryable)
            {
            }

            /// <summary>
            /// In the per-source rewrite, First and Single become FirstOrDefault and
            /// SingleOrDefault, so a source with no match returns default instead of throwing.
            /// CombinedQueryBuilder then enforces First or Single across all sources.
            /// </summary>
            protected override Expression VisitMethodCall(MethodCallExpression node)
            {
                if(node.Method.ReflectedType == typeof(Queryable))
                {
                    switch(node.Method.Name)
                    {
                        case nameof(Queryable.First):
                            var first = AssemblyUtils.GetGenericMethod(() => Queryable.FirstOrDefault<object>(null, o => false)).MakeGenericMethod(typeof(T));
                            var sourceF = Visit(node.Arguments[0]);
                            // The original predicate is kept. Without one, the non-null test is
                            // added.
                            var predF = node.Arguments.Count == 2 ? node.Arguments[1] : notNullExpression;
                            return Expression.Call(first, sourceF, predF);
                        case nameof(Queryable.Single):
                            var single = AssemblyUtils.GetGenericMethod(() => Queryable.SingleOrDefault<object>(null, o => false)).MakeGenericMethod(typeof(T));
                            var sourceS = Visit(node.Arguments[0]);
                            var predS = node.Arguments.Count == 2 ? node.Arguments[1] : notNullExpression;
                            return Expression.Call(single, sourceS, predS);
                        case nameof(Queryable.Union):
                        case "Concat":
                            // Union and Concat are handled by QueryProvider.CreateQuery and are
                            // rejected here if met inside a per-source expression.
                            throw new NotSupportedException("Union darf nicht mit MultiQueryable verwendet werden.");
                    }
                }

                return base.VisitMethodCall(node);
            }

            public static Expression ReplaceQuery(IQueryable queryable, Expression expression)
            {
                return new ReplaceQueryMethodVisitor(queryable).Visit(expression);
            }
        }
    }
}
