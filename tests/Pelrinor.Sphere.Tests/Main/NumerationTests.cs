/*
 * Checks NumerationService. A template and its counter are added together as a DocNumeration, then
 * numbers are drawn for documents, stored back in the counter and written to the registry. Type is
 * drawn at random from 1000 upward and the org unit is a new Guid, so each numerator is found only
 * by its own keys in the shared database. A generated number is text: the template's Prefix
 * followed by the counter value.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Numeration;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Numerators through NumerationService as the Main API's container builds it.
/// </summary>
public class NumerationTests : IClassFixture<MainApiFactory>
{
    private readonly MainApiFactory _factory;

    public NumerationTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    private Task<T> Numeration<T>(Func<NumerationService, Task<T>> call) => _factory.InScope(call);

    [Fact]
    public async Task A_numerator_gives_numbers_in_order_and_registers_them()
    {
        var orgUnit = Guid.NewGuid();
        // Type, subtype, kind and org unit together select the numerator in every later call.
        var (type, subtype, kind) = (Random.Shared.Next(1000, int.MaxValue), 2, 3);
        // The counter starts at "0", so the first number drawn is 1; IsToRegistry has each
        // generated number written to the registry.
        var added = await Numeration(s => s.AddDocNumeration(new DocNumeration(
            new DocNumerationTemplates { TemplateName = $"Numerator {orgUnit}", Prefix = "Н-", Type = type, Subtype = subtype, Kind = kind, OrgUnitUid = orgUnit, IsToRegistry = true },
            new DocNumerationCounters { Counter = "0", MacroType = 0 })));
        // A nonzero counter Id shows the counter row was stored.
        Assert.NotEqual(0, added.Counter.Id);

        var (first, second) = (Guid.NewGuid(), Guid.NewGuid());
        // Each call returns prefix plus the next value: "Н-" with 1, then with 2.
        Assert.Equal("Н-1", await Numeration(s => s.GeneratedDocNumeration(first, type, subtype, kind, orgUnit, Guid.NewGuid(), "Author")));
        Assert.Equal("Н-2", await Numeration(s => s.GeneratedDocNumeration(second, type, subtype, kind, orgUnit, Guid.NewGuid(), "Author")));

        var found = await Numeration(s => s.GetDocNumeration(type, subtype, kind, orgUnit));
        // The counter now holds "2", the last number given, and the lookup returns the template
        // that was added.
        Assert.Equal(("2", added.Template.Id), (found.Counter.Counter, found.Template.Id));
        var registry = await Numeration(s => s.GetNumerationRegistry(type, subtype, kind, null));
        // The registry lists the newer number first; filtering on the two document Guids keeps out
        // rows written by other tests.
        Assert.Equal(new[] { "Н-2", "Н-1" }, registry.Where(x => x.DocUid == first || x.DocUid == second).Select(x => x.TextNumberGenerated));
    }

    [Fact]
    public async Task A_new_year_or_day_moves_the_counter_once_for_all_the_numbers_of_one_call()
    {
        // Yearly: starts again at 1; "Numbers": a new day skips two numbers, registered as skipped
        foreach (var (macroType, numbers, skipped) in new[] { (1, "1 2 3", ""), (2, "3 4 5", "1 2") })
        {
            // Each pass builds its own numerator whose counter was last used 370 days ago, so both
            // a new year and a new day have passed since.
            var orgUnit = Guid.NewGuid();
            var type = Random.Shared.Next(1000, int.MaxValue);
            await Numeration(s => s.AddDocNumeration(new DocNumeration(
                new DocNumerationTemplates { TemplateName = $"Numerator {orgUnit}", Prefix = "", Type = type, Subtype = 2, Kind = 3, OrgUnitUid = orgUnit },
                new DocNumerationCounters { Counter = "10", MacroType = macroType, DateGenerated = DateTime.Today.AddDays(-370) })));
            // Three numbers come from one call, starting at counter 10: MacroType 1 gives 1 2 3,
            // and MacroType 2 gives 3 4 5.
            Assert.Equal(numbers, string.Join(" ", await Numeration(s => s.GeneratedDocNumerations(Guid.NewGuid(), type, 2, 3, orgUnit, Guid.NewGuid(), "Author", 3))));
            var registry = await Numeration(s => s.GetSkippedNumerationRegistry(type, 2, 3, null));
            // Skipped numbers are sorted before joining so registry order plays no part; for
            // MacroType 1 the join is empty.
            Assert.Equal(skipped, string.Join(" ", registry.Select(x => x.NumberGenerated).Order()));
        }
    }

    [Fact]
    public async Task Without_a_numerator_nothing_is_numbered()
    {
        var orgUnit = Guid.NewGuid();
        // With no numerator for these keys, generation answers an empty string, while the lookup
        // answers null.
        Assert.Equal(string.Empty, await Numeration(s => s.GeneratedDocNumeration(Guid.NewGuid(), 1, 2, 3, orgUnit, Guid.NewGuid(), "Author")));
        Assert.Null(await Numeration(s => s.GetDocNumeration(1, 2, 3, orgUnit)));
        Assert.Null(await Numeration(s => s.AddDocNumeration(null)));
        Assert.Null(await Numeration(s => s.AddNumeratorRegistry(null)));
    }
}
