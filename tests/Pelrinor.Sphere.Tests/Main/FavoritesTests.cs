/*
 * Drives the favourites endpoints over HTTP as a signed-in user and checks their effect directly
 * in the Favourites table. A user is first stored through a scoped sphereContext, and
 * SphereSignIn.CreateClient then gives a client for that login. After each call, Stored reads back
 * the rows for that user and object pair. One test shows that adding twice leaves one row and that
 * removing twice ends in NotFound. The other shows that a login with no stored user gets 401 on
 * both endpoints.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// The signed-in user's favourites over HTTP (api/Favorites/v2).
/// </summary>
public class FavoritesTests : IClassFixture<MainApiFactory>
{
    private const string Api = "/api/Favorites/v2";
    private readonly MainApiFactory _factory;

    public FavoritesTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Reads every row for the pair rather than the first one, so the test can prove that exactly
    /// one exists.
    /// </summary>
    private Task<Favourites[]> Stored(Guid userUid, Guid objUid) => _factory.InScope<sphereContext, Favourites[]>(db =>
        db.Favourites.Where(x => x.UserUid == userUid && x.ObjUid == objUid).ToArrayAsync());

    [Fact]
    public async Task A_favourite_is_added_once_and_removed()
    {
        var user = new SecUser { Uid = Guid.NewGuid(), Login = $"fan-{Guid.NewGuid():N}", Displaytxt = "Fan" };
        await _factory.InScope<sphereContext, int>(db =>
        {
            db.Add(user);
            return db.SaveChangesAsync();
        });
        var client = SphereSignIn.CreateClient(_factory, user.Login);
        var objUid = Guid.NewGuid();

        // The same object is posted twice and both posts answer OK; Assert.Single below then fails
        // if the second post stored a duplicate row.
        for (var i = 0; i < 2; i++)
        {
            var added = await client.PostAsJsonAsync($"{Api}/AddToFavorites?favoriteObjUid={objUid}&favoriteObjType=3", true);
            Assert.Equal(HttpStatusCode.OK, added.StatusCode);
        }
        Assert.Equal(3, Assert.Single(await Stored(user.Uid, objUid)).ObjType);

        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"{Api}/RemoveFromFavorites?favoriteObjUid={objUid}")).StatusCode);
        Assert.Empty(await Stored(user.Uid, objUid));
        // With the row already gone, a second removal answers NotFound instead of OK.
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"{Api}/RemoveFromFavorites?favoriteObjUid={objUid}")).StatusCode);
    }

    [Fact]
    public async Task A_login_that_is_no_user_gets_401()
    {
        var stranger = SphereSignIn.CreateClient(_factory, $"nobody-{Guid.NewGuid():N}");

        var added = await stranger.PostAsJsonAsync($"{Api}/AddToFavorites?favoriteObjUid={Guid.NewGuid()}&favoriteObjType=1", true);
        Assert.Equal(HttpStatusCode.Unauthorized, added.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await stranger.DeleteAsync($"{Api}/RemoveFromFavorites?favoriteObjUid={Guid.NewGuid()}")).StatusCode);
    }
}
