/*
 * Drives the Main API's Actions controller over HTTP with a fresh set of users per test, each
 * request signed in as one of them. Users, roles and role links are saved straight to the database
 * through MainApiFactory.InScope, while letters go through LettersService and supply the version
 * id that actions point at. The Ok helper requires a 200 on every call, and each lazy list is
 * checked against its matching count endpoint. The tests follow actions as they are assigned,
 * listed per user, done, returned, transferred, copied and deleted.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Letters;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Actions on a letter over HTTP (api/Actions/v2), each call signed in as a user the test makes;
/// the letter is added through LettersService, ready, by its initiator.
/// </summary>
public class ActionsTests : IClassFixture<MainApiFactory>
{
    /// <summary>
    /// A rooted path, so it ignores any base path on the client.
    /// </summary>
    private const string Api = "/api/Actions/v2";
    /// <summary>
    /// A 50-row page holds every list these tests build for their fresh users, so each list comes
    /// back whole.
    /// </summary>
    private static readonly LazyLoadArgs Page = new() { Count = 50 };
    private readonly MainApiFactory _factory;

    public ActionsTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Saves any mix of entities in one scoped context and returns the number of rows written.
    /// </summary>
    private Task<int> Add(params object[] rows) => _factory.InScope<sphereContext, int>(db =>
    {
        db.AddRange(rows);
        return db.SaveChangesAsync();
    });

    /// <summary>
    /// Random Guids in the login and display text keep these users apart from other tests' rows.
    /// Each user gets its own DomainUid, which the admin test relies on.
    /// </summary>
    private async Task<SecUser[]> AddUsers(int count)
    {
        var users = Enumerable.Range(0, count).Select(_ => new SecUser
        {
            Uid = Guid.NewGuid(), Login = $"actions-{Guid.NewGuid():N}", Displaytxt = $"User {Guid.NewGuid():N}", DomainUid = Guid.NewGuid()
        }).ToArray();
        await Add(users);
        return users;
    }

    private HttpClient Client(SecUser user) => SphereSignIn.CreateClient(_factory, user.Login);

    /// <summary>
    /// TypeId 2 and LetterDirection 1 are passed as given. With ready false the letter is not
    /// ready, and its actions stay out of the letter lists.
    /// </summary>
    private async Task<DocLetterView> AddLetter(SecUser initiator, bool ready = true) => await _factory.InScope<LettersService, DocLetterView>(s => s.AddLetter(new DocLetterView
    {
        Subject = $"Letter {Guid.NewGuid():N}", TypeId = 2, LetterDirection = 1, IsReady = ready, NumberSend = $"N-{Guid.NewGuid():N}",
        DateSend = DateTime.Today
    }, initiator));

    /// <summary>
    /// Fails the test on any status other than 200 before it reads the body as T.
    /// </summary>
    private static async Task<T> Ok<T>(Task<HttpResponseMessage> call)
    {
        var response = await call;
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<T>();
    }

    /// <summary>
    /// Adds an action on the letter's version, starting today and due in three days. TrackTypeId 2
    /// is passed as given.
    /// </summary>
    private static async Task<DocVersionActionView> AddAction(HttpClient client, DocLetterView letter, SecUser initiator, SecUser responsible) =>
        await Ok<DocVersionActionView>(client.PostAsJsonAsync($"{Api}/AddAction", new DocVersionActionView
        {
            DocVersionId = letter.VersId, InitiatorUid = initiator.Uid, ResponsibleUid = responsible.Uid, TrackTypeId = 2,
            Comment = "Подготовить ответ", DateBegin = DateTime.Today, DateEnd = DateTime.Today.AddDays(3)
        }));

    /// <summary>
    /// Every PATCH here carries its parameters in the query string and has no body.
    /// </summary>
    private static Task<HttpResponseMessage> Patch(HttpClient client, string query) => client.PatchAsync($"{Api}/{query}", null);

    /// <summary>
    /// The caller's actions; their count agrees.
    /// </summary>
    private static async Task<int[]> MyActions(HttpClient client, bool? isDone = null)
    {
        // A null isDone lists all of the caller's actions. True or false adds a filter, and each
        // returned action must then carry that IsDone.
        var done = isDone == null ? "" : $"?isDone={isDone}";
        var list = await Ok<DocVersionActionView[]>(client.PostAsJsonAsync($"{Api}/GetAllMyActionsLazy{done}", Page));
        Assert.All(list, x => Assert.Equal(isDone ?? x.IsDone, x.IsDone));
        // The list length must equal the count, which holds only while a user's actions fit in one
        // page.
        Assert.Equal(list.Length, await Ok<int>(client.PostAsJsonAsync($"{Api}/GetMyActionsCountLazy{done}", Page)));
        return list.Select(x => x.Id.Value).ToArray();
    }

    private static async Task<int[]> LettersWithNotDoneActions(HttpClient client)
    {
        // Returns the ids of the actions in this list, not letter ids.
        var list = await Ok<DocVersionActionView[]>(client.PostAsJsonAsync($"{Api}/GetLettersWithNotDoneActionsFromUserLazy", Page));
        Assert.Equal(list.Length, await Ok<int>(client.PostAsJsonAsync($"{Api}/GetLettersWithNotDoneActionsFromUserCountLazy", Page)));
        return list.Select(x => x.Id.Value).ToArray();
    }

    [Fact]
    public async Task Two_actions_on_a_letter_are_listed_done_returned_to_the_initiator_and_transferred()
    {
        // The "is var" pattern names the four users in one expression. AddUsers(4) always returns
        // four users, so default is never taken.
        var (initiator, first, second, third) = await AddUsers(4) is var u ? (u[0], u[1], u[2], u[3]) : default;
        var letter = await AddLetter(initiator);
        var client = Client(initiator);
        var one = await AddAction(client, letter, initiator, first);
        var two = await AddAction(client, letter, initiator, second);
        Assert.Equal((initiator.Uid, first.Uid, second.Uid), (one.AuthorUid.Value, one.ResponsibleUid.Value, two.ResponsibleUid.Value));
        // Ids are sorted descending, so the order in which the endpoint returns them is not
        // asserted.
        Assert.Equal(new[] { two.Id, one.Id }, (await Ok<DocVersionActionView[]>(client.GetAsync($"{Api}/GetActions?docVersId={letter.VersId}")))
            .Select(x => x.Id).OrderByDescending(x => x));
        // Counted over all pages; an action on a letter not yet ready is in no list of letters
        var onLetter = new LazyLoadArgs { Count = 1, Filters = new() { ["docVersionId"] = new LazyLoadFilter { ConditionName = "equals", Value = letter.VersId } } };
        // With a page size of 1 the count is still 2.
        Assert.Equal(2, await Ok<int>(client.PostAsJsonAsync($"{Api}/GetActionsCount", onLetter)));
        // This action is on a letter that is not ready.
        await AddAction(client, await AddLetter(initiator, false), initiator, first);

        // Each responsible lists his own action, the initiator the letter's two not-done ones
        Assert.Equal(new[] { one.Id.Value }, await MyActions(Client(first)));
        Assert.Equal(new[] { two.Id.Value }, await MyActions(Client(second)));
        // The initiator, asking for the second user, sees only that user's action.
        Assert.Equal(new[] { two.Id.Value }, (await Ok<DocVersionActionView[]>(client.GetAsync($"{Api}/GetNotDoneActionsForUser?userUid={second.Uid}")))
            .Select(x => x.Id.Value));
        // The action on the letter that is not ready is absent; only one and two appear.
        Assert.Equal(new[] { one.Id.Value, two.Id.Value }, (await LettersWithNotDoneActions(client)).Order());

        // The first is done: gone from his not-done list and from the initiator's
        Assert.True(await Ok<bool>(Patch(Client(first), $"SetDone?actionId={one.Id}&isDone=true")));
        // Not-done lists it no more, and done lists it alone.
        Assert.Empty(await MyActions(Client(first), false));
        Assert.Equal(new[] { one.Id.Value }, await MyActions(Client(first), true));
        // Only the second user's action keeps the letter in the initiator's list.
        Assert.Equal(new[] { two.Id.Value }, await LettersWithNotDoneActions(client));

        // The second goes back to the initiator: closed, and a new action of the initiator's own
        Assert.True(await Ok<bool>(Patch(client, $"ReturnToInitiatorNotDoneAction?actionId={two.Id}")));
        // The second user has no not-done action left.
        Assert.Empty(await MyActions(Client(second), false));
        // The initiator now holds exactly one action: the one made by returning.
        var returned = Assert.Single(await MyActions(client));
        // The new action of the initiator's own does not bring the letter back into this list.
        Assert.Empty(await LettersWithNotDoneActions(client));
        // Three distinct Uids on the version: the first two actions and the one made by returning.
        Assert.Equal(3, (await Ok<DocVersionActionView[]>(client.GetAsync($"{Api}/GetActions?docVersId={letter.VersId}"))).Select(x => x.Uid).Distinct().Count());
        // A closed action is not returned twice
        Assert.Equal(HttpStatusCode.NotFound, (await Patch(client, $"ReturnToInitiatorNotDoneAction?actionId={two.Id}")).StatusCode);

        // ... and the initiator hands it on to the third
        Assert.True(await Ok<bool>(Patch(client, $"TransferActionToUser?actionId={returned}&userUid={third.Uid}")));
        // The initiator has none left; the third user's only action keeps the id, initiator and
        // letter of the returned one.
        Assert.Empty(await MyActions(client));
        var transferred = Assert.Single(await Ok<DocVersionActionView[]>(Client(third).PostAsJsonAsync($"{Api}/GetAllMyActionsLazy", Page)));
        Assert.Equal((returned, initiator.Uid, letter.Uid), (transferred.Id.Value, transferred.InitiatorUid.Value, transferred.Doc.Uid));
    }

    [Fact]
    public async Task Actions_are_updated_found_marked_copied_closed_handed_on_and_deleted()
    {
        var (initiator, responsible, other) = await AddUsers(3) is var u ? (u[0], u[1], u[2]) : default;
        var letter = await AddLetter(initiator);
        var client = Client(initiator);
        var action = await AddAction(client, letter, initiator, responsible);
        // Lists a user's not-done action ids, always as the initiator asks for them. Result is
        // read only after Ok has completed.
        Task<int[]> NotDone(SecUser user) => Ok<DocVersionActionView[]>(client.GetAsync($"{Api}/GetNotDoneActionsForUser?userUid={user.Uid}"))
            .ContinueWith(x => x.Result.Select(a => a.Id.Value).ToArray());

        // A unique comment, so that filtering on it finds exactly this action.
        action.Comment = $"Comment {Guid.NewGuid():N}";
        Assert.Equal(action.Comment, (await Ok<DocVersionActionView>(client.PutAsJsonAsync($"{Api}/UpdateAction", action))).Comment);
        var byComment = new LazyLoadArgs { Count = 10, Filters = new() { ["comment"] = new LazyLoadFilter { ConditionName = "equals", Value = action.Comment } } };
        Assert.Equal(action.Id, Assert.Single(await Ok<DocVersionActionView[]>(client.PostAsJsonAsync($"{Api}/GetActionsLazy", byComment))).Id);
        Assert.Equal(1, await Ok<int>(client.PostAsJsonAsync($"{Api}/GetActionsCount", byComment)));
        // Found by responsible and not-done through the filter object as well.
        Assert.Equal(action.Id, Assert.Single(await Ok<DocVersionActionView[]>(client.PostAsJsonAsync($"{Api}/GetActionsForFilter",
            new DocActionFilter { ResponsibleUid = responsible.Uid, IsDone = false }))).Id);

        // The responsible marks it read, and the initiator's SetMarker answer then shows both the
        // marker and that read flag.
        Assert.True(await Ok<bool>(Patch(Client(responsible), $"SetRead?actionId={action.Id}&isRead=true")));
        var marked = await Ok<DocVersionActionView>(Patch(client, $"SetMarker?actionId={action.Id}&color=green"));
        Assert.Equal(("green", true), (marked.Marker, marked.IsRead));

        // A copy closes the old action
        var copy = await Ok<DocVersionActionView>(client.PutAsJsonAsync($"{Api}/CopyAction?actionId={action.Id}&comment=Again&closeOld=true",
            DateTime.Today.AddDays(5)));
        // The copy keeps the responsible, takes the new comment and starts unread. The request
        // body is a date five days on.
        Assert.Equal(("Again", responsible.Uid, false), (copy.Comment, copy.ResponsibleUid.Value, copy.IsRead.Value));
        // Because closeOld closed the original, the responsible's only not-done action is the
        // copy.
        Assert.Equal(new[] { copy.Id.Value }, await NotDone(responsible));
        // The copy also sends the responsible a message about it.
        Assert.Equal("Новое поручение", await _factory.InScope<sphereContext, string>(db => db.MsgMessage
            .Where(x => x.ObjectUid == copy.Uid && x.RecieverUid == responsible.Uid).Select(x => x.Name).SingleAsync()));

        // All of a user's not-done actions: handed on, closed, returned to their initiator
        Assert.Equal(1, await Ok<int>(Patch(client, $"TransferToUserNotDoneActionsForUser?fromUser={responsible.Uid}&toUser={other.Uid}")));
        Assert.Equal(new[] { copy.Id.Value }, await NotDone(other));
        Assert.Equal(1, await Ok<int>(Patch(client, $"SetDoneActionsForUser?userUid={other.Uid}")));
        Assert.Empty(await NotDone(other));
        // A fresh action for the other user, so the return has an action to act on.
        var third = await AddAction(client, letter, initiator, other);
        Assert.Equal(1, await Ok<int>(Patch(client, $"ReturnToInitiatorNotDoneActionsForUser?userUid={other.Uid}")));
        // Returning gives the initiator exactly one not-done action.
        var returned = Assert.Single(await NotDone(initiator));
        Assert.True(await Ok<bool>(Patch(client, $"SetDoneAction?actionId={returned}")));
        Assert.Empty(await NotDone(initiator));

        Assert.True(await Ok<bool>(client.DeleteAsync($"{Api}/DeleteAction?actionId={copy.Id}")));
        // The copy is gone; this removes the original and the third, answering 2, and leaves only
        // the returned action, which is done.
        Assert.Equal(2, await Ok<int>(client.PutAsJsonAsync($"{Api}/DeleteActions", new[] { action.Id.Value, third.Id.Value })));
        var left = Assert.Single(await Ok<DocVersionActionView[]>(client.GetAsync($"{Api}/GetActions?docVersId={letter.VersId}")));
        Assert.Equal((returned, true), (left.Id.Value, left.DateDone != null));
    }

    [Fact]
    public async Task Unknown_actions_users_and_callers_are_refused()
    {
        var (initiator, responsible, stranger) = await AddUsers(3) is var u ? (u[0], u[1], u[2]) : default;
        var client = Client(initiator);
        var action = await AddAction(client, await AddLetter(initiator), initiator, responsible);

        // -1 is no action id.
        Assert.Equal(HttpStatusCode.NotFound, (await Patch(client, $"ReturnToInitiatorNotDoneAction?actionId=-1")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Patch(client, $"TransferActionToUser?actionId=-1&userUid={stranger.Uid}")).StatusCode);
        // A random Guid is no user.
        Assert.Equal(HttpStatusCode.NotFound, (await Patch(client, $"TransferActionToUser?actionId={action.Id}&userUid={Guid.NewGuid()}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync($"{Api}/UpdateAction", new DocVersionActionView { Id = -1 })).StatusCode);
        // A login that is no user of Sphere
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await Patch(SphereSignIn.CreateClient(_factory, $"nobody-{Guid.NewGuid():N}"), $"SetDone?actionId={action.Id}&isDone=true")).StatusCode);
    }

    [Fact]
    public async Task The_initiator_is_given_only_by_a_full_admin_or_to_an_admin_of_the_documents_domain()
    {
        var (initiator, responsible, domainAdmin, fullAdmin) = await AddUsers(4) is var u ? (u[0], u[1], u[2], u[3]) : default;
        var action = await AddAction(Client(initiator), await AddLetter(initiator), initiator, responsible);
        // The letter's domain is its author's; its middle-admin role is the domain admin's
        var middle = new SecRole { Uid = Guid.NewGuid(), Name = $"Middle {Guid.NewGuid():N}", Alias = "MiddleAdmin" };
        var full = new SecRole { Uid = Guid.NewGuid(), Name = $"Full {Guid.NewGuid():N}", Alias = "FullAdmin" };
        // The domain admin gets the MiddleAdmin role, linked to the initiator's domain; the full
        // admin gets FullAdmin, with no domain link.
        await Add(middle, full, new AppDomainRole { DomainUid = initiator.DomainUid, RoleUid = middle.Uid },
            new SecUserRole { UserUid = domainAdmin.Uid, RoleUid = middle.Uid }, new SecUserRole { UserUid = fullAdmin.Uid, RoleUid = full.Uid });

        // The responsible cannot make himself the initiator.
        Assert.Equal(HttpStatusCode.NotFound,
            (await Patch(Client(responsible), $"SetActionInitiator?actionId={action.Id}&userUid={responsible.Uid}")).StatusCode);
        // The responsible can hand the action to the admin of the letter's domain.
        Assert.True(await Ok<bool>(Patch(Client(responsible), $"SetActionInitiator?actionId={action.Id}&userUid={domainAdmin.Uid}")));
        // A full admin can hand it to anyone, the responsible included.
        Assert.True(await Ok<bool>(Patch(Client(fullAdmin), $"SetActionInitiator?actionId={action.Id}&userUid={responsible.Uid}")));
        // Reads the initiator of the version's only action.
        Task<Guid?> Initiator() => Ok<DocVersionActionView[]>(Client(initiator).GetAsync($"{Api}/GetActions?docVersId={action.DocVersionId}"))
            .ContinueWith(x => Assert.Single(x.Result).InitiatorUid);
        Assert.Equal(responsible.Uid, await Initiator());
        // Back to the letter's author
        Assert.True(await Ok<bool>(Patch(Client(fullAdmin), $"SetActionInitiator?actionId={action.Id}&userUid={initiator.Uid}")));
        Assert.Equal(initiator.Uid, await Initiator());
    }
}
