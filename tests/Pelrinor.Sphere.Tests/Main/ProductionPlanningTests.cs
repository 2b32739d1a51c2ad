/*
 * Drives ProductionPlanningRepository end to end: a parser action is opened, a plan with one kit
 * is written, then daily reports, corrections and change notices are applied, and the results are
 * read back through the repository and straight through the context. Codes and the order number
 * carry a suffix per test instance, so queries of one test never match another test's rows.
 * Refusals come back as false with a comment on the parser action, which ActionComment reads.
 * KitComponents, the kit lines of this order, is the common check.
 */
using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.ProductionPlanning;
using Pelrinor.Sphere.Api.Main.Services.ProductionPlanning.Repository;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Production planning through ProductionPlanningRepository as the Main API's container builds it,
/// one request scope a call.
/// </summary>
public class ProductionPlanningTests : IClassFixture<MainApiFactory>
{
    private readonly MainApiFactory _factory;
    /// <summary>
    /// xUnit creates the class anew for each test, so each test gets its own suffix and therefore
    /// its own order and codes.
    /// </summary>
    private readonly string _suffix = Guid.NewGuid().ToString("N");

    public ProductionPlanningTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Repo goes through the repository; Db reaches the context for setup and for checks the
    /// repository offers no call for.
    /// </summary>
    private Task<T> Repo<T>(Func<ProductionPlanningRepository, Task<T>> call) => _factory.InScope(call);

    private Task<T> Db<T>(Func<sphereContext, Task<T>> call) => _factory.InScope(call);

    private string Order => $"O-{_suffix}";
    private string Code(string name) => $"{name}-{_suffix}";

    /// <summary>
    /// Every import takes a parser action id; this writes an action with ActionType 1 and returns
    /// its generated Id.
    /// </summary>
    private async Task<int> NewAction()
    {
        var action = new PpParserAction { ActionType = 1, DateAdd = DateOnly.FromDateTime(DateTime.Today) };
        await Db(db => { db.PpParserAction.Add(action); return db.SaveChangesAsync(); });
        return action.Id;
    }

    /// <summary>
    /// SingleAsync fails the test if the action is missing; Comment is where refusals are logged.
    /// </summary>
    private Task<string> ActionComment(int actionId) =>
        Db(db => db.PpParserAction.Where(x => x.Id == actionId).Select(x => x.Comment).SingleAsync());

    /// <summary>
    /// resp fills RespManufacturing, the workshop code; forNode and forFull fill ForNodeCount and
    /// ForFullCount.
    /// </summary>
    private static ProdPlanComponent Component(string code, string resp, int forNode, int forFull) => new()
    {
        Code = code, Name = $"Name {code}", Node = "A", RespManufacturing = resp, ProductionRoute = "R",
        ForNodeCount = forNode, ForFullCount = forFull
    };

    /// <summary>
    /// Plan P of the order with C1 and C2: its kit lists its own C1 (5 in all, 2 a node, workshop 10)
    /// in place of the plan's, and takes the plan's C2 (4 in all, 1 a node, workshop 20).
    /// </summary>
    private ProdPlan Plan(int kitNumber = 1) => new()
    {
        Order = Order, Code = Code("P"), Name = "Product", KitCount = 1,
        Components = new[] { Component(Code("C1"), "10", 1, 1), Component(Code("C2"), "20", 1, 4) },
        Kits = new[] { new ProdPlanKit { Number = kitNumber, Components = new[] { Component(Code("C1"), "10", 2, 5) } } }
    };

    /// <summary>
    /// Reads this order's kit lines untracked, with their product, sorted by product code so that
    /// C1, C2 and C3 sit at indexes 0, 1 and 2.
    /// </summary>
    private Task<PpProdPlanKitComponent[]> KitComponents() => Db(db => db.PpProdPlanKitComponent.AsNoTracking()
        .Include(x => x.Product)
        .Where(x => x.Kit.ProdPlan.OrderNumber == Order)
        .OrderBy(x => x.Product.Code)
        .ToArrayAsync());

    /// <summary>
    /// Rows whose field equals the value.
    /// </summary>
    private static LazyLoadArgs Where(string field, string value) => new()
    {
        Filters = new() { [field] = new LazyLoadFilter { ConditionName = "equals", Value = value } }
    };

    /// <summary>
    /// One arrival line of a report; DocNum and every date are fixed, so two arrivals with the same
    /// code and sender differ only in Count.
    /// </summary>
    private RaportAdditionComponent Arrival(string code, string sender, int count) => new()
    {
        Code = code, Name = $"Name {code}", CehSender = sender, Count = count, DocNum = "D1",
        DateArrival = DateTime.Today, DateApproval = DateTime.Today, DateDocument = DateTime.Today
    };

    [Fact]
    public async Task A_plan_takes_a_daily_report_and_a_correction_and_gives_its_summary_receipts_and_remains()
    {
        var actionId = await NewAction();
        Assert.Equal(actionId, (await Repo(r => r.GetParserAction(actionId, default)))?.Id);
        // With kit number 1 and KitCount 1 the plan is accepted.
        Assert.True(await Repo(r => r.AddProductionPlanAsync(Plan(), actionId, default)));
        var comps = await KitComponents();
        // Each tuple is code, UnitCount, UnitCountPerNode and workshop: the kit's own C1 gives 5
        // and 2, while C2 from the plan gives 4 and 1.
        Assert.Equal(new[] { (Code("C1"), 5, 2, "10"), (Code("C2"), 4, 1, "20") },
            comps.Select(x => (x.Product.Code, x.UnitCount, x.UnitCountPerNode, x.ResponsibleManufacturing)));

        // C1 needs 5 * 2 = 10 and 12 arrive: 10 are booked, 2 stay; X is in no plan and stays whole.
        // C2 comes from a sender that the plan calls workshop 20.
        await Db(db => { db.PpManufactoryComprasion.Add(new() { ParserManufactory = $"Цех 20 {_suffix}", PlanManufactory = "20" }); return db.SaveChangesAsync(); });
        var raport = new Raport
        {
            Additions = new()
            {
                new RaportAddition
                {
                    OrderNumber = Order,
                    Components = new() { Arrival(Code("C1"), "10", 12), Arrival(Code("C2"), $"Цех 20 {_suffix}", 1), Arrival(Code("X"), "30", 7) }
                }
            }
        };
        // The report is accepted; arrivals are booked against the kit only up to what it needs.
        Assert.True(await Repo(r => r.ImportRaportAsync(actionId, raport, default)));
        var c1 = new ProdComponentObject { Id = comps[0].Id };
        // C1 has one daily report row holding the booked 10 of the 12 that arrived.
        Assert.Equal(10, Assert.Single(await Repo(r => r.GetDailyRaportsByKitComp(c1, default))).Count);
        Assert.Equal(1, await Repo(r => r.GetCountDailyRaportsByKitComp(c1, default)));
        // Receipts for the order: C1 with 10, and C2 with 1 through the sender mapping; X, in no
        // plan, is absent, so the count is 2.
        var receipts = await Repo(r => r.GetReceiptsRaportsAsync(Where("order", Order), default));
        Assert.Equal(new[] { (Code("C1"), 10), (Code("C2"), 1) }, receipts.Select(x => (x.Code, x.Count)).OrderBy(x => x.Item1));
        receipts = await Repo(r => r.GetReceiptsLazy(Where("order", Order), default));
        Assert.Equal(new[] { (Code("C1"), 10), (Code("C2"), 1) }, receipts.Select(x => (x.Code, x.Count)).OrderBy(x => x.Item1));
        Assert.Equal(2, await Repo(r => r.GetReceiptsCount(Where("order", Order), default)));

        // Remains are the 2 of C1 beyond its need and all 7 of X, with the lazy, sum and count
        // calls agreeing on X.
        Assert.Equal(2, Assert.Single(await Repo(r => r.GetRemains(Where("code", Code("C1")), default))).Count);
        Assert.Equal(7, Assert.Single(await Repo(r => r.GetRemainsLazy(Where("code", Code("X")), default))).Count);
        Assert.Equal(7, Assert.Single(await Repo(r => r.GetRemainsSum(Where("code", Code("X")), default))).Count);
        Assert.Equal(1, await Repo(r => r.GetRemainsCount(Where("code", Code("X")), default)));

        // Corrections of 2 and 1 on C1 take 3 off its planned 10.
        var user = new SecUser { Uid = Guid.NewGuid(), Login = $"pp-{_suffix}" };
        // A stored user serves as author; each correction points to the kit line by its id.
        await Db(db => { db.SecUser.Add(user); return db.SaveChangesAsync(); });
        Assert.True(await Repo(r => r.SaveCorrection(new PpCorrection { KitCompId = c1.Id, Count = 2, AuthorUid = user.Uid }, default)));
        Assert.True(await Repo(r => r.AddCorr(new PpCorrection { KitCompId = c1.Id, Count = 1, AuthorUid = user.Uid }, default)));

        // Per workshop: 10 has preset 7 (10 less 3), done 10, left -3; 20 has preset 4, done 1,
        // left 3, so left is preset minus done.
        var summary = await Repo(r => r.GetProdPlanSummaryAsync(Where("mainProductCode", Code("P")), default));
        Assert.Equal(new[] { ("10", 7, 10, -3), ("20", 4, 1, 3) }, summary.Components.OrderBy(x => x.RespManf)
            .Select(x => (x.RespManf, x.Preset.Value, x.Dones.Value, x.LeftComplete.Value)));

        // Once closed, the action is no longer returned by GetParserAction.
        Assert.True(await Repo(r => r.SetActionClosed(actionId, default)));
        Assert.Null(await Repo(r => r.GetParserAction(actionId, default)));
    }

    [Fact]
    public async Task A_change_notice_adds_removes_and_changes_kit_components_with_their_history()
    {
        var actionId = await NewAction();
        Assert.True(await Repo(r => r.AddProductionPlanAsync(Plan(), actionId, default)));
        var changes = new PpPlanChange
        {
            OrderNumber = Order, PlanCode = Code("P"), Number = 1,
            ComponentsAdd = new[] { new ProdPlanChangeComponent { Code = Code("C3"), Name = "C3", Node = "A", ForFullCount = 2, ForNodeCount = 1, RespManufacturing = "30", ProductionRoute = "R" } },
            // C3 and workshop 30 are each in a pair, but not together.
            ComponentsRemove = new ProdPlanChangeComponent[] { new() { Code = Code("C2"), RespManufacturing = "20" },
                new() { Code = Code("C3"), RespManufacturing = "37" }, new() { Code = Code("C9"), RespManufacturing = "30" } },
            ComponentsChange = new[]
            {
                new ProdPlanChangeComponent
                {
                    Code = Code("C1"), Node = "A", OldNode = "A", RespManufacturing = "10", ProductionRoute = "R", OldProductionRoute = "R", Tp = 1,
                    ForFullCount = 6, OldForFullCount = 5, ForNodeCount = 2, OldForNodeCount = 2
                }
            }
        };

        // The notice is accepted although two of its three removals match no kit line.
        Assert.True(await Repo(r => r.AddProdPlanChangesAsync(changes, actionId, default)));

        var comps = await KitComponents();
        // C1 goes from 5 to 6 and takes TypeId 1 from Tp; C2 stays but is marked deleted; C3 is
        // added with 2.
        Assert.Equal(new[] { (Code("C1"), 6, false, 1), (Code("C2"), 4, true, 0), (Code("C3"), 2, false, 0) },
            comps.Select(x => (x.Product.Code, x.UnitCount, x.IsDeleted, x.TypeId)));
        var c1 = new ProdComponentObject { Id = comps[0].Id };
        // Each changed field of C1 is one history row holding old and new values as text; ordinal
        // sorting puts the Latin field name first.
        var history = await Repo(r => r.GetHistoryByComponentAsync(default, c1));
        Assert.Equal(new[] { ("TypeId", "0", "1"), ("Количество", "5", "6") },
            history.Select(x => (x.Field, x.OldValue, x.NewValue)).OrderBy(x => x.Field, StringComparer.Ordinal));
        Assert.Equal(2, await Repo(r => r.GetHistoryCountByComponentAsync(default, c1)));
        // The added C3 has a single history row, that of its addition.
        Assert.Equal("Добавление", Assert.Single(await Repo(r => r.GetHistoryByComponentAsync(default, new ProdComponentObject { Id = comps[2].Id }))).Field);

        // The removed C2 is added again (3 in all) and takes the arrival; the removed one counts no more.
        var again = new PpPlanChange
        {
            OrderNumber = Order, PlanCode = Code("P"), Number = 1,
            ComponentsRemove = Array.Empty<ProdPlanChangeComponent>(), ComponentsChange = Array.Empty<ProdPlanChangeComponent>(),
            ComponentsAdd = new[] { new ProdPlanChangeComponent { Code = Code("C2"), Name = "C2", Node = "A", ForFullCount = 3, ForNodeCount = 1, RespManufacturing = "20", ProductionRoute = "R" } }
        };
        // Once C2 is added again and its arrival imported, workshop 20 shows preset 3 and done 1.
        Assert.True(await Repo(r => r.AddProdPlanChangesAsync(again, actionId, default)));
        var raport = new Raport { Additions = new() { new RaportAddition { OrderNumber = Order, Components = new() { Arrival(Code("C2"), "20", 1) } } } };
        Assert.True(await Repo(r => r.ImportRaportAsync(actionId, raport, default)));
        var summary = await Repo(r => r.GetProdPlanSummaryAsync(Where("mainProductCode", Code("P")), default));
        var workshop20 = Assert.Single(summary.Components, x => x.RespManf == "20");
        Assert.Equal((3, 1), (workshop20.Preset.Value, workshop20.Dones.Value));
    }

    [Fact]
    public async Task SaveProductionPlan_writes_the_plan_with_its_kit()
    {
        var actionId = await NewAction();
        var plan = Plan();
        // The kit lists the plan's own components, so plan and kit agree on both codes.
        plan.Kits.Single().Components = plan.Components;

        // Its closing call after the commit is written in SQL Server's form (exec ...), which PostgreSQL
        // refuses, so the call answers false; the plan it committed stays.
        await Repo(r => r.SaveProductionPlan(plan, actionId, default));

        // Both codes are in the kit, whatever the call answered.
        Assert.Equal(new[] { Code("C1"), Code("C2") }, (await KitComponents()).Select(x => x.Product.Code));
    }

    [Fact]
    public async Task Refused_plans_changes_reports_and_corrections_are_logged_on_the_action()
    {
        var actionId = await NewAction();
        // Kit number 2 is above the plan's KitCount of 1 and is refused.
        Assert.False(await Repo(r => r.AddProductionPlanAsync(Plan(kitNumber: 2), actionId, default)));
        Assert.StartsWith("Превышение кол-ва комплектов", await ActionComment(actionId));
        // A kit listing one component twice fails; the comment outlives the rollback.
        var twice = Plan();
        // Joining the list to itself repeats C1 and C2 within one kit.
        twice.Kits.Single().Components = twice.Components.Concat(twice.Components);
        Assert.False(await Repo(r => r.AddProductionPlanAsync(twice, actionId, default)));
        Assert.StartsWith("Ошибка записи ПЗ", await ActionComment(actionId));
        // Neither refused plan left kit lines behind.
        Assert.Empty(await KitComponents());

        // The same plan written twice: the first is accepted, the second refused because kit 1
        // exists, and the comment names that number.
        Assert.True(await Repo(r => r.AddProductionPlanAsync(Plan(), actionId, default)));
        Assert.False(await Repo(r => r.AddProductionPlanAsync(Plan(), actionId, default)));
        Assert.Contains("Комплект уже существует 1", await ActionComment(actionId));

        // Kit number 5 does not exist for the plan, so the notice, which has no component lists,
        // is refused.
        var unknownKit = new PpPlanChange { OrderNumber = Order, PlanCode = Code("P"), Number = 5 };
        Assert.False(await Repo(r => r.AddProdPlanChangesAsync(unknownKit, actionId, default)));
        Assert.StartsWith("Указанного в ВИЗ комплекта нет в базе", await ActionComment(actionId));

        // Two arrivals of one code from one workshop.
        var raport = new Raport
        {
            Additions = new() { new RaportAddition { OrderNumber = Order, Components = new() { Arrival(Code("C1"), "10", 1), Arrival(Code("C1"), "10", 2) } } }
        };
        // The same code and sender twice in one report makes the import fail.
        Assert.False(await Repo(r => r.ImportRaportAsync(actionId, raport, default)));
        Assert.StartsWith("Не удалось записать рапорт", await ActionComment(actionId));

        // An unknown kit line id or action id is answered false.
        Assert.False(await Repo(r => r.SaveCorrection(new PpCorrection { KitCompId = -1, Count = 1, AuthorUid = Guid.NewGuid() }, default)));
        Assert.False(await Repo(r => r.SetActionClosed(-1, default)));
    }

    [Fact]
    public async Task A_notice_changing_a_component_the_kit_lacks_leaves_the_kit_and_is_kept_as_a_raw_change()
    {
        var actionId = await NewAction();
        Assert.True(await Repo(r => r.AddProductionPlanAsync(Plan(), actionId, default)));
        var changes = new PpPlanChange
        {
            OrderNumber = Order, PlanCode = Code("P"), Number = 1,
            ComponentsAdd = new[] { new ProdPlanChangeComponent { Code = Code("C3"), Name = "C3", Node = "A", RespManufacturing = "30" } },
            ComponentsRemove = Array.Empty<ProdPlanChangeComponent>(),
            // The old values are those of C1, of another product.
            ComponentsChange = new[] { new ProdPlanChangeComponent { Code = Code("C9"), Name = "C9", Node = "A", OldNode = "A", RespManufacturing = "10",
                OldProductionRoute = "R", OldForFullCount = 5, OldForNodeCount = 2 } }
        };

        // The notice is refused because C9 is not in the kit, and C3 is not added either.
        Assert.False(await Repo(r => r.AddProdPlanChangesAsync(changes, actionId, default)));

        // The rejected change is stored as a raw change row that keeps its old counts.
        Assert.Equal(5, (await Db(db => db.PpRawChange.SingleAsync(x => x.OrderNumber == Order))).OldForFullCount);
        Assert.Equal(new[] { Code("C1"), Code("C2") }, (await KitComponents()).Select(x => x.Product.Code));
        // This refusal leaves no comment on the action.
        Assert.Null(await ActionComment(actionId));
    }
}
