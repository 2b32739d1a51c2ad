/*
 * Exercises ContractsService from the Main API's container, one scope per call, with users,
 * partners and role links seeded through sphereContext. CreateUserAndPartners gives each test a
 * user whose role is tied to a new domain. That link is what lets the lazy list and count find his
 * contracts, while a second such user finds none. The tests cover adding a contract with two
 * parties and a nomenclature line, versions, profits and updates. They also cover searches by
 * OKPD, favourites, paging and counting, matching an offer by contractor number, and refusals of
 * incomplete calls, including an add rolled back with no document left.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Contracts;
using Pelrinor.Sphere.Api.Main.Services.Favorites;
using Pelrinor.Sphere.Api.Main.Services.Manufacturing;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Contracts through ContractsService as the Main API's container builds it: a user reaches the
/// contracts of the domain his role gives him.
/// </summary>
public class ContractsTests : IClassFixture<MainApiFactory>
{
    private readonly MainApiFactory _factory;

    public ContractsTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    private Task<T> Contracts<T>(Func<ContractsService, Task<T>> call) => _factory.InScope(call);

    /// <summary>
    /// Seeds a user in a new domain, a role linked to both the user and that domain, and two
    /// partners, all in one SaveChanges; the suffix keeps logins and names unique.
    /// </summary>
    private async Task<(SecUser User, CrmPartner Customer, CrmPartner Contractor)> CreateUserAndPartners(string suffix)
    {
        var (domain, role) = (Guid.NewGuid(), Guid.NewGuid());
        var user = new SecUser { Uid = Guid.NewGuid(), Login = $"contracts-{suffix}", DomainUid = domain };
        var customer = new CrmPartner { Uid = Guid.NewGuid(), Name = $"Customer {suffix}" };
        var contractor = new CrmPartner { Uid = Guid.NewGuid(), Name = $"Contractor {suffix}" };
        await _factory.InScope<sphereContext, int>(db =>
        {
            db.AddRange(user, customer, contractor, new SecUserRole { UserUid = user.Uid, RoleUid = role },
                new AppDomainRole { DomainUid = domain, RoleUid = role });
            return db.SaveChangesAsync();
        });
        return (user, customer, contractor);
    }

    /// <summary>
    /// The contract shape every test starts from: customer and contractor given by partner Uid with
    /// their roles, and one nomenclature line; callers set state, purchase or Ids on top of it.
    /// </summary>
    private static DocContractView NewContract(string suffix, Guid customerUid, Guid contractorUid) => new()
    {
        Name = $"Contract {suffix}", ContractNumber = $"N-{suffix}", Subject = "Поставка", Price = 300,
        Customer = new DocContractPartyView { OrgUid = customerUid, Role = "Заказчик" },
        Contractor = new DocContractPartyView { OrgUid = contractorUid, Role = "Исполнитель" },
        Nomenclature = new() { new DocContractNomenclatureView { Name = $"Item {suffix}", Amount = 300 } }
    };

    [Fact]
    public async Task A_contract_with_two_parties_and_nomenclature_is_listed_lazily_gets_a_version_and_a_profit()
    {
        var suffix = Guid.NewGuid().ToString("N");
        var (user, customer, contractor) = await CreateUserAndPartners(suffix);

        var contract = NewContract(suffix, customer.Uid, contractor.Uid);
        (contract.StateId, contract.VersStateId) = (1, 2);
        var added = await Contracts(s => s.AddContract(contract, user));
        // Party names are not sent; they are read from the partners by OrgUid.
        Assert.Equal((customer.Name, contractor.Name), (added.Customer.OrgName, added.Contractor.OrgName));
        Assert.Equal((1, 2), (added.StateId, added.VersStateId));
        Assert.Equal($"Item {suffix}", Assert.Single(added.Nomenclature).Name);

        var args = new LazyLoadArgs
        {
            Filters = new() { ["contractNumber"] = new LazyLoadFilter { ConditionName = "equals", Value = added.ContractNumber } }
        };
        // The filter is on the unique contract number, so a single row is the expected result for
        // this user.
        var listed = Assert.Single(await Contracts(s => s.GetContractsLazy(args, user.Uid, false)));
        Assert.Equal((added.VersId, customer.Name), (listed.VersId, listed.Customer.OrgName));
        Assert.Equal(1, await Contracts(s => s.GetContractsCountLazy(args, user.Uid, false)));
        // Another user has no role in the contract's domain
        var stranger = (await CreateUserAndPartners(suffix + "-2")).User;
        // The second user's role belongs to a different domain, so the same filter counts nothing
        // for him.
        Assert.Equal(0, await Contracts(s => s.GetContractsCountLazy(args, stranger.Uid, false)));

        // A new version keeps the document; the actual one stays the first
        var firstVersion = added.VersId;
        // The new version carries the existing contract's Id and Uid, which ties it to the same
        // document.
        var next = NewContract(suffix, customer.Uid, contractor.Uid);
        (next.Id, next.Uid) = (added.Id, added.Uid);
        var version = await Contracts(s => s.CreateNewVersion(next, user));
        Assert.NotEqual(firstVersion, version.VersId);
        Assert.Equal(2, (await Contracts(s => s.GetVersionsForContract(added.Id.Value))).Count());
        Assert.Equal(firstVersion, (await Contracts(s => s.GetActualVersionForContract(added.Id.Value))).VersId);

        // A planned profit is tied to the contract by its Uid; it is read back, removed by Id, and
        // the list is then empty.
        var profit = await Contracts(s => s.AddProfit(new OblProfit
        {
            ContractUid = added.Uid.Value, Amount = 100, DateArrived = DateTime.Today, AuthorUid = user.Uid, IsPlan = true
        }));
        Assert.Equal(profit.Id, Assert.Single(await Contracts(s => s.GetProfitForContract(added.Uid))).Id);
        Assert.True(await Contracts(s => s.RemoveProfit(profit.Id)));
        Assert.Empty(await Contracts(s => s.GetProfitForContract(added.Uid)));

        // A new line, sent without its contract's Uid as a client sends it, is added beside the stored one; each has a Uid of its own
        (added.Subject, added.Price) = ("Ремонт", 400);
        added.Nomenclature.Add(new DocContractNomenclatureView { Name = $"Second {suffix}", Amount = 100 });
        var contractId = added.Id.Value;
        Assert.NotNull(await Contracts(s => s.UpdateContract(added, user)));
        // The actual version is read back by the contract Id to see that the update was stored on
        // it.
        var updated = await Contracts(s => s.GetActualVersionForContract(contractId));
        Assert.Equal(("Ремонт", 400d), (updated.Subject, updated.Price));
        // Both lines have a non-empty Uid and the two differ, so the new line did not take the
        // stored line's Uid.
        Assert.Equal(2, updated.Nomenclature.Select(x => x.Uid).Where(x => x != null && x != Guid.Empty).Distinct().Count());
    }

    [Fact]
    public async Task Searches_find_contracts_by_okpd_count_and_page_after_their_conditions_and_an_offer_and_update_go_by_parties()
    {
        var suffix = Guid.NewGuid().ToString("N");
        var (user, customer, contractor) = await CreateUserAndPartners(suffix);
        // An OKPD with a unique code is created through ManufacturingService for the filters
        // below.
        var okpd = await _factory.InScope<ManufacturingService, ManOkpd>(s =>
            s.AddOkpd(new ManOkpd { Uid = Guid.NewGuid(), Name = $"Okpd {suffix}", Code = $"99.{suffix}" }));
        // A random purchase id groups the three contracts, so the purchase filter matches only
        // these.
        var purchase = Random.Shared.Next(1_000_000, int.MaxValue);
        // Three contracts of one purchase; the middle one has no OKPD, is no favourite and has the contractor's number
        var added = new List<DocContractView>();
        for (var i = 0; i < 3; i++)
        {
            var contract = NewContract($"{suffix}-{i}", customer.Uid, contractor.Uid);
            contract.ZakupEPId = purchase;
            // Contract 1 gets a contractor number and date, while contracts 0 and 2 get the OKPD
            // on their only line.
            if (i == 1)
                (contract.Contractor.ContractNumber, contract.Contractor.ContractDate) = ($"C-{suffix}", DateTime.Today);
            else
                contract.Nomenclature[0].OkpdUid = okpd.Uid;
            added.Add(await Contracts(s => s.AddContract(contract, user)));
            // Only contracts 0 and 2 are made favourites, matching the OKPD set, so the favourites
            // list and the OKPD search expect the same two.
            if (i != 1)
                await _factory.InScope<FavoritesService, bool>(s => s.AddToFavorites(user.Uid, added[i].Uid.Value, 2, default));
        }
        // The versions every OKPD search here must return, in the order they were added.
        var found = new[] { added[0].VersId, added[2].VersId };
        // Fetches two pages of one row each (Offset 0, then 1, with SortOrder 1) and requires
        // exactly one row on each, so paging and sorting are checked together.
        async Task<DocContractView[]> Pages(Func<ContractsService, LazyLoadArgs, Task<IEnumerable<DocContractView>>> list)
        {
            var pages = new List<DocContractView>();
            for (var i = 0; i < 2; i++)
                pages.Add(Assert.Single(await Contracts(s => list(s, new LazyLoadArgs { SortOrder = 1, Offset = i, Count = 1 }))));
            return pages.ToArray();
        }

        var byOkpd = new DocContractFilter { PurchasePunkt = purchase, OkpdCode = okpd.Code };
        // The plain search's order is not relied on, so its versions are sorted before comparing.
        Assert.Equal(found, (await Contracts(s => s.GetContracts(byOkpd, user.Uid))).Select(x => x.VersId).Order());
        var pages = await Pages((s, args) => s.GetMyContractsLazy(args, byOkpd, user.Uid));
        // Paged results must come in adding order, with contract 0 on the first page.
        Assert.Equal(found, pages.Select(x => x.VersId));
        Assert.All(pages, x => Assert.True(x.IsFavorite));
        Assert.Equal(found, (await Pages((s, args) => s.GetFavoriteContractsForUserLazy(args, user.Uid))).Select(x => x.VersId));
        // The count is not one page's
        byOkpd.Limit = 1;
        Assert.Equal(2, await Contracts(s => s.GetMyContractsCount(byOkpd, user.Uid)));
        // DocId is given as the document Id in text; an Id with no document counts zero.
        Assert.Equal(1, await Contracts(s => s.GetMyContractsCount(new DocContractFilter { DocId = $"{added[0].Id}" }, user.Uid)));
        Assert.Equal(0, await Contracts(s => s.GetMyContractsCount(new DocContractFilter { DocId = "2000000000" }, user.Uid)));

        // An offer whose number is on its contractor finds the middle contract
        var offer = new DocContractView
        {
            ZakupEPId = purchase,
            Contractor = new DocContractPartyView { OrgUid = contractor.Uid, ContractNumber = $"C-{suffix}", ContractDate = DateTime.Today }
        };
        // The offer has only the purchase and the contractor's number and date, which contract 1
        // alone has.
        Assert.Equal(added[1].VersId, Assert.Single(await Contracts(s => s.CheckOfferExists(offer))).VersId);

        // A new party has no Id yet (the stored nomenclature line has no Uid to be matched by, so it is dropped)
        (added[1].Customer, added[1].Nomenclature) = (new DocContractPartyView { OrgUid = contractor.Uid, Role = "Заказчик" }, new());
        // The contractor partner goes into the customer seat as a new party, and its name comes
        // back there.
        var updated = await Contracts(s => s.UpdateContract(added[1], user));
        Assert.Equal(contractor.Name, updated.Customer.OrgName);
    }

    [Fact]
    public async Task A_contract_that_cannot_be_stored_leaves_nothing_and_empty_requests_are_refused()
    {
        var suffix = Guid.NewGuid().ToString("N");
        var (user, customer, _) = await CreateUserAndPartners(suffix);

        // The contractor is no partner: the transaction is rolled back, the document goes with it
        Assert.Null(await Contracts(s => s.AddContract(NewContract(suffix, customer.Uid, Guid.NewGuid()), user)));
        // NewContract's document name is unique per suffix, so a count of zero shows the
        // rolled-back add left no document.
        Assert.Equal(0, await _factory.InScope<sphereContext, int>(db =>
            Task.FromResult(db.DocDocument.Count(x => x.Name == $"Contract {suffix}"))));

        // Null or empty inputs are answered with null or false, and nothing is added.
        Assert.Null(await Contracts(s => s.AddContract(null, user)));
        Assert.Null(await Contracts(s => s.GetContractsLazy(null, user.Uid, false)));
        Assert.Null(await Contracts(s => s.GetContractVersion(Guid.Empty)));
        Assert.Null(await Contracts(s => s.GetProfitForContract(Guid.Empty)));
        Assert.Null(await Contracts(s => s.GetOfferPrice(true, "", null, null)));
        Assert.False(await Contracts(s => s.RemoveProfit(null)));
    }
}
