/*
 * Drives the support-request endpoints over HTTP as a signed-in initiator. It posts a request,
 * then gives it a responsible and a new status with a put, then finds it through the lazy list and
 * the count endpoint. Each step sends or reads the view returned by the previous one, so the Id
 * and the names come from the server. The topic carries a new GUID, so the equals filter matches
 * only this test's request.
 */
using System.Net;
using System.Net.Http.Json;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Support requests and their recipients over HTTP (api/RequestRecipient/v2), read through SupportRequestView.
/// </summary>
public class RequestRecipientTests : IClassFixture<MainApiFactory>
{
    private const string Api = "/api/RequestRecipient/v2";
    private readonly MainApiFactory _factory;

    public RequestRecipientTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task A_request_is_added_given_a_recipient_and_listed_lazily_with_its_count()
    {
        // Each name carries a new GUID, and its Displaytxt is what the view returns as the
        // initiator or responsible name.
        SecUser New(string name) => new() { Uid = Guid.NewGuid(), Login = $"{name}-{Guid.NewGuid():N}", Displaytxt = $"{name} {Guid.NewGuid():N}" };
        var (initiator, responsible) = (New("initiator"), New("responsible"));
        await _factory.InScope<sphereContext, int>(db =>
        {
            db.AddRange(initiator, responsible);
            return db.SaveChangesAsync();
        });
        var client = SphereSignIn.CreateClient(_factory, initiator.Login);
        var topic = $"Printer {Guid.NewGuid():N}";

        var response = await client.PostAsJsonAsync($"{Api}/AddRequestRecipient", new SupportRequestView
        {
            Topic = topic, TypeId = 1, StatusId = 1, InitiatorUid = initiator.Uid, DateAdd = DateTimeOffset.Now
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var request = await response.Content.ReadFromJsonAsync<SupportRequestView>();
        // No responsible is set yet, so ResponsibleName is null, while InitiatorName is filled
        // from the initiator user.
        Assert.Equal((initiator.Displaytxt, null), (request.InitiatorName, request.ResponsibleName));

        // The returned view is edited and sent back, so the put carries the Id the server
        // assigned.
        request.ResponsibleUid = responsible.Uid;
        request.StatusId = 2;
        response = await client.PutAsJsonAsync($"{Api}/UpdateRequestRecipient", request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(responsible.Displaytxt, (await response.Content.ReadFromJsonAsync<SupportRequestView>()).ResponsibleName);

        // The same filter on topic with condition equals goes to both the list and the count
        // endpoints, so each is expected to report one row.
        var args = new LazyLoadArgs { Filters = new() { ["topic"] = new LazyLoadFilter { ConditionName = "equals", Value = topic } } };
        var listed = await client.PostAsJsonAsync($"{Api}/GetRequestsRecipientsLazy", args);
        var seen = Assert.Single(await listed.Content.ReadFromJsonAsync<SupportRequestView[]>());
        Assert.Equal((request.Id, 2, responsible.Uid, responsible.Displaytxt), (seen.Id, seen.StatusId, seen.ResponsibleUid.Value, seen.ResponsibleName));
        var count = await client.PostAsJsonAsync($"{Api}/GetAllRequestsRecipientsRecordsCount", args);
        Assert.Equal(1, await count.Content.ReadFromJsonAsync<int>());
    }
}
