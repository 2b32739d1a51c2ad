/*
 * Applies client paging arguments to an IQueryable in a fixed order: filter, then sort, then skip
 * and take, then materialize. Sorting before Skip and Take is what gives each page a defined set
 * of rows. LazyGetCountAsync applies only the filters, so its count is the filtered total before
 * paging. HandleLazyArgs and LazyLoad run the same chain synchronously.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.LazyLoad.Internal;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.LazyLoad
{
    public static class LazyLoadExtension
    {
        public static async Task<IEnumerable<T>> LazyLoadAsync<T>(this IQueryable<T> source, LazyLoadArgs args, CancellationToken ct = default)
        {
            return await source.LazyFilter(args.Filters).Sort(args.SortField, args.SortOrder).Limit(args.Offset, args.Count).ToArrayAsync(ct);
        }

        public static Task<int> LazyGetCountAsync<T>(this IQueryable<T> source, LazyLoadArgs args, CancellationToken ct = default)
        {
            return source.LazyFilter(args.Filters).CountAsync(ct);
        }

        public static IQueryable<T> LazyFilter<T>(this IQueryable<T> source, IReadOnlyCollection<KeyValuePair<string, LazyLoadFilter>> filters)
        {
            if (filters == null || filters.Count == 0) return source;
            
            // Entries keyed "global" are dropped before per-property handling. ToDictionary throws
            // ArgumentException if the same key appears twice.
            filters = filters.Where(x => x.Key != "global").ToDictionary(x => x.Key, x => x.Value);
            
            if (filters.Count == 0) return source;
            // A JsonElement whose text IsUndefined is passed on as null. Each remaining entry
            // becomes its own Where, so filters combine with AND. The key, with its first letter
            // uppercased, names the property, so key "age" with condition "gt" and value 30
            // becomes Where(x => x.Age > 30).
            return filters.Select(x => x.Value.Value is JsonElement je && je.ToString().IsUndefined()
                    ? (x.Key, x.Value.ConditionName, null)
                    : (x.Key, x.Value.ConditionName, x.Value.Value))
                .Aggregate(source, 
                    (current, filter) => current.Where(
                        FilterConditions.GetConditionByClientSideName<T>(filter.Item2)(filter.Item1.UpperFirstChar(), filter.Item3)
                    ));
        }

        private static IQueryable<T> Sort<T>(this IQueryable<T> source, string propertyName, int? sortOrder)
        {
            // A missing field falls back to Id. Only a positive sortOrder sorts ascending; null, 0
            // or a negative value sorts descending, because the lifted comparison null > 0 is
            // false.
            propertyName = propertyName.IsUndefined() ? "Id" : propertyName.UpperFirstChar();
            return sortOrder > 0 ? source.OrderBy(propertyName) : source.OrderByDescending(propertyName);
        }

        private static IQueryable<T> Limit<T>(this IQueryable<T> source, int? offset, int? count)
        {
            // A null, zero or negative offset skips nothing, and such a count takes everything, so
            // count 0 returns every row after the offset.
            if (offset.HasValue && offset > 0) source = source.Skip(offset.Value);
            return count.HasValue && count > 0 ? source.Take(count.Value) : source;
        }

        [Obsolete("Use async method - LazyLoadAsync")]
        public static IQueryable<T> HandleLazyArgs<T>(this IQueryable<T> source, LazyLoadArgs args)
        {
            return source.LazyFilter(args.Filters).Sort(args.SortField, args.SortOrder).Limit(args.Offset, args.Count);
        }
        
        [Obsolete("Use async method - LazyLoadAsync")]
        public static IEnumerable<T> LazyLoad<T>(this IQueryable<T> source, LazyLoadArgs args)
        {
            return source.LazyFilter(args.Filters).Sort(args.SortField, args.SortOrder).Limit(args.Offset, args.Count).ToArray();
        }
    }
}
