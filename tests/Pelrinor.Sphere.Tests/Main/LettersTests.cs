using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Letters;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Letters through LettersService as the Main API's container builds it, one request scope a call.
/// </summary>
public class LettersTests : IClassFixture<MainApiFactory>
{
    private readonly MainApiFactory _factory;

    public LettersTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    private Task<T> Letters<T>(Func<LettersService, Task<T>> call) => _factory.InScope(call);

    private async Task<SecUser[]> AddUsers(int count)
    {
        var users = Enumerable.Range(0, count).Select(_ => new SecUser
        {
            Uid = Guid.NewGuid(), Login = $"letters-{Guid.NewGuid():N}", Displaytxt = $"User {Guid.NewGuid():N}", DomainUid = Guid.NewGuid()
        }).ToArray();
        await _factory.InScope<sphereContext, int>(db => { db.AddRange(users); return db.SaveChangesAsync(); });
        return users;
    }

    /// <summary>
    /// An incoming letter with a unique number: sent by <paramref name="sender"/>, received by
    /// <paramref name="receiver"/>, who also prepares it.
    /// </summary>
    private static DocLetterView NewLetter(SecUser sender, SecUser receiver) => new()
    {
        Subject = $"Letter {Guid.NewGuid():N}", TypeId = 2, LetterDirection = 1, NumberSend = $"N-{Guid.NewGuid():N}",
        DateSend = DateTime.Today, PreparerUserUid = receiver.Uid, PreparerUserName = receiver.Displaytxt,
        Sender = new DocLetterParticipantView { EmployeeUid = sender.Uid, EmployeeName = sender.Displaytxt },
        Receivers = { new DocLetterParticipantView { RoleTypeId = 2, EmployeeUid = receiver.Uid, EmployeeName = receiver.Displaytxt } }
    };

    [Fact]
    public async Task A_letter_is_added_listed_for_its_participants_marked_received_and_updated()
    {
        var (creator, sender, receiver, stranger) = await AddUsers(4) is var u ? (u[0], u[1], u[2], u[3]) : default;
        var added = await Letters(s => s.AddLetter(NewLetter(sender, receiver), creator));

        Assert.NotNull(added);
        Assert.Equal(sender.Uid, added.Sender.EmployeeUid);
        Assert.Equal(receiver.Uid, Assert.Single(added.Receivers).EmployeeUid);
        Assert.Equal(added.VersId, added.ActualVersionId);
        Assert.Equal(creator.Uid, added.AuthorUid);

        var filter = new DocLetterFilter { LetterNum = added.NumberSend, IsExactly = true };
        foreach (var user in new[] { sender, receiver })
        {
            var page = await Letters(s => s.GetLettersForUserLazy(new LazyLoadArgs { Count = 10 }, filter, user.Uid, null, null));
            Assert.Equal(added.Uid, Assert.Single(page).Uid);
            Assert.Equal(1, await Letters(s => s.GetLettersForUserCount(filter, user.Uid, null, null)));
        }
        Assert.Equal(0, await Letters(s => s.GetLettersForUserCount(filter, stranger.Uid, null, null)));

        added.Subject = "Updated " + added.Subject;
        added.ReceiveMarks.Add(new DocLetterReceiveMarkView { NumberReceive = "R-1", DateReceive = DateTime.Today, ReceiverName = receiver.Displaytxt });
        var updated = await Letters(s => s.UpdateLetter(added, creator));

        Assert.NotNull(updated);
        Assert.Equal(added.Subject, updated.Subject);
        Assert.Equal("R-1", Assert.Single(updated.ReceiveMarks).NumberReceive);
        Assert.Equal(receiver.Uid, Assert.Single(updated.Receivers).EmployeeUid);
        var read = await Letters(s => s.GetActualVersionForLetter(added.Uid.Value));
        Assert.Equal(added.Subject, read.Subject);
    }
}
