/*
 * Exercises users' roll-up counters through RollUpCache and RollUpService, each resolved in its
 * own scope. A counter is set, incremented, partly cleared, and finally cleared for a user and for
 * the one who stands in for him. A Documents substitution from main to sub, in force from
 * yesterday to tomorrow, is what makes GetRollUpUidsForUser return both uids. Values written in
 * one scope are read in the next, so the cache outlives the scopes.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.RollUp;
using Pelrinor.Sphere.Api.Main.Services.RollUp.Repository.Cache;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Users' roll-up counters through RollUpCache and RollUpService as the Main API's container
/// builds them (the memory cache, as RedisDB is empty).
/// </summary>
public class RollUpTests : IClassFixture<MainApiFactory>
{
    private readonly MainApiFactory _factory;

    public RollUpTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    private Task<T> Cache<T>(Func<RollUpCache, Task<T>> call) => _factory.InScope(call);

    [Fact]
    public async Task Counters_follow_their_changes_and_are_reset_for_the_user_and_his_substitute()
    {
        SecUser New() => new() { Uid = Guid.NewGuid(), Login = $"roll-{Guid.NewGuid():N}", Displaytxt = "Roll-up user" };
        var (main, sub) = (New(), New());
        await _factory.InScope<sphereContext, int>(db => { db.SecUser.AddRange(main, sub); return db.SaveChangesAsync(); });
        await _factory.InScope<SubstitutionsService, SecUserSub>(s => s.AddSubstitution(new SecUserSub
        {
            MainUid = main.Uid, SubUid = sub.Uid, DateBegin = DateTime.Today.AddDays(-1), DateEnd = DateTime.Today.AddDays(1),
            TypeId = (int)SubstitutionTypes.Documents
        }));

        // The counter starts at 2. The update that takes a selector and a function then stores 2 +
        // 1 = 3, and the separate read that follows returns that 3.
        await Cache(c => c.UpdateUserTaskRollUp(main.Uid, new RollUpTask { UnHandledTasksForMe = 2 }));
        Assert.Equal(3, (await Cache(c => c.UpdateUserTaskRollUp(main.Uid, x => x.UnHandledTasksForMe, v => v + 1))).UnHandledTasksForMe);
        Assert.Equal(3, (await Cache(c => c.GetUserTaskRollUp(main.Uid, default))).UnHandledTasksForMe);

        await Cache(c => c.UpdateDocRollUp(sub.Uid, new RollUpDocLetter { NewLettersForMe = 1, UnHandledLettersForMe = 5 }));
        // Only NewLettersForMe is cleared: it reads null afterwards, while UnHandledLettersForMe
        // keeps its 5.
        await _factory.InScope<RollUpService, bool>(async s => { await s.InvalidateDocRollUp(sub.Uid, x => x.NewLettersForMe); return true; });
        var doc = await Cache(c => c.GetDocRollUp(sub.Uid, default));
        Assert.Equal((null, 5), (doc.NewLettersForMe, doc.UnHandledLettersForMe));

        // A change of the main user's documents reaches the roll-up of the one who stands in for him
        var uids = await _factory.InScope<RollUpService, IEnumerable<Guid?>>(s => s.GetRollUpUidsForUser(main.Uid));
        // The user's own uid comes first, followed by that of the user who stands in for him.
        Assert.Equal(new Guid?[] { main.Uid, sub.Uid }, uids);
        await _factory.InScope<RollUpService, bool>(async s =>
        {
            // Invalidating each uid clears both users' entries, task and document counters alike,
            // as the null reads below show.
            foreach (var uid in uids)
                await s.InvalidateUserCacheAsync(uid.Value);
            return true;
        });
        Assert.Null((await Cache(c => c.GetUserTaskRollUp(main.Uid, default))).UnHandledTasksForMe);
        Assert.Null((await Cache(c => c.GetDocRollUp(sub.Uid, default))).UnHandledLettersForMe);
    }

    [Fact]
    public async Task A_counter_of_a_user_without_roll_up_is_not_changed()
    {
        var userUid = Guid.NewGuid();
        // A user with no stored roll-up gets null from the incremental update, and the read after
        // it shows nothing was created. With no substitution, the uid list holds just that user.
        Assert.Null(await Cache(c => c.UpdateUserTaskRollUp(userUid, x => x.UnHandledTasksFromMe, v => v + 1)));
        Assert.Null(await Cache(c => c.GetUserTaskRollUp(userUid, default)));
        Assert.Equal(new Guid?[] { userUid }, await _factory.InScope<RollUpService, IEnumerable<Guid?>>(s => s.GetRollUpUidsForUser(userUid)));
    }
}
