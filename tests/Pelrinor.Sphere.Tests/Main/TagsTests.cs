/*
 * Calls TagsService directly, as the Main API's container builds it, with each call in a fresh
 * scope. Scopes matter because the tag returned by one call is edited and passed into the next.
 * The main test seeds a parent unit, a child unit whose CatUid points at the parent, and a user
 * who belongs only to the child. It then runs a parent-owned tag through add, rename, tagging,
 * listing by object, owner and user, untagging and removal. The second test checks that calls
 * missing an identifier return null or false.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Tags;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Tags through TagsService as the Main API's container builds it, one request scope a call.
/// </summary>
public class TagsTests : IClassFixture<MainApiFactory>
{
    private readonly MainApiFactory _factory;

    public TagsTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Infers T from the lambda and runs the call in a new request scope of the factory.
    /// </summary>
    private Task<T> Tags<T>(Func<TagsService, Task<T>> call) => _factory.InScope(call);

    [Fact]
    public async Task A_tag_of_a_unit_is_added_updated_put_on_an_object_listed_taken_off_and_removed()
    {
        var suffix = Guid.NewGuid().ToString("N");
        // The tag belongs to a parent unit; the user is in its child unit.
        var parent = new OrgUnit { Uid = Guid.NewGuid(), Name = $"Parent {suffix}", TypeId = 1 };
        var child = new OrgUnit { Uid = Guid.NewGuid(), Name = $"Child {suffix}", TypeId = 1, CatUid = parent.Uid };
        var user = new SecUser { Uid = Guid.NewGuid(), Login = $"tags-{suffix}", Displaytxt = $"Tags user {suffix}" };
        await _factory.InScope<sphereContext, int>(db =>
        {
            db.AddRange(parent, child, user, new OrgUnitUser { UnitUid = child.Uid, UserUid = user.Uid });
            return db.SaveChangesAsync();
        });
        var objUid = Guid.NewGuid();

        // AddTag fills OwnerName from the owning unit's Name.
        var tag = await Tags(s => s.AddTag(new AppListTag { Uid = Guid.NewGuid(), Name = $"Tag {suffix}", OwnerUid = parent.Uid }));
        Assert.Equal(parent.Name, tag.OwnerName);
        tag.Name = $"Renamed {suffix}";
        // The tag from the earlier scope is renamed locally and handed to a new scope.
        Assert.True(await Tags(s => s.UpdateTag(tag)));

        Assert.True(await Tags(s => s.AddTagToObject(tag.Uid.Value, objUid, user.Uid)));
        // A repeated add on the same tag and object also returns true, yet the next line shows
        // only one link exists.
        Assert.True(await Tags(s => s.AddTagToObject(tag.Uid.Value, objUid, user.Uid)));
        var onObject = Assert.Single(await Tags(s => s.GetTagsForObject(objUid)));
        Assert.Equal((tag.Id, tag.Uid, tag.Name), (onObject.Id, onObject.Uid, onObject.Name));
        Assert.Equal(user.Displaytxt, Assert.Single(await Tags(s => s.GetTagObjectsForObject(objUid))).UserAddTxt);

        Assert.Equal(parent.Name, Assert.Single(await Tags(s => s.GetTagsForOwner(parent.Uid))).OwnerName);
        // The user reaches the parent's tag only through the child unit's CatUid. Contains is used
        // because the check need not rule out other entries.
        Assert.Contains(await Tags(s => s.GetTagsForUser(user.Uid)), x => x.Uid == tag.Uid && x.Name == tag.Name);

        // Tag first, object second, as TagsController hands them on.
        Assert.True(await Tags(s => s.RemoveTagFromObject(tag.Uid.Value, objUid)));
        Assert.Empty(await Tags(s => s.GetTagsForObject(objUid)));

        Assert.True(await Tags(s => s.RemoveTag(tag.Uid.Value)));
        // Once the tag is removed, its owner lists nothing.
        Assert.Empty(await Tags(s => s.GetTagsForOwner(parent.Uid)));
    }

    [Fact]
    public async Task Calls_without_their_identifiers_are_refused()
    {
        // Refusals come back as null for calls that return a tag or list, and false for calls that
        // return bool.
        Assert.Null(await Tags(s => s.GetTagsForOwner(Guid.Empty)));
        Assert.Null(await Tags(s => s.AddTag(null)));
        // Only the user uid is empty here; the tag and object uids are random.
        Assert.False(await Tags(s => s.AddTagToObject(Guid.NewGuid(), Guid.NewGuid(), Guid.Empty)));
        Assert.False(await Tags(s => s.RemoveTag(Guid.Empty)));
    }
}
