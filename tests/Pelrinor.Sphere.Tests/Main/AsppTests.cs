/*
 * Drives AsppRepository end to end against the database that MainApiFactory sets up. Each test
 * makes its own rows, tagged with a fresh Guid suffix so that codes and numbers from different
 * tests and runs do not clash, then reads them back through the listing, counting, audit and
 * report calls. ImportProcess and AddOrder build the starting state. The first test follows an
 * order from creation, through a document change, to its material totals. The second checks that a
 * customizable process counts the materials the document chose instead of its own, and the third
 * passes ids that no row has.
 */
using Pelrinor.Sphere.Api.Data.Aspp;
using Pelrinor.Sphere.Api.Data.Aspp.Reports;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Aspp.Repository;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Orders, documents, components, processes, materials, their audit and reports through
/// AsppRepository as the Main API's container builds it, one request scope a call.
/// </summary>
public class AsppTests : IClassFixture<MainApiFactory>
{
    private readonly MainApiFactory _factory;

    public AsppTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    private Task<T> Aspp<T>(Func<AsppRepository, Task<T>> call) => _factory.InScope(call);

    /// <summary>
    /// Both ends are today's date at midnight. The tests expect documents dated DateTime.Now to
    /// fall inside this period and outside one that ends a day earlier.
    /// </summary>
    private static readonly Period Today = new(DateTimeOffset.Now.Date, DateTimeOffset.Now.Date);

    /// <summary>
    /// A process with one material of its own, each with its own unit, stored by the program's
    /// import; the material comes back with its new id.
    /// </summary>
    private async Task<(AsppTechProcess Process, AsppMaterial Material)> ImportProcess(string suffix, bool customizable, double materialCount)
    {
        // Codes take the first eight characters of the 32-character suffix. The process unit adds
        // a P prefix, so its code differs from the material's unit.
        var unit = new AsppUnit { Code = $"U{suffix[..8]}", Name = $"Unit {suffix}" };
        // The material gets a new unit instance with the same code and name rather than the unit
        // object itself. The first test later expects this name back as a component's unit name.
        var material = new AsppMaterial { Code = $"M-{suffix}", Name = $"Material {suffix}", Unit = new AsppUnit { Code = unit.Code, Name = unit.Name }, UnitCount = materialCount };
        var process = new AsppTechProcess { Code = $"P-{suffix}", Name = $"Process {suffix}", Customizable = customizable,
            Unit = new AsppUnit { Code = $"P{suffix[..8]}", Name = $"Process unit {suffix}" }, Materials = new[] { material } };
        // The import must answer true. After it, the tests read the ids it gave process,
        // process.Unit and material from these same objects.
        Assert.True(await Aspp(r => r.AddMaterialsAndProcessesAsync(new[] { process })));
        return (process, material);
    }

    /// <summary>
    /// The number is padded with spaces on purpose, because callers expect it back trimmed.
    /// </summary>
    private Task<AsppOrder> AddOrder(string suffix) => Aspp(r => r.AddOrder(new AsppOrder { Number = $" O-{suffix} " }, default));

    [Fact]
    public async Task An_order_with_a_document_two_components_a_material_and_a_process_is_listed_changed_audited_and_reported()
    {
        // FindDetailsAsync searches by this suffix below, so it also keeps this test's components
        // apart from any others.
        var suffix = Guid.NewGuid().ToString("N");
        var user = new SecUser { Uid = Guid.NewGuid(), Login = $"aspp-{suffix}", Displaytxt = $"Aspp user {suffix}" };
        // The user row is stored first, straight through sphereContext, so that the audit entries
        // below are written for a user that exists.
        await _factory.InScope<sphereContext, int>(db => { db.Add(user); return db.SaveChangesAsync(); });

        var (process, material) = await ImportProcess(suffix, false, 2);
        // Component 1 uses the imported material at 3 a unit instead of the 2 it was imported
        // with. Component 2 has no materials and takes the material's unit.
        Assert.True(await Aspp(r => r.AddComponents(new[]
        {
            new AsppComponent { Code = $"C1-{suffix}", Name = $"Component 1 {suffix}", Unit = process.Unit, Materials = new[] { new AsppMaterial { Id = material.Id, UnitCount = 3 } } },
            new AsppComponent { Code = $"C2-{suffix}", Name = $"Component 2 {suffix}", Unit = material.Unit, Materials = Array.Empty<AsppMaterial>() }
        })));
        // Ordering by code puts C1 before C2, so components[0] is the one that carries the
        // material.
        var components = (await Aspp(r => r.FindDetailsAsync(null, suffix))).OrderBy(c => c.Code).ToArray();
        Assert.Equal(new[] { $"Process unit {suffix}", $"Unit {suffix}" }, components.Select(c => c.Unit.Name));
        // The component keeps its own count of 3 for the material, not the material's 2.
        Assert.Equal(3.0, Assert.Single(await Aspp(r => r.GetComponentMaterials(components[0].Id, default))).UnitCount);

        var order = await AddOrder(suffix);
        // The padded number came back trimmed.
        Assert.Equal($"O-{suffix}", order.Number);
        Assert.True(await Aspp(r => r.AuditCreatedOrder(user.Uid, order, default)));
        // The document refers to the process and the components by Id only and gives its own
        // volumes: 5 process units, and 4 and 1 of the two components.
        var doc = await Aspp(r => r.AddDocument(new AsppDocument
        {
            Number = $" D-{suffix} ", Order = order, DateCreate = DateTime.Now,
            Processes = new[] { new AsppTechProcess { Id = process.Id, UnitCount = 5 } },
            Components = new[] { new AsppComponent { Id = components[0].Id, UnitCount = 4 }, new AsppComponent { Id = components[1].Id, UnitCount = 1 } }
        }, default));
        Assert.Equal(($"D-{suffix}", order.Number), (doc.Number, doc.Order.Number));
        Assert.True(await Aspp(r => r.AuditCreatedDocument(user.Uid, doc, default)));

        // Filters by the exact order number. The count call takes the same arguments and must
        // agree with the listing.
        var byNumber = new LazyLoadArgs { Filters = new() { ["number"] = new LazyLoadFilter { ConditionName = "equals", Value = order.Number } } };
        Assert.Equal(order.Id, Assert.Single(await Aspp(r => r.GetOrders(byNumber))).Id);
        Assert.Equal(1, await Aspp(r => r.GetOrdersCount(byNumber)));
        // A second document of the order: the filter on the number lists and counts only the first.
        var second = await Aspp(r => r.AddDocument(new AsppDocument { Number = $"D2-{suffix}", Order = order, DateCreate = DateTime.Now }, default));
        Assert.NotNull(second);
        var byDocNumber = new LazyLoadArgs { Filters = new() { ["number"] = new LazyLoadFilter { ConditionName = "equals", Value = doc.Number } } };
        // Filtering by the first document's trimmed number leaves only that document out of the
        // order's two.
        Assert.Equal(doc.Id, Assert.Single(await Aspp(r => r.GetDocuments(order.Id, byDocNumber, default))).Id);
        // With the filter the order has one document; without it, two.
        Assert.Equal((1, 2), (await Aspp(r => r.GetDocumentsCount(order.Id, byDocNumber, default)), await Aspp(r => r.GetDocumentsCount(order.Id, new LazyLoadArgs(), default))));
        // Volumes come back from each document link, ordered by code: 4 for C1 and 1 for C2.
        Assert.Equal(new[] { 4.0, 1.0 }, (await Aspp(r => r.GetComponents(doc.Id, default))).OrderBy(c => c.Code).Select(c => c.UnitCount.Value));
        Assert.Equal(5.0, Assert.Single(await Aspp(r => r.GetProcesses(doc.Id, default))).UnitCount);
        // GetTechProcesses returns the process with its own material at the imported 2 a unit, not
        // scaled by the document's 5.
        Assert.Equal(2.0, Assert.Single(Assert.Single(await Aspp(r => r.GetTechProcesses(doc.Id))).Materials).UnitCount);

        // The document changes: the first component's volume grows and the second one goes.
        doc.Components = new[] { new AsppComponent { Id = components[0].Id, UnitCount = 6 } };
        // Replacing Components and updating drops C2 and sets C1 to 6. The returned document takes
        // the place of doc.
        doc = await Aspp(r => r.UpdateDocument(doc, default));
        Assert.Equal(6.0, Assert.Single(await Aspp(r => r.GetDocComponents(doc.Id, default))).UnitCount);
        // The second document takes the component and lets it go again: the first keeps it.
        Assert.True(await Aspp(r => r.AddComponent(second.Id, new AsppComponent { Id = components[0].Id, UnitCount = 1 }, default)));
        Assert.True(await Aspp(r => r.RemoveComponent(second.Id, components[0].Id, default)));
        Assert.Equal(6.0, Assert.Single(await Aspp(r => r.GetDocComponents(doc.Id, default))).UnitCount);
        Assert.True(await Aspp(r => r.AuditUpdatedDocument(user.Uid, doc, default)));
        // The database dates each entry.
        Assert.Equal(new[] { ((int)AsppAuditOrderActionTypes.Add, DateTime.Today) }, await _factory.InScope<sphereContext, (int, DateTime)[]>(async db =>
            (await db.AsppAuditOrders.Where(a => a.OrderId == order.Id && a.UserUid == user.Uid).ToArrayAsync()).Select(a => (a.ActionType, a.ActionDate.Date)).ToArray()));
        // The document's audit entries, in Id order, are the creation followed by the update.
        Assert.Equal(new[] { (int)AsppAuditDocActionTypes.Add, (int)AsppAuditDocActionTypes.Update }, await _factory.InScope<sphereContext, int[]>(db =>
            db.AsppAuditDocuments.Where(a => a.DocumentId == doc.Id && a.UserUid == user.Uid).OrderBy(a => a.Id).Select(a => a.ActionType).ToArrayAsync()));

        // 3 a component times 6 components, and 2 a process unit times 5 units.
        var orderReport = await Aspp(r => r.GetOrderReport(new AsppOrderReportRequest { Order = order, Period = Today }, default));
        var reported = Assert.Single(orderReport.Materials);
        // Worked: 3 × 6 = 18 from C1, plus 2 × 5 = 10 from the process, gives 28, reported in the
        // material's own unit.
        Assert.Equal((material.Id, $"Unit {suffix}", 28.0), (reported.Id, reported.UnitName, reported.UnitCount));
        // A period with no start that ends yesterday leaves out the document dated now, so the
        // report has no materials.
        Assert.Empty((await Aspp(r => r.GetOrderReport(new AsppOrderReportRequest { Order = order, Period = new Period(null, DateTimeOffset.Now.AddDays(-1)) }, default))).Materials);

        // The material report takes the other view: the same 28 as the material's total, then
        // split by order and by document.
        var materialReport = await Aspp(r => r.GetMaterialReport(Today, material.Id, default));
        var reportedOrder = Assert.Single(materialReport.Orders);
        Assert.Equal((28.0, order.Number, 28.0), (materialReport.UnitCount, reportedOrder.Number, reportedOrder.MaterialUnitCount));
        // The second document has no components or processes, so only doc appears under the order.
        Assert.Equal((doc.Number, 28.0), (Assert.Single(reportedOrder.Documents).Number, reportedOrder.Documents[0].MaterialUnitCount));
    }

    [Fact]
    public async Task A_customizable_process_counts_the_materials_the_document_chose_for_it()
    {
        var suffix = Guid.NewGuid().ToString("N");
        // Customizable process whose own material counts 7 a unit.
        var (process, own) = await ImportProcess(suffix, true, 7);
        // The new material names only the process unit's Id, and the repository fills in the
        // unit's name, as the next assertion checks.
        var chosen = await Aspp(r => r.AddMaterial(new AsppMaterial { Code = $"MC-{suffix}", Name = $"Chosen {suffix}", Unit = new AsppUnit { Id = process.Unit.Id } }));
        Assert.Equal($"Process unit {suffix}", chosen.Unit.Name);

        var order = await AddOrder(suffix);
        // The document uses 2 process units and chooses 1.5 of the new material per unit in place
        // of the process's own material.
        process.UnitCount = 2;
        process.Materials = new[] { new AsppMaterial { Id = chosen.Id, UnitCount = 1.5 } };
        var doc = await Aspp(r => r.AddDocument(new AsppDocument { Number = $"D-{suffix}", Order = order, DateCreate = DateTime.Now, Processes = new[] { process } }, default));

        var reported = Assert.Single((await Aspp(r => r.GetOrderReport(new AsppOrderReportRequest { Order = order, Period = Today }, default))).Materials);
        // Worked: 1.5 × 2 = 3 of the chosen material. The process's own material at 7 is not
        // counted.
        Assert.Equal((chosen.Id, 3.0), (reported.Id, reported.UnitCount));
        // For the same reason, the own material's report lists no orders.
        Assert.Empty((await Aspp(r => r.GetMaterialReport(Today, own.Id, default))).Orders);
        Assert.Equal(doc.Id, Assert.Single(Assert.Single((await Aspp(r => r.GetMaterialReport(Today, chosen.Id, default))).Orders).Documents).Id);

        // The document drops the chosen material: the report no longer counts it.
        process.Materials = Array.Empty<AsppMaterial>();
        // With an empty material list the choice is removed, and the report has no materials at
        // all: the own material is not counted back in.
        doc.Processes = new[] { process };
        Assert.NotNull(await Aspp(r => r.UpdateDocument(doc, default)));
        Assert.Empty((await Aspp(r => r.GetOrderReport(new AsppOrderReportRequest { Order = order, Period = Today }, default))).Materials);
    }

    [Fact]
    public async Task Calls_on_what_is_not_there_are_refused()
    {
        var suffix = Guid.NewGuid().ToString("N");
        // The tests use -1 as an id that no stored row has.
        var missing = new AsppOrder { Id = -1, Number = $"O-{suffix}" };

        // Adding or updating a document for a missing order answers null rather than throwing.
        Assert.Null(await Aspp(r => r.AddDocument(new AsppDocument { Number = $"D-{suffix}", Order = missing, DateCreate = DateTime.Now }, default)));
        Assert.Null(await Aspp(r => r.UpdateDocumentAsync(new AsppDocument { Id = -1, Number = $"D-{suffix}", Order = missing }, default)));
        // Linking a component or process to a missing document answers false, and so does deleting
        // a missing component link.
        Assert.False(await Aspp(r => r.AddComponent(-1, new AsppComponent { Id = -1 }, default)));
        Assert.False(await Aspp(r => r.AddTechProcess(-1, new AsppTechProcess { Id = -1 }, default)));
        Assert.False(await Aspp(r => r.DeleteDocComponent(-1, -1, default)));
        Assert.True(await Aspp(r => r.RemoveProcess(-1, -1, default)));
        Assert.False(await Aspp(r => r.AuditCreatedOrder(Guid.NewGuid(), missing, default)));
        // Listing or counting orders with no arguments answers null, not an empty result.
        Assert.Null(await Aspp(r => r.GetOrders(null)));
        Assert.Null(await Aspp(r => r.GetOrdersCount(null)));
        // Reports for a missing order or material answer null.
        Assert.Null(await Aspp(r => r.GetOrderReport(new AsppOrderReportRequest { Order = missing, Period = Today }, default)));
        Assert.Null(await Aspp(r => r.GetMaterialReport(Today, -1, default)));
    }
}
