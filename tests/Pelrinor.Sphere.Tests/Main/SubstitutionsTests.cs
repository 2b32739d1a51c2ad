/*
 * Tests the substitution API over HTTP with clients signed in as the main user A and the
 * substitute B. It also asks the service directly, in a scope, for the users B acts for. The first
 * test takes one substitution through add, listing from both sides, disable, enable, a move into
 * the future and removal, and each step relies on the state the previous one left. The second test
 * shows that inverted dates, an unknown substitute and a user substituting for himself each get
 * NotFound and leave no row.
 */
using System.Net;
using System.Net.Http.Json;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Substitutions over HTTP (api/Substitutions/v2) for signed-in users, as the Main API starts.
/// </summary>
public class SubstitutionsTests : IClassFixture<MainApiFactory>
{
    private const string Api = "/api/Substitutions/v2";
    private readonly MainApiFactory _factory;

    public SubstitutionsTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Two users, A and B, with unique logins.
    /// </summary>
    private async Task<(SecUser, SecUser)> AddUsers()
    {
        // Unique logins keep the two users apart from those of other tests on the shared fixture.
        // Displaytxt is what the lists return as MainName and SubName.
        SecUser New(string name) => new()
        {
            Uid = Guid.NewGuid(), Login = $"{name}-{Guid.NewGuid():N}", Displaytxt = $"{name} {Guid.NewGuid():N}", IsActive = true
        };
        var (a, b) = (New("main"), New("sub"));
        await _factory.InScope<sphereContext, int>(db =>
        {
            db.AddRange(a, b);
            return db.SaveChangesAsync();
        });
        return (a, b);
    }

    /// <summary>
    /// Every GET here is expected to answer OK, and its body is read as an array of SecUserSub.
    /// </summary>
    private static async Task<SecUserSub[]> List(HttpClient client, string query)
    {
        var response = await client.GetAsync($"{Api}/{query}");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<SecUserSub[]>();
    }

    [Fact]
    public async Task A_names_B_as_substitute_B_sees_it_and_A_disables_enables_updates_and_removes_it()
    {
        var (a, b) = await AddUsers();
        var clientA = SphereSignIn.CreateClient(_factory, a.Login);
        var clientB = SphereSignIn.CreateClient(_factory, b.Login);

        var added = await clientA.PostAsJsonAsync($"{Api}/AddSubstitution", new SecUserSub
        {
            MainUid = a.Uid, SubUid = b.Uid, DateBegin = DateTime.Today.AddDays(-1), DateEnd = DateTime.Today.AddDays(7),
            TypeId = (int)SubstitutionTypes.Documents, Note = "holiday"
        });
        Assert.Equal(HttpStatusCode.OK, added.StatusCode);
        var sub = await added.Content.ReadFromJsonAsync<SecUserSub>();

        // B sees the substitution in force, with both names filled in from the users.
        var seen = Assert.Single(await List(clientB, $"GetSubstitutionsForUser?userUid={b.Uid}"));
        Assert.Equal((sub.Id, a.Uid, a.Displaytxt, b.Displaytxt), (seen.Id, seen.MainUid, seen.MainName, seen.SubName));
        // Filtering by type finds the Documents substitution and finds nothing for Tasks.
        Assert.Single(await List(clientA, $"GetUserSubstitutions?userUid={a.Uid}&subType={(int)SubstitutionTypes.Documents}"));
        Assert.Empty(await List(clientA, $"GetUserSubstitutions?userUid={a.Uid}&subType={(int)SubstitutionTypes.Tasks}"));
        // The other areas ask for the users B now stands in for, B first.
        Assert.Equal(new[] { b.Uid, a.Uid },
            await _factory.InScope<SubstitutionsService, IEnumerable<Guid>>(s => s.GetForSubUsersList(b.Uid, SubstitutionTypes.Letters)));

        // Disabling removes it from the in-force list. GetAllSubstitutionsForUser still returns it
        // with IsActive false, and B's list of users shrinks to B alone.
        Assert.Equal(HttpStatusCode.OK, (await clientA.PatchAsync($"{Api}/DisableSubstitution?subId={sub.Id}", null)).StatusCode);
        Assert.Empty(await List(clientB, $"GetSubstitutionsForUser?userUid={b.Uid}"));
        Assert.False(Assert.Single(await List(clientB, $"GetAllSubstitutionsForUser?userUid={b.Uid}")).IsActive);
        Assert.Equal(new[] { b.Uid },
            await _factory.InScope<SubstitutionsService, IEnumerable<Guid>>(s => s.GetForSubUsersList(b.Uid)));

        // Enabling puts it back into the in-force list.
        Assert.Equal(HttpStatusCode.OK, (await clientA.PatchAsync($"{Api}/EnableSubstitution?subId={sub.Id}", null)).StatusCode);
        Assert.Single(await List(clientB, $"GetSubstitutionsForUser?userUid={b.Uid}"));

        // Moving both dates into the future keeps the row but takes it out of force.
        sub.DateBegin = DateTime.Today.AddDays(10);
        sub.DateEnd = DateTime.Today.AddDays(20);
        sub.Note = "next month";
        Assert.Equal(HttpStatusCode.OK, (await clientA.PutAsJsonAsync($"{Api}/UpdateSubstitution", sub)).StatusCode);
        // Not in force yet: only the lists of all substitutions hold it.
        Assert.Empty(await List(clientB, $"GetSubstitutionsForUser?userUid={b.Uid}"));
        Assert.Equal("next month", Assert.Single(await List(clientA, $"GetAllUserSubstitutions?userUid={a.Uid}")).Note);

        // A second removal of the same id answers NotFound.
        Assert.Equal(HttpStatusCode.OK, (await clientA.DeleteAsync($"{Api}/RemoveSubstitution?subId={sub.Id}")).StatusCode);
        Assert.Empty(await List(clientA, $"GetAllUserSubstitutions?userUid={a.Uid}"));
        Assert.Equal(HttpStatusCode.NotFound, (await clientA.DeleteAsync($"{Api}/RemoveSubstitution?subId={sub.Id}")).StatusCode);
    }

    [Fact]
    public async Task A_substitution_ending_before_it_starts_or_naming_an_unknown_user_is_refused()
    {
        var (a, b) = await AddUsers();
        var client = SphereSignIn.CreateClient(_factory, a.Login);

        // DateEnd falls one day before DateBegin.
        var endsFirst = new SecUserSub { MainUid = a.Uid, SubUid = b.Uid, DateBegin = DateTime.Today, DateEnd = DateTime.Today.AddDays(-1) };
        var unknown = new SecUserSub { MainUid = a.Uid, SubUid = Guid.NewGuid(), DateBegin = DateTime.Today, DateEnd = DateTime.Today };
        // The same user on both sides, with no dates set.
        var self = new SecUserSub { MainUid = a.Uid, SubUid = a.Uid };
        foreach (var refused in new[] { endsFirst, unknown, self })
            Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync($"{Api}/AddSubstitution", refused)).StatusCode);

        // None of the refused posts left a row for A.
        Assert.Empty(await List(client, $"GetAllUserSubstitutions?userUid={a.Uid}"));
    }
}
