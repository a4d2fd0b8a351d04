/*
 * Checks MultiQueryable, which runs a query against each of several sources and combines the
 * results. The tests cover filtering and projection, grouping whose groups and aggregates are
 * merged by key across sources, and scalar operators such as Count, Sum, First and Single. They
 * also cover Concat and Union with further sources, and a derived class that filters every source
 * up front. ContextQuery and ForeignQueryFinder model a source whose provider rejects any
 * expression holding another source's query.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Telrovik.Utils.Query;
using Xunit;

namespace Telrovik.Utils.Tests
{
    public class MultiQueryableTests
    {
        public class Row
        {
            public string G { get; set; }
            public int N { get; set; }
            public bool F { get; set; }
        }

        /// <summary>
        /// ReplaceQueries in the constructor swaps each source for its filtered query, so every
        /// later query only sees rows with N above 1.
        /// </summary>
        public class LargeRows : MultiQueryable<Row>
        {
            public LargeRows(params IQueryable<Row>[] queries) : base(queries)
            {
                ReplaceQueries(q => ((IQueryable<Row>)q).Where(r => r.N > 1));
            }
        }

        /// <summary>
        /// A source bound to its own context: like Entity Framework, its provider refuses an
        /// expression that holds the query of another source.
        /// </summary>
        private class ContextQuery<T> : IQueryable<T>, IQueryProvider
        {
            /// <summary>
            /// inner is the current query; root is the original source, whose provider executes and
            /// which may appear in expressions.
            /// </summary>
            private readonly IQueryable<T> inner;
            private readonly IQueryable root;

            public ContextQuery(IQueryable<T> inner, IQueryable root = null)
            {
                this.inner = inner;
                this.root = root ?? inner;
            }

            public Expression Expression => inner.Expression;
            public Type ElementType => typeof(T);
            public IQueryProvider Provider => this;
            public IEnumerator<T> GetEnumerator() => inner.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

            public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
            {
                // Each derived query keeps the same root, so the check follows the whole chain of
                // operators.
                return new ContextQuery<TElement>(root.Provider.CreateQuery<TElement>(Own(expression)), root);
            }

            public TResult Execute<TResult>(Expression expression) => root.Provider.Execute<TResult>(Own(expression));
            public IQueryable CreateQuery(Expression expression) => throw new NotSupportedException();
            public object Execute(Expression expression) => throw new NotSupportedException();

            /// <summary>
            /// Visits the expression only to throw on a foreign query, then hands it back
            /// unchanged.
            /// </summary>
            private Expression Own(Expression expression)
            {
                new ForeignQueryFinder(root).Visit(expression);
                return expression;
            }
        }

        private class ForeignQueryFinder : ExpressionVisitor
        {
            private readonly IQueryable root;

            public ForeignQueryFinder(IQueryable root)
            {
                this.root = root;
            }

            protected override Expression VisitConstant(ConstantExpression node)
            {
                // The source's own query is a constant in its expression tree and must pass; any
                // other queryable constant means sources were mixed.
                if (node.Value is IQueryable && node.Value != root)
                    throw new NotSupportedException("Die Abfrage enthält eine Abfrage eines anderen Kontexts.");
                return node;
            }
        }

        private static IQueryable<Row> Source(params (string G, int N, bool F)[] rows)
        {
            return rows.Select(r => new Row { G = r.G, N = r.N, F = r.F }).ToList().AsQueryable();
        }

        /// <summary>
        /// Row x occurs in both sources with N 1 and 3, y only in the first and z only in the
        /// second.
        /// </summary>
        private readonly IQueryable<Row> first = Source(("x", 1, true), ("y", 2, false));
        private readonly IQueryable<Row> second = Source(("x", 3, true), ("z", 4, true));

        [Fact]
        public void QueriesRunOverAllSourcesAndAreCombined()
        {
            var rows = new MultiQueryable<Row>(first, second);

            // Filtered per source and concatenated in source order: 2 from the first, then 3 and 4
            // from the second.
            Assert.Equal(new[] { 2, 3, 4 }, rows.Where(r => r.N > 1).Select(r => r.N).ToArray());
            // x is in both sources but comes back once; the order is not fixed, hence the sort.
            Assert.Equal(new[] { "x", "y", "z" }, rows.Select(r => r.G).Distinct().ToArray().OrderBy(g => g));

            var groups = rows.GroupBy(r => r.G)
                .Select(g => new { g.Key, Sum = g.Sum(r => r.N), Count = g.Count(), Any = g.Any(r => r.N > 2), All = g.All(r => r.F), Has = g.Select(r => r.N).Contains(1), First = g.Select(r => r.G).FirstOrDefault() })
                .ToArray()
                .OrderBy(g => g.Key)
                .ToArray();
            Assert.Equal(new[] { "x", "y", "z" }, groups.Select(g => g.Key));
            // Group x merges both sources: Sum 1 + 3 = 4, Count 2, Any true through 3, All true,
            // Contains 1 true, First x.
            Assert.Equal(new { Key = "x", Sum = 4, Count = 2, Any = true, All = true, Has = true, First = "x" }, groups[0]);
            // Group y holds only N 2 with F false, so Any, All and Has are false.
            Assert.Equal(new { Key = "y", Sum = 2, Count = 1, Any = false, All = false, Has = false, First = "y" }, groups[1]);

            // A group selected as an object holds the rows of all sources, here N 1 and 3.
            var rowsOfX = rows.GroupBy(r => r.G).Select(g => new { g.Key, Rows = (object)g }).ToArray().Single(g => g.Key == "x");
            Assert.Equal(new[] { 1, 3 }, ((IEnumerable<object>)rowsOfX.Rows).Cast<Row>().Select(r => r.N).OrderBy(n => n));

            // Casting the aggregates to long keeps the merged values 4 and 2.
            var wideX = rows.GroupBy(r => r.G).Select(g => new { g.Key, Sum = (long)g.Sum(r => r.N), Count = (long)g.Count() }).ToArray().Single(g => g.Key == "x");
            Assert.Equal(new { Key = "x", Sum = 4L, Count = 2L }, wideX);
        }

        [Fact]
        public void EachSourceRunsItsQueryInItsOwnContext()
        {
            // ContextQuery throws if queries of both sources end up in one expression, so passing
            // shows that each source runs on its own.
            var rows = new MultiQueryable<Row>(new ContextQuery<Row>(first), new ContextQuery<Row>(second));

            Assert.Equal(new[] { 2, 3, 4 }, rows.Where(r => r.N > 1).Select(r => r.N).ToArray());
        }

        [Fact]
        public void ScalarsAreCombinedOverAllSources()
        {
            var rows = new MultiQueryable<Row>(first, second);

            // Count 2 + 2 = 4 and Sum 1 + 2 + 3 + 4 = 10 are combined from the per-source results.
            Assert.Equal(4, rows.Count());
            Assert.Equal(10, rows.Sum(r => r.N));
            Assert.True(rows.Any(r => r.G == "z"));
            Assert.False(rows.All(r => r.F));
            // The first source has no N above 2, so First finds 3 in the second source.
            Assert.Equal(3, rows.First(r => r.N > 2).N);
            Assert.Equal(1, rows.FirstOrDefault().N);
            Assert.Null(rows.FirstOrDefault(r => r.N > 9));
            Assert.Equal(2, rows.Single(r => r.G == "y").N);
            Assert.Null(rows.SingleOrDefault(r => r.G == "w"));
            // x matches once per source, so Single sees two matches overall and throws.
            Assert.Throws<InvalidOperationException>(() => rows.Single(r => r.G == "x"));
            // No source has N above 9, so First throws, while FirstOrDefault above gives null.
            Assert.Throws<InvalidOperationException>(() => rows.First(r => r.N > 9));
        }

        [Fact]
        public void ConcatAndUnionJoinTheSources()
        {
            var third = Source(("w", 5, false));
            var rows = new MultiQueryable<Row>(first, second);

            // Concat adds the third source, so the count is 5; Union below merges its rows too.
            Assert.Equal(5, rows.Concat(new MultiQueryable<Row>(third)).Count());
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, rows.Union(new MultiQueryable<Row>(third)).Select(r => r.N).ToArray().OrderBy(n => n));
            // Concat after a grouped projection is expected to throw NotSupportedException.
            Assert.Throws<NotSupportedException>(() => rows.GroupBy(r => r.G).Select(g => g.Key).Concat(new MultiQueryable<Row>(third).Select(r => r.G)).ToArray());
        }

        [Fact]
        public void ADerivedClassReplacesItsQueries()
        {
            var rows = new LargeRows(first, second);

            Assert.Equal(new[] { 2, 3, 4 }, rows.Select(r => r.N).ToArray());
            // Count also runs on the filtered sources, counting N 2, 3 and 4.
            Assert.Equal(3, rows.Count());
        }
    }
}
