/*
 * Checks ProductionCalendarCache: it holds nothing until set, then gives back the same days in the
 * same order with their Uid and author text. One day of the month is left out, and only the two
 * days typed Working are expected among the working days.
 */
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.ProductionCalendar.Repository.Cache;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// The production calendar kept by ProductionCalendarCache as the Main API's container builds it.
/// </summary>
public class ProductionCalendarTests : IClassFixture<MainApiFactory>
{
    private readonly MainApiFactory _factory;

    public ProductionCalendarTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task Working_days_are_read_back_from_the_cached_calendar()
    {
        // Before any set, GetProductionCalendars answers null rather than an empty list.
        Assert.Null(await _factory.InScope<ProductionCalendarCache, IEnumerable<AppProductionCalendar>>(c => c.GetProductionCalendars(default)));

        // Id reuses the day number, so each day is distinct, and Date is built from that same
        // number.
        AppProductionCalendar Day(int day, ProductionCalendarDayTypeEnum type) =>
            new() { Id = day, Uid = Guid.NewGuid(), Date = new DateTime(2025, 5, day), TypeId = (int)type, UserAddTxt = "Planner" };
        AppProductionCalendar[] days =
        [
            Day(1, ProductionCalendarDayTypeEnum.Holiday), Day(2, ProductionCalendarDayTypeEnum.Working),
            Day(3, ProductionCalendarDayTypeEnum.Weekend), Day(5, ProductionCalendarDayTypeEnum.Working)
        ];
        // SetProductionCalendars gives no value, so the lambda returns true to fit InScope's
        // Task<T> form.
        await _factory.InScope<ProductionCalendarCache, bool>(async c => { await c.SetProductionCalendars(days); return true; });

        var calendar = await _factory.InScope<ProductionCalendarCache, IEnumerable<AppProductionCalendar>>(c => c.GetProductionCalendars(default));
        Assert.Equal(new[] { days[1].Date, days[3].Date },
            calendar.Where(x => x.TypeId == (int)ProductionCalendarDayTypeEnum.Working).Select(x => x.Date));
        // Order, Uid and UserAddTxt all come back unchanged from the cache.
        Assert.Equal(days.Select(x => (x.Uid, x.UserAddTxt)), calendar.Select(x => (x.Uid, x.UserAddTxt)));
    }
}
