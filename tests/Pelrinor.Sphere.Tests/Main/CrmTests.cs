/*
 * Exercises CRMService against the Main API's database through the shared MainApiFactory fixture,
 * with every call sent through the Crm helper to the fixture's InScope. The first test follows one
 * partner type through a partner, its employees, filtered lookups, an update and removal. A random
 * suffix keeps its names, INNs and searches apart from other rows in the same database. The second
 * test checks that calls missing their input answer null or false rather than throwing.
 */
using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.CRM;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// CRM partners, their types and employees through CRMService as the Main API's container builds it.
/// </summary>
public class CrmTests : IClassFixture<MainApiFactory>
{
    private readonly MainApiFactory _factory;

    public CrmTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Every assertion below goes through this helper, so the tests never keep a CRMService
    /// instance between steps.
    /// </summary>
    private Task<T> Crm<T>(Func<CRMService, Task<T>> call) => _factory.InScope(call);

    /// <summary>
    /// Lazy-load arguments with a single filter on one field; the mode is the condition name, and
    /// the tests use "equals" and "contains".
    /// </summary>
    private static LazyLoadArgs Filter(string field, string mode, object value) => new()
    {
        Filters = new() { [field] = new LazyLoadFilter { ConditionName = mode, Value = value } }
    };

    [Fact]
    public async Task A_partner_of_a_type_gets_an_employee_found_by_a_filter_and_is_removed_with_it()
    {
        // The "N" format gives 32 hex digits. suffix[..12] is the first INN and suffix[12..24] the
        // second, so each run uses its own values.
        var suffix = Guid.NewGuid().ToString("N");
        var type = await Crm(s => s.AddPartnerType(new CrmPartnerType { Name = "ООО", FullName = "Общество" }));
        var inn = suffix[..12];

        var partner = await Crm(s => s.AddPartner(new CrmPartnerView
        {
            Name = $"Ромашка {suffix}", FullName = $"Ромашка полное {suffix}", Inn = inn, OrgTypeId = type.Id
        }));
        Assert.NotEqual(Guid.Empty, partner.Uid.Value);
        // The view puts the type's names before the partner's own.
        Assert.Equal($"ООО Ромашка {suffix}", partner.NameView);
        // Once the partner is added, its INN counts as taken (false), even in upper case. It turns
        // true again after the partner is deleted.
        Assert.False(await Crm(s => s.CheckINN(inn.ToUpper())));
        // A padded, partial term (the first 10 digits of the suffix, wrapped in spaces) still
        // finds exactly this partner.
        Assert.Equal(partner.Id, Assert.Single(await Crm(s => s.FindPartners($" {suffix[..10]} "))).Id);
        Assert.Equal(partner.Uid, Assert.Single(await Crm(s => s.GetPartnersLazy(Filter("inn", "equals", inn)))).Uid);

        var employee = await Crm(s => s.AddPartnerUser(new CrmPartnerUser
        {
            PartnerUid = partner.Uid, Lastname = $"Иванов {suffix}", Displaytxt = "Иванов И."
        }));
        Assert.NotNull(employee.Uid);
        // The lookup is limited to this partner's employees and matches part of the last name. A
        // name that no employee carries gives an empty list, not null.
        var found = await Crm(s => s.GetPartnerUsersByPartnerLazy(partner.Uid, Filter("lastname", "contains", suffix)));
        Assert.Equal(employee.Uid, Assert.Single(found).Uid);
        Assert.Empty(await Crm(s => s.GetPartnerUsersByPartnerLazy(partner.Uid, Filter("lastname", "contains", "Петров"))));
        Assert.Equal(employee.Uid, Assert.Single(await Crm(s => s.GetPartnerUsersByPartner(partner.Uid.Value))).Uid);
        // The count agrees with the single employee added above.
        Assert.Equal(1, await Crm(s => s.GetPartnerUsersCountByPartner(partner.Uid)));

        // An update that does not send the date it was added keeps it.
        (partner.Name, partner.DateAdd) = ($"Лютик {suffix}", null);
        var updated = await Crm(s => s.UpdatePartner(partner));
        // The returned record has its NameView rebuilt from the type and the new name.
        Assert.Equal(($"ООО Лютик {suffix}", true), (updated.NameView, updated.DateAdd.HasValue));
        // A type still held by a partner stays.
        Assert.False(await Crm(s => s.DeletePartnerType(type.Id)));

        // After this delete, the partner's employee list is empty.
        Assert.True(await Crm(s => s.DeletePartnerUser(employee.Id)));
        Assert.Empty(await Crm(s => s.GetPartnerUsersByPartner(partner.Uid.Value)));
        // The partner goes with its other employee, and out of the cache.
        var other = await Crm(s => s.AddPartnerUser(new CrmPartnerUser { PartnerUid = partner.Uid, Lastname = $"Петров {suffix}" }));
        // DeletePartners takes Ids, not Uids. The check after it queries the context directly, so
        // the removed employee is confirmed absent in the table itself.
        Assert.True(await Crm(s => s.DeletePartners(new[] { partner.Id.Value })));
        Assert.Null(await Crm(s => s.GetPartner(partner.Uid.Value)));
        Assert.False(await _factory.InScope<sphereContext, bool>(db => db.CrmPartnerUser.AnyAsync(x => x.Uid == other.Uid)));
        Assert.True(await Crm(s => s.CheckINN(inn)));
        // So does a partner removed alone.
        var second = await Crm(s => s.AddPartner(new CrmPartnerView { Name = $"Василёк {suffix}", Inn = suffix[12..24], OrgTypeId = type.Id }));
        await Crm(s => s.AddPartnerUser(new CrmPartnerUser { PartnerUid = second.Uid, Lastname = $"Сидоров {suffix}" }));
        Assert.True(await Crm(s => s.DeletePartner(second.Id.Value)));
        Assert.Null(await Crm(s => s.GetPartner(second.Uid.Value)));
        // Deleting the type succeeds only now that neither partner holds it.
        Assert.True(await Crm(s => s.DeletePartnerType(type.Id)));
    }

    [Fact]
    public async Task Calls_without_their_data_are_refused()
    {
        // An empty Guid, an empty search string, a null view and an empty Id list each give null
        // or false instead of an exception.
        Assert.Null(await Crm(s => s.GetPartner(Guid.Empty)));
        Assert.Null(await Crm(s => s.FindPartners("")));
        Assert.Null(await Crm(s => s.AddPartner(null)));
        Assert.False(await Crm(s => s.DeletePartners(Array.Empty<int>())));
        Assert.Null(await Crm(s => s.GetPartnerUsersByPartner(Guid.Empty)));
        // A partner or employee never saved (Id 0) is not updated.
        Assert.Null(await Crm(s => s.UpdatePartner(new CrmPartnerView { Name = "x" })));
        Assert.Null(await Crm(s => s.UpdatePartnerUser(new CrmPartnerUser { Lastname = "x" })));
    }
}
