/*
 * Reads dictionaries and settings stored straight into sphereContext back through the CommonData
 * endpoints. It also adds an object link over HTTP and finds it from either end. Store writes rows
 * in one scope and commits them; Client signs in with a new random login on each call.
 */
using System.Net;
using System.Net.Http.Json;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Dictionaries, settings and object links over HTTP (api/CommonData/v2).
/// </summary>
public class CommonDataTests : IClassFixture<MainApiFactory>
{
    private const string Api = "/api/CommonData/v2";
    private readonly MainApiFactory _factory;

    public CommonDataTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    private Task Store(params object[] rows) => _factory.InScope<sphereContext, int>(db =>
    {
        db.AddRange(rows);
        return db.SaveChangesAsync();
    });

    private HttpClient Client() => SphereSignIn.CreateClient(_factory, $"reader-{Guid.NewGuid():N}");

    [Fact]
    public async Task Stored_dictionaries_and_settings_are_read_back()
    {
        var name = $"Units {Guid.NewGuid():N}";
        // A random category id that the dictionary entries point to through CatId; the test finds
        // its category by the unique name.
        var catId = Random.Shared.Next(1_000_000, int.MaxValue);
        // The two entries are stored in the reverse of their ShowOrder.
        await Store(new AppDictCat { Name = name, CatId = catId },
            new AppDict { Name = "kg", CatId = catId, ShowOrder = 2 }, new AppDict { Name = "g", CatId = catId, ShowOrder = 1 },
            new AppSettings { Name = name, Content = "{\"theme\":\"dark\"}" });
        var client = Client();

        var category = (await client.GetFromJsonAsync<AppDictCat[]>($"{Api}/GetAllDictionaries")).Single(x => x.Name == name);
        // Entries come back grouped under their category and ordered by ShowOrder: g (1) before kg
        // (2).
        Assert.Equal(new[] { "g", "kg" }, category.Dictionaries.Select(x => x.Name));
        var settings = (await client.GetFromJsonAsync<AppSettings[]>($"{Api}/GetAppSettings")).Single(x => x.Name == name);
        Assert.Equal("{\"theme\":\"dark\"}", settings.Content);
    }

    [Fact]
    public async Task Two_linked_objects_read_the_link_back_with_their_names()
    {
        var (source, target) = (new AppObject { Uid = Guid.NewGuid(), Name = "Letter 1" }, new AppObject { Uid = Guid.NewGuid(), Name = "Contract 7" });
        await Store(source, target);
        var client = Client();

        // The link runs from source to target; UserAdd is a fresh Guid that has no user row behind
        // it.
        var response = await client.PostAsJsonAsync($"{Api}/AddObjectLink", new ObjLinkView
        {
            UidS = source.Uid, TypeS = 1, UidD = target.Uid, TypeD = 2, LinkTypeId = 1, UserAdd = Guid.NewGuid(), Comment = "answer"
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var added = await response.Content.ReadFromJsonAsync<ObjLinkView>();

        var link = Assert.Single(await client.GetFromJsonAsync<ObjLinkView[]>($"{Api}/GetObjectLinks?objUid={target.Uid}"));
        // Looked up by the target, the link carries both objects' names joined from AppObject,
        // along with its comment.
        Assert.Equal((added.Id, source.Uid, "Letter 1", "Contract 7", "answer"), (link.Id, link.UidS, link.NameS, link.NameD, link.Comment));
        // Looked up by the source, the same single link is found, so the lookup matches either
        // end.
        Assert.Single(await client.GetFromJsonAsync<ObjLinkView[]>($"{Api}/GetObjectLinks?objUid={source.Uid}"));
    }
}
