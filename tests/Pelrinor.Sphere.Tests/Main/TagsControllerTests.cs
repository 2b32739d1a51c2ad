/*
 * Drives the tags endpoints over HTTP on the test server of the shared MainApiFactory fixture. A
 * user is seeded straight into sphereContext. A client carrying that login's sign-in cookie from
 * SphereSignIn then creates a tag, puts it on a fresh object uid, reads it back, takes it off and
 * deletes it. The stored link is read through TagsService to confirm the caller's uid and display
 * text were recorded. The other tests check that a missing cookie or an unknown login gets 401,
 * and that an OpenApiService bearer key is accepted.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.OpenApi;
using Pelrinor.Sphere.Api.Main.Services.Tags;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Tags over HTTP (api/Tags/v2): the caller is found by its login through UsersService.
/// </summary>
public class TagsControllerTests : IClassFixture<MainApiFactory>
{
    private const string Api = "/api/Tags/v2";
    private readonly MainApiFactory _factory;

    public TagsControllerTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task A_signed_in_user_tags_an_object_in_its_own_name_and_takes_the_tag_off()
    {
        var user = new SecUser { Uid = Guid.NewGuid(), Login = $"tagger-{Guid.NewGuid():N}", Displaytxt = $"Tagger {Guid.NewGuid():N}" };
        await _factory.InScope<sphereContext, int>(db =>
        {
            db.Add(user);
            return db.SaveChangesAsync();
        });
        // The cookie holds only the login, so the server must map it back to this seeded SecUser.
        var client = SphereSignIn.CreateClient(_factory, user.Login);
        // The object uid is stored nowhere beforehand; tagging needs no existing object row.
        var objUid = Guid.NewGuid();

        // The posted tag has no Uid, so a non-empty Uid on the reply shows the server assigned
        // one.
        var added = await client.PostAsJsonAsync($"{Api}/AddTag", new AppListTag { Name = $"Tag {objUid}" });
        var tag = await added.Content.ReadFromJsonAsync<AppListTag>();
        Assert.NotEqual(Guid.Empty, tag.Uid.Value);
        // The tag uid goes in the query string and the object uid is the JSON body.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"{Api}/AddTagToObject?tagUid={tag.Uid}", objUid)).StatusCode);

        Assert.Equal(tag.Uid, Assert.Single(await client.GetFromJsonAsync<AppListTag[]>($"{Api}/GetTagsForObject?objUid={objUid}")).Uid);
        // The link is read in its own service scope, past the HTTP layer, to see who added it.
        var link = Assert.Single(await _factory.InScope<TagsService, IEnumerable<AppObjectTag>>(s => s.GetTagObjectsForObject(objUid)));
        Assert.Equal((user.Uid, user.Displaytxt), (link.UserAddUid, link.UserAddTxt));

        // Removal uses PATCH with the same query and body shape as AddTagToObject.
        Assert.Equal(HttpStatusCode.OK, (await client.PatchAsJsonAsync($"{Api}/RemoveTagFromObject?tagUid={tag.Uid}", objUid)).StatusCode);
        Assert.Empty(await client.GetFromJsonAsync<AppListTag[]>($"{Api}/GetTagsForObject?objUid={objUid}"));
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"{Api}/RemoveTag?tagUid={tag.Uid}")).StatusCode);
    }

    [Fact]
    public async Task An_anonymous_caller_or_a_login_that_is_no_user_gets_401()
    {
        // A plain fixture client sends no cookie at all.
        var anonymous = await _factory.CreateClient().GetAsync($"{Api}/GetTagsForObject?objUid={Guid.NewGuid()}");
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);

        // The cookie is well formed, but its login matches no SecUser, and the endpoint still
        // answers 401.
        var stranger = SphereSignIn.CreateClient(_factory, $"nobody-{Guid.NewGuid():N}");
        var tagging = await stranger.PostAsJsonAsync($"{Api}/AddTagToObject?tagUid={Guid.NewGuid()}", Guid.NewGuid());
        Assert.Equal(HttpStatusCode.Unauthorized, tagging.StatusCode);
    }

    [Fact]
    public async Task A_bearer_token_of_OpenApiService_is_let_in()
    {
        var key = await _factory.InScope<OpenApiService, OpenApiKey>(s => s.AddToken(
            new OpenApiKey { Uid = Guid.NewGuid(), Name = $"tags key {Guid.NewGuid()}" }, Guid.NewGuid()));
        var request = new HttpRequestMessage(HttpMethod.Get, $"{Api}/GetTagsForObject?objUid={Guid.NewGuid()}");
        // The bearer value is the ApiKey of the key that AddToken returns.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key.ApiKey);

        var response = await _factory.CreateClient().SendAsync(request);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The list is empty because the object uid was never tagged.
        Assert.Empty(await response.Content.ReadFromJsonAsync<AppListTag[]>());
    }
}
