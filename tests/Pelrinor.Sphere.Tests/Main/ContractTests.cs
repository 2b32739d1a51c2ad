/*
 * Walks one contract through api/Contract/v2 with a signed-in client. It adds the contract with
 * two steps and lists it both plainly and lazily. It then updates its comment and a step, updates
 * it without steps, removes a step and removes the contract. Lazy posts the same name filter each
 * time, so every lazy read sees only this test's contract. The closing requests check the codes
 * returned once the contract is gone.
 */
using System.Net;
using System.Net.Http.Json;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Contracts with their steps over HTTP (api/Contract/v2).
/// </summary>
public class ContractTests : IClassFixture<MainApiFactory>
{
    private const string Api = "/api/Contract/v2";
    private readonly MainApiFactory _factory;

    public ContractTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task A_contract_is_added_listed_updated_and_removed_with_its_steps()
    {
        var client = SphereSignIn.CreateClient(_factory, $"manager-{Guid.NewGuid():N}");
        var name = $"Supply {Guid.NewGuid():N}";
        // An equals filter on the unique name narrows every lazy read and count to this contract.
        var args = new LazyLoadArgs { Filters = new() { ["name"] = new LazyLoadFilter { ConditionName = "equals", Value = name } } };

        async Task<ContractExt[]> Lazy()
        {
            var response = await client.PostAsJsonAsync($"{Api}/GetAllContractsLazy", args);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await response.Content.ReadFromJsonAsync<ContractExt[]>();
        }

        // Steps are sent without ContractUid, and the response shows that each one was tied to the
        // contract's Uid.
        var response = await client.PutAsJsonAsync($"{Api}/AddContract", new ContractExt(new List<ContractStep>
        {
            new() { Uid = Guid.NewGuid(), Number = 1, Money = 100 }, new() { Uid = Guid.NewGuid(), Number = 2, Money = 50 }
        }) { Uid = Guid.NewGuid(), Name = name, Money = 150 });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var contract = await response.Content.ReadFromJsonAsync<ContractExt>();
        Assert.True(contract.Id > 0);
        Assert.All(contract.Steps, x => Assert.Equal(contract.Uid, x.ContractUid));

        // The plain list holds every contract, so this one is picked out by Uid before its step
        // numbers are checked.
        var listed = (await client.GetFromJsonAsync<ContractExt[]>($"{Api}/GetAllContracts")).Single(x => x.Uid == contract.Uid);
        Assert.Equal(new[] { 1, 2 }, listed.Steps.Select(x => x.Number).Order());
        Assert.Equal(contract.Id, Assert.Single(await Lazy()).Id);
        // The count endpoint takes the same filter and returns a bare integer.
        var count = await client.PostAsJsonAsync($"{Api}/GetAllContractsLazyCount", args);
        Assert.Equal(1, await count.Content.ReadFromJsonAsync<int>());

        contract.Comment = "paid in parts";
        // State 2 is set only on step 1, while step 2 keeps 0, so the update must store each
        // step's own state.
        contract.Steps.Single(x => x.Number == 1).State = 2;
        response = await client.PutAsJsonAsync($"{Api}/UpdateContractExt", contract);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var updated = Assert.Single(await Lazy());
        Assert.Equal("paid in parts", updated.Comment);
        // Steps sorted by number read (1, 2) and (2, 0).
        Assert.Equal(new[] { (1, 2), (2, 0) }, updated.Steps.Select(x => (x.Number, x.State)).Order());

        // Step 2's Id is taken before Steps is cleared, for the removal below.
        var second = updated.Steps.Single(x => x.Number == 2);
        // An update that sends no steps keeps the stored ones.
        updated.Steps = null;
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"{Api}/UpdateContractExt", updated)).StatusCode);
        Assert.Equal(2, Assert.Single(await Lazy()).Steps.Count);
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"{Api}/RemoveContractStep?id={second.Id}")).StatusCode);
        Assert.Equal(1, Assert.Single(Assert.Single(await Lazy()).Steps).Number);

        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"{Api}/RemoveContract?id={contract.Id}")).StatusCode);
        Assert.Empty(await Lazy());
        // With no contract left, the count answers 404 rather than zero, and removing the contract
        // again is also 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync($"{Api}/GetAllContractsLazyCount", args)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"{Api}/RemoveContract?id={contract.Id}")).StatusCode);
    }
}
