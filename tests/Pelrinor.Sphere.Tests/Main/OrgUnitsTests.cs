/*
 * Calls OrgUnitsController over HTTP on the Main API, with a client signed in through SphereSignIn
 * as a user written just before. Units are created with AddOrgUnit, and the returned body, which
 * carries the generated Uid and Id, drives the later calls. The tests cover membership and the
 * four per-user lists, search filters, update, move and removal, and the status codes for requests
 * without sign-in or with empty identifiers.
 */
using System.Net;
using System.Net.Http.Json;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// OrgUnitsController through the Main API's own start, signed in with the Sphere cookie.
/// </summary>
public class OrgUnitsTests : IClassFixture<MainApiFactory>
{
    /// <summary>
    /// Route prefix shared by every action; each call appends its action name and query string.
    /// </summary>
    private const string Api = "/api/OrgUnits/v2/";
    private readonly MainApiFactory _factory;

    public OrgUnitsTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    private async Task<(SecUser user, HttpClient client)> SignedInUser()
    {
        // The login carries a Guid so that logins never repeat across tests; the row is saved
        // before a client is made for it.
        var user = new SecUser { Uid = Guid.NewGuid(), Login = $"orgunits-{Guid.NewGuid():N}" };
        await _factory.InScope<sphereContext, int>(db => { db.Add(user); return db.SaveChangesAsync(); });
        return (user, SphereSignIn.CreateClient(_factory, user.Login));
    }

    private static async Task<OrgUnit> Add(HttpClient client, OrgUnit unit)
    {
        // Fails the test on any status but 200, then returns the unit as the API stored it, with
        // its keys.
        var response = await client.PostAsJsonAsync(Api + "AddOrgUnit", unit);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<OrgUnit>();
    }

    /// <summary>
    /// GETs one per-user list action and keeps only the Uids, in the order returned.
    /// </summary>
    private static async Task<Guid[]> UnitsOf(HttpClient client, string action, Guid userUid) =>
        (await client.GetFromJsonAsync<OrgUnit[]>($"{Api}{action}?userUid={userUid}")).Select(x => x.Uid).ToArray();

    [Fact]
    public async Task A_user_in_two_units_of_a_tree_gets_both_the_top_one_and_those_with_a_numerator_where_asked()
    {
        var (user, client) = await SignedInUser();
        var suffix = Guid.NewGuid().ToString("N");
        // Only top is marked IsTop, and child points to it by CatUid.
        var top = await Add(client, new OrgUnit { Name = $"Top {suffix}", IsTop = true, TypeId = 1 });
        var child = await Add(client, new OrgUnit { Name = $"Child {suffix}", CatUid = top.Uid, TypeId = 1 });
        Assert.NotEqual(Guid.Empty, top.Uid);
        foreach (var unit in new[] { top, child })
        {
            // The user Uid goes in the query and the unit Uid in the JSON body; the answer body is
            // a bool.
            var added = await client.PatchAsJsonAsync($"{Api}AddUserToOrgUnit?userUid={user.Uid}", unit.Uid);
            Assert.True(await added.Content.ReadFromJsonAsync<bool>());
        }
        // A numeration template whose OrgUnitUid is child's gives child a numerator; top has none.
        await _factory.InScope<sphereContext, int>(db =>
        {
            db.Add(new DocNumerationTemplates { TemplateName = $"T {suffix}", Prefix = "T-", OrgUnitUid = child.Uid });
            return db.SaveChangesAsync();
        });

        // Expected lists: both units, top first; only the top unit; only the unit with a
        // numerator; and no top unit with a numerator, since top has no template.
        Assert.Equal(new[] { top.Uid, child.Uid }, await UnitsOf(client, "GetOrgUnitsForUser", user.Uid));
        Assert.Equal(new[] { top.Uid }, await UnitsOf(client, "GetTopOrgUnitsForUser", user.Uid));
        Assert.Equal(new[] { child.Uid }, await UnitsOf(client, "GetOrgUnitsForUserWithNumerator", user.Uid));
        Assert.Empty(await UnitsOf(client, "GetTopOrgUnitsForUserWithNumerator", user.Uid));

        // Leaving top keeps child in the user's list.
        var removed = await client.PatchAsJsonAsync($"{Api}RemoveUserFromOrgUnit?userUid={user.Uid}", top.Uid);
        Assert.True(await removed.Content.ReadFromJsonAsync<bool>());
        Assert.Equal(new[] { child.Uid }, await UnitsOf(client, "GetOrgUnitsForUser", user.Uid));
    }

    [Fact]
    public async Task A_unit_is_found_by_filter_updated_moved_and_removed()
    {
        var (_, client) = await SignedInUser();
        var suffix = Guid.NewGuid().ToString("N");
        var parent = await Add(client, new OrgUnit { Name = $"Parent {suffix}", TypeId = 1 });
        var unit = await Add(client, new OrgUnit { Name = $"Unit {suffix}", TypeId = 1, IsTeam = 1 });

        // The lower-case "unit" search finds "Unit", so matching ignores case; IsTeam true keeps
        // the unit whose IsTeam is 1.
        var found = await client.PostAsJsonAsync(Api + "GetOrgUnits", new OrgUnitFilterArgs { Search = $"unit {suffix}", IsTeam = true });
        Assert.Equal(unit.Uid, Assert.Single(await found.Content.ReadFromJsonAsync<OrgUnit[]>()).Uid);
        // With IsTeam false, the team unit drops out and only parent matches the suffix.
        var notTeams = await client.PostAsJsonAsync(Api + "GetOrgUnits", new OrgUnitFilterArgs { Search = suffix, IsTeam = false });
        Assert.Equal(parent.Uid, Assert.Single(await notTeams.Content.ReadFromJsonAsync<OrgUnit[]>()).Uid);

        unit.Fullname = $"Full {suffix}";
        // After update and move, the stored unit has the new Fullname and parent as its CatUid.
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync(Api + "UpdateOrgUnit", unit)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PatchAsync($"{Api}MoveOrgUnitToCat?orgUnitUid={unit.Uid}&catUid={parent.Uid}", null)).StatusCode);
        var stored = await client.GetFromJsonAsync<OrgUnit>($"{Api}GetOrgUnit?orgUnitUid={unit.Uid}");
        Assert.Equal((unit.Fullname, (Guid?)parent.Uid), (stored.Fullname, stored.CatUid));

        // Removal takes the numeric Id, and a later GetOrgUnit answers 404.
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"{Api}RemoveOrgUnit?orgUnitId={unit.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Api}GetOrgUnit?orgUnitUid={unit.Uid}")).StatusCode);
    }

    [Fact]
    public async Task Calls_without_sign_in_or_identifiers_are_refused()
    {
        // A client from CreateClient with no sign-in gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _factory.CreateClient().GetAsync($"{Api}GetOrgUnitsForUser?userUid={Guid.NewGuid()}")).StatusCode);

        var (_, client) = await SignedInUser();
        // An empty user Uid, an empty unit Uid in the body, or a move with an empty unit Uid and
        // no catUid each answer 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Api}GetOrgUnitsForUser?userUid={Guid.Empty}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PatchAsJsonAsync($"{Api}AddUserToOrgUnit?userUid={Guid.NewGuid()}", Guid.Empty)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PatchAsync($"{Api}MoveOrgUnitToCat?orgUnitUid={Guid.Empty}", null)).StatusCode);
    }
}
