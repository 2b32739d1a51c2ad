using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Contracts;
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
        Assert.Equal((customer.Name, contractor.Name), (added.Customer.OrgName, added.Contractor.OrgName));
        Assert.Equal((1, 2), (added.StateId, added.VersStateId));
        Assert.Equal($"Item {suffix}", Assert.Single(added.Nomenclature).Name);

        var args = new LazyLoadArgs
        {
            Filters = new() { ["contractNumber"] = new LazyLoadFilter { ConditionName = "equals", Value = added.ContractNumber } }
        };
        var listed = Assert.Single(await Contracts(s => s.GetContractsLazy(args, user.Uid, false)));
        Assert.Equal((added.VersId, customer.Name), (listed.VersId, listed.Customer.OrgName));
        Assert.Equal(1, await Contracts(s => s.GetContractsCountLazy(args, user.Uid, false)));
        // Another user has no role in the contract's domain
        var stranger = (await CreateUserAndPartners(suffix + "-2")).User;
        Assert.Equal(0, await Contracts(s => s.GetContractsCountLazy(args, stranger.Uid, false)));

        // A new version keeps the document; the actual one stays the first
        var firstVersion = added.VersId;
        var next = NewContract(suffix, customer.Uid, contractor.Uid);
        (next.Id, next.Uid) = (added.Id, added.Uid);
        var version = await Contracts(s => s.CreateNewVersion(next, user));
        Assert.NotEqual(firstVersion, version.VersId);
        Assert.Equal(2, (await Contracts(s => s.GetVersionsForContract(added.Id.Value))).Count());
        Assert.Equal(firstVersion, (await Contracts(s => s.GetActualVersionForContract(added.Id.Value))).VersId);

        var profit = await Contracts(s => s.AddProfit(new OblProfit
        {
            ContractUid = added.Uid.Value, Amount = 100, DateArrived = DateTime.Today, AuthorUid = user.Uid, IsPlan = true
        }));
        Assert.Equal(profit.Id, Assert.Single(await Contracts(s => s.GetProfitForContract(added.Uid))).Id);
        Assert.True(await Contracts(s => s.RemoveProfit(profit.Id)));
        Assert.Empty(await Contracts(s => s.GetProfitForContract(added.Uid)));

        // A new line is added beside the stored one; each has a Uid of its own
        added.Nomenclature.Add(new DocContractNomenclatureView { Name = $"Second {suffix}", Amount = 100, ContractUid = added.Nomenclature[0].ContractUid });
        var updated = await Contracts(s => s.UpdateContract(added, user));
        Assert.Equal(2, updated.Nomenclature.Select(x => x.Uid).Where(x => x != null && x != Guid.Empty).Distinct().Count());
    }

    [Fact]
    public async Task A_contract_that_cannot_be_stored_leaves_nothing_and_empty_requests_are_refused()
    {
        var suffix = Guid.NewGuid().ToString("N");
        var (user, customer, _) = await CreateUserAndPartners(suffix);

        // The contractor is no partner: the transaction is rolled back, the document goes with it
        Assert.Null(await Contracts(s => s.AddContract(NewContract(suffix, customer.Uid, Guid.NewGuid()), user)));
        Assert.Equal(0, await _factory.InScope<sphereContext, int>(db =>
            Task.FromResult(db.DocDocument.Count(x => x.Name == $"Contract {suffix}"))));

        Assert.Null(await Contracts(s => s.AddContract(null, user)));
        Assert.Null(await Contracts(s => s.GetContractsLazy(null, user.Uid, false)));
        Assert.Null(await Contracts(s => s.GetContractVersion(Guid.Empty)));
        Assert.Null(await Contracts(s => s.GetProfitForContract(Guid.Empty)));
        Assert.Null(await Contracts(s => s.GetOfferPrice(true, "", null, null)));
        Assert.False(await Contracts(s => s.RemoveProfit(null)));
    }
}
