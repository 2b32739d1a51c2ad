/*
 * Exercises UsersService and SubstitutionsService, as the Main API's container builds them, with
 * each call in its own scope. The first test seeds three active users and a one-day substitution
 * of main by sub. It dismisses main with author's uid as the second argument, then expects main to
 * be inactive with no login and the substitution switched off. It then removes sub and expects the
 * user gone and main's substitution list empty. The second test checks that two clones and one
 * transfer of a user each get a new uid.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Pelrinor.Sphere.Api.Main.Services.Users;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// UsersService as the Main API's container builds it: what dismissing or removing a user does to
/// its substitutions.
/// </summary>
public class UsersTests : IClassFixture<MainApiFactory>
{
    private readonly MainApiFactory _factory;

    public UsersTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task Dismissing_a_user_switches_its_substitutions_off_and_removing_one_deletes_them()
    {
        // Users start active, so a false IsActive later can only come from the dismissal.
        SecUser New(string name) => new() { Uid = Guid.NewGuid(), Login = $"{name}-{Guid.NewGuid():N}", Displaytxt = name, IsActive = true };
        var (main, sub, author) = (New("main"), New("sub"), New("author"));
        await _factory.InScope<sphereContext, int>(db =>
        {
            db.AddRange(main, sub, author);
            return db.SaveChangesAsync();
        });
        // Begin and end fall on the same day, so the substitution covers only today.
        var added = await _factory.InScope<SubstitutionsService, SecUserSub>(s => s.AddSubstitution(
            new SecUserSub { MainUid = main.Uid, SubUid = sub.Uid, DateBegin = DateTime.Today, DateEnd = DateTime.Today }));
        Assert.NotNull(added);

        // author is seeded only to be passed as DismissUser's second argument.
        Assert.True(await _factory.InScope<UsersService, bool>(s => s.DismissUser(main.Uid, author.Uid)));
        var dismissed = await _factory.InScope<UsersService, SecUser>(s => s.GetUser(main.Uid));
        Assert.False(dismissed.IsActive);
        Assert.Null(dismissed.Login);
        // The dismissal was of main, but the substitution is read from sub's side.
        Assert.False(Assert.Single(await _factory.InScope<SubstitutionsService, IEnumerable<SecUserSub>>(
            s => s.GetAllSubstitutionsForUser(sub.Uid))).IsActive);

        Assert.True(await _factory.InScope<UsersService, bool>(s => s.RemoveUser(sub.Uid)));
        Assert.Null(await _factory.InScope<UsersService, SecUser>(s => s.GetUser(sub.Uid)));
        Assert.Empty(await _factory.InScope<SubstitutionsService, IEnumerable<SecUserSub>>(s => s.GetAllUserSubstitutions(main.Uid)));
    }

    [Fact]
    public async Task Clones_and_a_transferred_copy_of_a_user_get_uids_of_their_own()
    {
        // sample has a DomainUid but no login, and serves as the second argument to both clone and
        // transfer.
        var (user, sample) = (new SecUser { Uid = Guid.NewGuid(), Login = $"clone-{Guid.NewGuid():N}", Displaytxt = "clone" },
            new SecUser { Uid = Guid.NewGuid(), DomainUid = Guid.NewGuid() });
        await _factory.InScope<sphereContext, int>(db =>
        {
            db.AddRange(user, sample);
            return db.SaveChangesAsync();
        });

        var first = await _factory.InScope<UsersService, SecUser>(s => s.CloneUser(user.Uid, sample.Uid));
        var second = await _factory.InScope<UsersService, SecUser>(s => s.CloneUser(user.Uid, sample.Uid));
        // A third argument of true is passed, and the result is a user with a uid of its own.
        var moved = await _factory.InScope<UsersService, SecUser>(s => s.TransferUserToSubdivision(user.Uid, sample.Uid, true));

        // Including Guid.Empty among the five means the distinct count equals 5 only if all four
        // uids differ and none is empty.
        var uids = new[] { user.Uid, first.Uid, second.Uid, moved.Uid, Guid.Empty };
        Assert.Equal(uids.Length, uids.Distinct().Count());
        // The moved copy can be read back by its new uid, so it was saved.
        Assert.Equal(moved.Uid, (await _factory.InScope<UsersService, SecUser>(s => s.GetUser(moved.Uid))).Uid);
    }
}
