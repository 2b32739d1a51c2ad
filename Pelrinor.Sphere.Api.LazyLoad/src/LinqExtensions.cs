/*
 * Orders an IQueryable by a property named at run time. Each method builds x => x.Property, looks
 * up the Queryable method closed over T and the property's type, and invokes it through
 * reflection, because the key type is only known at run time.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Pelrinor.Sphere.Api.LazyLoad.Internal.Extensions;

namespace Pelrinor.Sphere.Api.LazyLoad
{
    internal static class LinqExtensions
    {
        public static IOrderedQueryable<T> OrderBy<T>(this IQueryable<T> query, string propertyName)
        {
            var parameter = ExpressionExtensions.Parameter<T>();
            var property = parameter.Property(propertyName);
            var lambda = ExpressionExtensions.Lambda(property, parameter);
            var genericMethod = typeof(Queryable).GetGenericMethod(nameof(Queryable.OrderBy), 2, new[] {typeof(T), property.Type});
            return genericMethod.GetOrderedQuery(query, lambda);
        }

        public static IOrderedQueryable<T> OrderByDescending<T>(this IQueryable<T> query, string propertyName)
        {
            var parameter = ExpressionExtensions.Parameter<T>();
            var property = parameter.Property(propertyName);
            var lambda = ExpressionExtensions.Lambda(property, parameter);
            var genericMethod = typeof(Queryable).GetGenericMethod(nameof(Queryable.OrderByDescending), 2, new[] {typeof(T), property.Type});
            return genericMethod.GetOrderedQuery(query, lambda);
        }

        /// <summary>
        /// Invoke passes the source and the lambda as the two arguments of the static Queryable
        /// method. The cast holds because OrderBy and OrderByDescending both return
        /// IOrderedQueryable&lt;T&gt;.
        /// </summary>
        private static IOrderedQueryable<T> GetOrderedQuery<T>(this MethodInfo method, IQueryable<T> source, LambdaExpression lambda)
            => (IOrderedQueryable<T>) method.Invoke(null, new object[] {source, lambda});
    }
}
