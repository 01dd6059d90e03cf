// Stand-in for System.Data.Linq.Table<T>: a table of the context, queryable with LINQ. A query runs as LINQ to
// Objects over the context's objects for the rows the file holds, after comparisons are given SQL's NULL rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace System.Data.Linq
{
    internal interface ITableSource
    {
        IQueryable Load();
    }

    public sealed class Table<TEntity> : IQueryable<TEntity>, ITableSource where TEntity : class
    {
        private readonly DataContext _context;

        internal Table(DataContext context)
        {
            _context = context;
            Expression = Expression.Constant(this);
        }

        public Expression Expression { get; }

        public Type ElementType => typeof(TEntity);

        public IQueryProvider Provider => _context.QueryProvider;

        public void InsertOnSubmit(TEntity entity)
        {
            _context.Insert(entity);
        }

        public void DeleteOnSubmit(TEntity entity)
        {
            _context.Delete(entity);
        }

        /// <summary>
        /// Each enumeration reads every row of the table from the context and filters it in memory
        /// with LINQ to Objects, where LINQ to SQL turns the query into SQL and the database does
        /// the filtering.
        /// </summary>
        IQueryable ITableSource.Load() => _context.Load(MetaTable.For(typeof(TEntity))).Cast<TEntity>().ToList().AsQueryable();

        public IEnumerator<TEntity> GetEnumerator() => ((IEnumerable<TEntity>)((ITableSource)this).Load()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal sealed class TableQuery<T> : IOrderedQueryable<T>
    {
        private readonly TableQueryProvider _provider;

        public TableQuery(TableQueryProvider provider, Expression expression)
        {
            _provider = provider;
            Expression = expression;
        }

        public Expression Expression { get; }

        public Type ElementType => typeof(T);

        public IQueryProvider Provider => _provider;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)new EnumerableQuery<T>(TableQueryProvider.Rewrite(Expression))).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal sealed class TableQueryProvider : IQueryProvider
    {
        public IQueryable<T> CreateQuery<T>(Expression expression) => new TableQuery<T>(this, expression);

        public IQueryable CreateQuery(Expression expression)
        {
            var element = expression.Type.GetInterfaces().Append(expression.Type)
                .First(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>)).GetGenericArguments()[0];
            return (IQueryable)Activator.CreateInstance(typeof(TableQuery<>).MakeGenericType(element), this, expression);
        }

        public TResult Execute<TResult>(Expression expression)
        {
            return ((IQueryProvider)Enumerable.Empty<object>().AsQueryable()).Execute<TResult>(Rewrite(expression));
        }

        public object Execute(Expression expression)
        {
            return ((IQueryProvider)Enumerable.Empty<object>().AsQueryable()).Execute(Rewrite(expression));
        }

        // Puts the rows of each table in place of the table, and gives comparisons SQL's NULL rules.
        public static Expression Rewrite(Expression expression) => new SqlRewriter().Visit(expression);

        private sealed class SqlRewriter : ExpressionVisitor
        {
            protected override Expression VisitConstant(ConstantExpression node)
            {
                return node.Value is ITableSource table ? Expression.Constant(table.Load()) : node;
            }

            // a = b and a <> b are false when either side is NULL.
            protected override Expression VisitBinary(BinaryExpression node)
            {
                var b = (BinaryExpression)base.VisitBinary(node);
                if ((b.NodeType == ExpressionType.Equal || b.NodeType == ExpressionType.NotEqual)
                    && CanBeNull(b.Left.Type) && CanBeNull(b.Right.Type) && !IsNull(b.Left) && !IsNull(b.Right))
                {
                    return Expression.AndAlso(NotNull(b.Left), Expression.AndAlso(NotNull(b.Right), b));
                }
                return b;
            }

            // A test made by a string method (Equals, StartsWith...) is false when the string or an argument is NULL.
            protected override Expression VisitMethodCall(MethodCallExpression node)
            {
                var m = (MethodCallExpression)base.VisitMethodCall(node);
                if (m.Object == null || m.Object.Type != typeof(string) || m.Type != typeof(bool))
                {
                    return m;
                }
                Expression test = m;
                foreach (var operand in m.Arguments.Where(a => a.Type == typeof(string)).Prepend(m.Object).Reverse())
                {
                    test = Expression.AndAlso(NotNull(operand), test);
                }
                return test;
            }

            private static bool CanBeNull(Type type) => type == typeof(string) || Nullable.GetUnderlyingType(type) != null;

            private static bool IsNull(Expression e)
            {
                return (e is ConstantExpression c && c.Value == null)
                    || (e is UnaryExpression u && u.NodeType == ExpressionType.Convert && IsNull(u.Operand));
            }

            private static Expression NotNull(Expression e) => Expression.NotEqual(e, Expression.Constant(null, e.Type));
        }
    }
}
