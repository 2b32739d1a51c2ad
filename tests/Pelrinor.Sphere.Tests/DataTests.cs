using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Xunit;

namespace Pelrinor.Sphere.Tests;

/// <summary>
/// The Data library's context against the db/ schema, and the LazyLoad helpers over it
/// </summary>
public class DataTests
{
    private static sphereContext NewContext() => new(new DbContextOptionsBuilder<sphereContext>()
        .UseNpgsql("Host=localhost;Database=SphereDB;Username=postgres;Password=postgres").Options);

    [Fact]
    public void EveryDbSetQueriesTheSchema()
    {
        using var context = NewContext();
        foreach (var set in typeof(sphereContext).GetProperties().Where(x => x.PropertyType.IsGenericType && x.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)))
        {
            var query = (IQueryable<object>)set.GetValue(context)!;
            var ex = Record.Exception(() => query.Take(1).ToList());
            Assert.True(ex == null, set.Name + ": " + ex?.Message);
        }
    }

    [Fact]
    public async Task LazyLoadFiltersSortsAndPages()
    {
        string prefix = "lazy-" + Guid.NewGuid().ToString("N");
        await using (var context = NewContext())
        {
            context.AppTag.AddRange(new AppTag { Name = prefix + "-b" }, new AppTag { Name = prefix + "-c" }, new AppTag { Name = prefix + "-a" }, new AppTag { Name = "other" });
            await context.SaveChangesAsync();
        }

        var args = JsonSerializer.Deserialize<LazyLoadArgs>(
            """{"first":1,"rows":1,"sortField":"name","sortOrder":1,"filters":{"name":{"matchMode":"startsWith","value":"P"},"global":{"value":"x"}}}""".Replace("\"P\"", "\"" + prefix.ToUpper() + "\""));
        await using (var context = NewContext())
        {
            var page = await context.AppTag.LazyLoadAsync(args);
            Assert.Equal(prefix + "-b", Assert.Single(page).Name);
            Assert.Equal(3, await context.AppTag.LazyGetCountAsync(args));

            args.SortOrder = -1;
            Assert.Equal(prefix + "-b", Assert.Single(await context.AppTag.LazyLoadAsync(args)).Name);
            args.Offset = 0;
            Assert.Equal(prefix + "-c", Assert.Single(await context.AppTag.LazyLoadAsync(args)).Name);

            var none = JsonSerializer.Deserialize<LazyLoadArgs>(
                """{"filters":{"name":{"matchMode":"equals","value":"P"}}}""".Replace("\"P\"", "\"" + prefix + "-none\""));
            Assert.Empty(await context.AppTag.LazyLoadAsync(none));
            Assert.Equal(0, await context.AppTag.LazyGetCountAsync(none));
        }
    }
}
