/*
 * Runs the Data library's sphereContext against a local PostgreSQL database, and checks the
 * LazyLoad extensions, the period and number-to-words helpers and a report model. NewContext
 * builds a fresh context each time, so rows saved in one context are read back from the database
 * rather than from tracked entities. Database rows carry a prefix unique to the run, so rows left
 * by earlier runs or other tests do not match the filters. The tests after the lazy-load one open
 * no context and work on in-memory queryables or plain objects.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.DocumentTemplates.GrammarHelper;
using Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports;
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
    /// <summary>
    /// Each call builds a new, unshared context from Npgsql options, and the caller disposes it.
    /// </summary>
    private static sphereContext NewContext() => new(new DbContextOptionsBuilder<sphereContext>()
        .UseNpgsql("Host=localhost;Database=SphereDB;Username=postgres;Password=postgres").Options);

    [Fact]
    public void EveryDbSetQueriesTheSchema()
    {
        using var context = NewContext();
        // Keeps only the properties whose type is a closed DbSet<T>, so a newly added entity set
        // is checked without editing the test.
        foreach (var set in typeof(sphereContext).GetProperties().Where(x => x.PropertyType.IsGenericType && x.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)))
        {
            // IQueryable<out T> is covariant, so for entity classes the DbSet<T> casts to
            // IQueryable<object>.
            var query = (IQueryable<object>)set.GetValue(context)!;
            // Take(1) still makes the provider translate and run SQL over the mapped table and
            // columns, while fetching at most one row. The exception is recorded rather than
            // thrown so that the failure message can name the set.
            var ex = Record.Exception(() => query.Take(1).ToList());
            // The loop stops at the first set whose query fails.
            Assert.True(ex == null, set.Name + ": " + ex?.Message);
        }
    }

    [Fact]
    public async Task LazyLoadFiltersSortsAndPages()
    {
        // The unique prefix keeps the filters to this run's rows.
        string prefix = "lazy-" + Guid.NewGuid().ToString("N");
        await using (var context = NewContext())
        {
            // Inserted as b, c, a, so the results can only come from sorting. The "other" row
            // never matches the prefix.
            context.AppTag.AddRange(new AppTag { Name = prefix + "-b" }, new AppTag { Name = prefix + "-c" }, new AppTag { Name = prefix + "-a" }, new AppTag { Name = "other" });
            await context.SaveChangesAsync();
        }

        // first=1 and rows=1 ask for the second row of one-row pages, sorted ascending by name.
        // The prefix is upper-cased, so the three matches show that startsWith ignores case. The
        // "global" value x appears in none of these names, and the expected count of 3 shows it
        // removes none of them.
        var args = JsonSerializer.Deserialize<LazyLoadArgs>(
            """{"first":1,"rows":1,"sortField":"name","sortOrder":1,"filters":{"name":{"matchMode":"startsWith","value":"P"},"global":{"value":"x"}}}""".Replace("\"P\"", "\"" + prefix.ToUpper() + "\""));
        await using (var context = NewContext())
        {
            // Sorted ascending the rows are a, b, c; skipping one and taking one gives b.
            var page = await context.AppTag.LazyLoadAsync(args);
            Assert.Equal(prefix + "-b", Assert.Single(page).Name);
            // The count applies the filters but not the paging, so all three prefixed rows count.
            Assert.Equal(3, await context.AppTag.LazyGetCountAsync(args));

            // Sorted descending the rows are c, b, a, and an offset of 1 still lands on b. Offset
            // is the property that "first" set.
            args.SortOrder = -1;
            Assert.Equal(prefix + "-b", Assert.Single(await context.AppTag.LazyLoadAsync(args)).Name);
            args.Offset = 0;
            Assert.Equal(prefix + "-c", Assert.Single(await context.AppTag.LazyLoadAsync(args)).Name);

            // An equals filter on a name that no row has, with no sort or paging given.
            var none = JsonSerializer.Deserialize<LazyLoadArgs>(
                """{"filters":{"name":{"matchMode":"equals","value":"P"}}}""".Replace("\"P\"", "\"" + prefix + "-none\""));
            Assert.Empty(await context.AppTag.LazyLoadAsync(none));
            Assert.Equal(0, await context.AppTag.LazyGetCountAsync(none));
        }
    }

    [Fact]
    public void WholePartFilterTakesTheWholeUnit()
    {
        // Values on either side of the whole numbers 3 and 4.
        var rows = new double?[] { 2.99, 3, 3.95, 4 }.Select(x => new LpSout { ClassOfConditions = x }).AsQueryable();
        // With wholePartEqualCondition and value 3, only values whose whole part is 3 are kept: 3
        // and 3.95 stay, while 2.99 and 4 go. The key is the property's camel-case name.
        var filter = new Dictionary<string, LazyLoadFilter> { ["classOfConditions"] = new() { ConditionName = "wholePartEqualCondition", Value = 3 } };
        Assert.Equal(new double?[] { 3, 3.95 }, rows.LazyFilter(filter).Select(x => x.ClassOfConditions));
    }

    [Fact]
    public void WeeksStartOnMondayAndAnOpenEndLeavesTheOtherOne()
    {
        // (Sunday is the day that showed the fault: the week then began on the next Monday)
        var week = new Period(FilterPeriod.НЕДЕЛЯ).Start!.Value;
        // The current week starts on a Monday within the last six days, or on today when today is
        // Monday.
        Assert.Equal(DayOfWeek.Monday, week.DayOfWeek);
        Assert.InRange((DateTime.Today - week.Date).Days, 0, 6);
        // The previous week starts exactly seven days before.
        Assert.Equal(week.AddDays(-7), new Period(FilterPeriod.НЕДЕЛЯ_прошлая).Start);

        var jan31 = new DateTimeOffset(2025, 1, 31, 0, 0, 0, TimeSpan.Zero);
        // An unbounded period intersected with one that ends on 31 January keeps that end, so a
        // null bound does not replace a set one.
        Assert.Equal(jan31, Period.IntersectMax(new Period(null, null), new Period(null, jan31))!.Value.End);
    }

    [Fact]
    public void NumbersInWordsAreFeminineOnlyInThousands()
    {
        var words = new NumberToStringFormatter();
        // In 2_001_017 the thousands take the feminine одна, while 1_000_000_018 keeps the
        // masculine один, and its empty groups are not spelled out.
        Assert.Equal("два миллиона одна тысяча семнадцать", words.Format(2_001_017));
        Assert.Equal("один миллиард восемнадцать", words.Format(1_000_000_018L));
    }

    [Fact]
    public void AdmonitionsReportOfALetterAndAContractNamesAndNumbersTheLetter()
    {
        // The letter's send number L-1, not the contract number C-1, must name the report file and
        // serve as its number.
        var report = new RatificationAdmonitionsReport(new RatProcView(), new[] { new RatProcStepView() },
            new DocLetterView { SubtypeId = 1, NumberSend = "L-1" },
            new DocContractView { ContractNumber = "C-1", Customer = new DocContractPartyView(), PriceCurrencyId = 1 },
            Array.Empty<RatProcessAdmonition>(), "user");
        Assert.Contains("№L-1", report.FileName);
        Assert.Equal("L-1", report.Number);
    }
}
