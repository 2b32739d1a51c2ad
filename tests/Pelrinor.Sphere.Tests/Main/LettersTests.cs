/*
 * Tests LettersService, plus the document, action and favourites services it works with, each
 * resolved through MainApiFactory.InScope in its own request scope. Every test first stores fresh
 * users with AddUsers and builds letters with NewLetter, so logins, names and numbers are unique
 * on the shared database. Filters by number therefore match only the test's own letters. The tests
 * follow a letter through adding, listing, update, publication and removal, probe the search
 * filters and duplicate checks, and check refusals on missing input. They also tie letters to
 * versions and actions that place them in per-user lists and counts.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Actions;
using Pelrinor.Sphere.Api.Main.Services.Documents.Repository;
using Pelrinor.Sphere.Api.Main.Services.Favorites;
using Pelrinor.Sphere.Api.Main.Services.Letters;
using Pelrinor.Sphere.Api.Main.Services.Letters.Repository;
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

    /// <summary>
    /// Each call resolves a new LettersService in a fresh scope, so results come from what was
    /// saved and not from state kept between calls.
    /// </summary>
    private Task<T> Letters<T>(Func<LettersService, Task<T>> call) => _factory.InScope(call);

    /// <summary>
    /// Stores count users with random logins, names and domains in one SaveChangesAsync and returns
    /// them in creation order; the tests split them by position into roles.
    /// </summary>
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
    public async Task A_letter_is_added_listed_for_its_participants_marked_received_updated_published_and_removed()
    {
        // The var pattern names the array so that its elements can be split into a tuple in one
        // expression; a var pattern always matches, so the default branch is never used.
        var (creator, sender, receiver, stranger) = await AddUsers(4) is var u ? (u[0], u[1], u[2], u[3]) : default;
        var letter = NewLetter(sender, receiver);
        (letter.StateId, letter.VersStateId) = (1, 2);
        // AddLetter returns the stored view: the checks below show that it kept the sender, the
        // single receiver and VersStateId 2, made the new version the actual one and recorded the
        // creator as author.
        var added = await Letters(s => s.AddLetter(letter, creator));

        Assert.NotNull(added);
        Assert.Equal(2, added.VersStateId);
        Assert.Equal(sender.Uid, added.Sender.EmployeeUid);
        Assert.Equal(receiver.Uid, Assert.Single(added.Receivers).EmployeeUid);
        Assert.Equal(added.VersId, added.ActualVersionId);
        Assert.Equal(creator.Uid, added.AuthorUid);

        // An exact match on the unique number narrows each user's list to this one letter, so the
        // page and the count can both be checked as exactly one.
        var filter = new DocLetterFilter { LetterNum = added.NumberSend, IsExactly = true };
        // The sender and the receiver each see the letter; the stranger, who takes no part in it,
        // counts zero.
        foreach (var user in new[] { sender, receiver })
        {
            // The page is asked for up to 10 letters with no further arguments; the unique number
            // alone keeps the result to one.
            var page = await Letters(s => s.GetLettersForUserLazy(new LazyLoadArgs { Count = 10 }, filter, user.Uid, null, null));
            Assert.Equal(added.Uid, Assert.Single(page).Uid);
            Assert.Equal(1, await Letters(s => s.GetLettersForUserCount(filter, user.Uid, null, null)));
        }
        Assert.Equal(0, await Letters(s => s.GetLettersForUserCount(filter, stranger.Uid, null, null)));

        added.Subject = "Updated " + added.Subject;
        // Two receive marks are added to the returned view; they are compared after Order(), so
        // the order in which they are stored does not matter.
        foreach (var number in new[] { "R-1", "R-2" })
            added.ReceiveMarks.Add(new DocLetterReceiveMarkView { NumberReceive = number, DateReceive = DateTime.Today, ReceiverName = receiver.Displaytxt });
        var updated = await Letters(s => s.UpdateLetter(added, creator));

        Assert.NotNull(updated);
        Assert.Equal(added.Subject, updated.Subject);
        Assert.Equal(new[] { "R-1", "R-2" }, updated.ReceiveMarks.Select(x => x.NumberReceive).Order());
        Assert.Equal(receiver.Uid, Assert.Single(updated.Receivers).EmployeeUid);
        Assert.Equal(2, updated.VersStateId);
        // Reading the actual version again by Uid confirms that the new subject was saved and not
        // just echoed back by UpdateLetter.
        var read = await Letters(s => s.GetActualVersionForLetter(added.Uid.Value));
        Assert.Equal(added.Subject, read.Subject);

        // Published by the creator, as a document; the number stays
        var published = await _factory.InScope<DocumentsRepository, DocDocumentVersionViewBase>(r => r.Publish(read.VersId.Value, creator, DateTime.Today, false, default));
        // Publication marks both the document and the version ready and records the creator as
        // publisher; only the date part is compared, so the time of publishing does not matter.
        Assert.Equal((true, true, creator.Uid, DateTime.Today), (published.IsReady, published.VersIsReady, published.VersPublisherUid, published.VersDatePublished?.Date));
        // The letter is read here by its numeric Id and for the sender, after publication, to
        // check that the version is ready and the send number is unchanged.
        read = await Letters(s => s.GetActualVersionForLetter(updated.Id.Value, sender.Uid));
        Assert.Equal((true, added.NumberSend), (read.VersIsReady, read.NumberSend));

        // Removing the document through DocumentsRepository removes the letter too: afterwards it
        // has no actual version and drops out of the sender's count.
        Assert.True(await _factory.InScope<DocumentsRepository, bool>(r => r.RemoveDocument(updated.Id.Value, default)));
        Assert.Null(await Letters(s => s.GetActualVersionForLetter(added.Uid.Value)));
        Assert.Equal(0, await Letters(s => s.GetLettersForUserCount(filter, sender.Uid, null, null)));
}

    [Fact]
    public async Task The_filters_find_a_letter_by_its_number_participants_and_registration_data()
    {
        var (creator, sender, receiver) = await AddUsers(3) is var u ? (u[0], u[1], u[2]) : default;
        var added = await Letters(s => s.AddLetter(NewLetter(sender, receiver), creator));

        // The simple filter combines the exact number, direction 1 and the sender's Uid, and all
        // of them must hold for the letter to match.
        var simple = new DocLetterFilter { LetterNum = added.NumberSend, IsExactly = true, Direction = 1, SenderPersonUid = sender.Uid };
        Assert.Equal(added.Uid, Assert.Single(await Letters(s => s.GetLettersForSimpleFilter(simple))).Uid);
        // Dropping the last four characters and leaving IsExactly unset tests a partial number
        // match, with direction 3 and both the sender and the receiver set.
        var both = new DocLetterFilter { LetterNum = added.NumberSend[..^4], Direction = 3, SenderPersonUid = sender.Uid, RecieverPersonUid = receiver.Uid };
        Assert.Equal(added.Uid, Assert.Single(await Letters(s => s.GetLettersForFilter(both))).Uid);
        // Naming the sender as receiver must find nothing, which shows that the receiver condition
        // is applied and not ignored.
        both.RecieverPersonUid = sender.Uid;
        Assert.Empty(await Letters(s => s.GetLettersForFilter(both)));

        // GetExistsLetters matches on type, direction, number and send date: the same number dated
        // a day earlier, or a number that no letter has, finds nothing.
        Assert.Equal(added.Uid, Assert.Single(await Letters(s => s.GetExistsLetters(2, 1, added.NumberSend, DateTime.Today))).Uid);
        Assert.Empty(await Letters(s => s.GetExistsLetters(2, 1, added.NumberSend, DateTime.Today.AddDays(-1))));
        Assert.Empty(await Letters(s => s.GetExistsLetters(2, 1, "б/н", DateTime.Today)));

        // An outgoing letter is found by its sending organisation too
        var partner = new CrmPartner { Uid = Guid.NewGuid(), Name = $"Partner {Guid.NewGuid():N}" };
        await _factory.InScope<sphereContext, int>(db => { db.Add(partner); return db.SaveChangesAsync(); });
        var outgoing = NewLetter(sender, receiver);
        (outgoing.LetterDirection, outgoing.Sender.OrgUid) = (2, partner.Uid);
        outgoing = await Letters(s => s.AddLetter(outgoing, creator));
        // For the outgoing letter, the organisation Uid is one more condition: the stored partner
        // finds it and a random Uid does not.
        Assert.Equal(outgoing.Uid, Assert.Single(await Letters(s => s.GetExistsLetters(2, 2, outgoing.NumberSend, DateTime.Today, partner.Uid))).Uid);
        Assert.Empty(await Letters(s => s.GetExistsLetters(2, 2, outgoing.NumberSend, DateTime.Today, Guid.NewGuid())));
    }

    [Fact]
    public async Task Letters_are_refused_without_a_letter_creator_user_or_stored_preparer()
    {
        var (creator, sender, receiver) = await AddUsers(3) is var u ? (u[0], u[1], u[2]) : default;

        // AddLetter returns null when the letter or its creator is missing, or when the preparer's
        // Uid names no stored user.
        Assert.Null(await Letters(s => s.AddLetter(null, creator)));
        Assert.Null(await Letters(s => s.AddLetter(NewLetter(sender, receiver), null)));
        var unknownPreparer = NewLetter(sender, receiver);
        unknownPreparer.PreparerUserUid = Guid.NewGuid();
        Assert.Null(await Letters(s => s.AddLetter(unknownPreparer, creator)));
        // A letter that is built but never added cannot be updated, and the result is null.
        Assert.Null(await Letters(s => s.UpdateLetter(NewLetter(sender, receiver), creator)));

        // Reads refuse too: an empty Uid, a null filter, an empty number and an action Uid that
        // matches nothing each give null rather than an empty result.
        Assert.Null(await Letters(s => s.GetActualVersionForLetter(Guid.Empty)));
        Assert.Null(await Letters(s => s.GetLettersForUserLazy(new LazyLoadArgs(), null, sender.Uid, null, null)));
        Assert.Null(await Letters(s => s.GetExistsLetters(2, 1, "", DateTime.Today)));
        Assert.Null(await Letters(s => s.GetLetterByAction(Guid.NewGuid())));
    }

    [Fact]
    public async Task A_letter_gets_a_new_version_and_an_overdue_action_that_puts_it_in_the_lists_of_its_users()
    {
        var (creator, sender, receiver) = await AddUsers(3) is var u ? (u[0], u[1], u[2]) : default;
        var letter = NewLetter(sender, receiver);
        letter.IsReady = true;
        var added = await Letters(s => s.AddLetter(letter, creator));

        // CreateNewVersion adds a version to the same letter: the Id and the sender stay, while
        // the VersId differs from the version that was actual.
        var version = await Letters(s => s.CreateNewVersion(added, creator));
        Assert.NotEqual(added.ActualVersionId, version.VersId);
        Assert.Equal((added.Id, sender.Uid), (version.Id, version.Sender.EmployeeUid));
        // GetLetterVersion accepts either the version's Uid or its numeric id, and both lead to
        // the same version.
        Assert.Equal(version.VersId, (await Letters(s => s.GetLetterVersion(version.VersUid.Value))).VersId);
        Assert.Equal(version.VersUid, (await Letters(s => s.GetLetterVersion(version.VersId.Value))).VersUid);
        // Updated, the new version becomes the actual one: the first is the older version now
        Assert.Equal(version.VersId, (await Letters(s => s.UpdateLetter(version, creator))).ActualVersionId);
        var actual = await Letters(s => s.GetActualVersionForLetter(added.Uid.Value));
        // A filter by DocId finds the letter once, on its actual version, even though the letter
        // now has two versions.
        var byNumber = new DocLetterFilter { DocId = added.Id.ToString() };
        Assert.Equal(actual.VersId, Assert.Single(await Letters(s => s.GetLettersForSimpleFilter(byNumber))).VersId);

        // This action on the actual version, started by the sender for the receiver, ended
        // yesterday; the checks below show that it puts the letter in the receiver's control,
        // expired and unassigned lists.
        var action = await _factory.InScope<ActionsService, DocVersionActionView>(s => s.AddAction(new DocVersionActionView
        {
            DocVersionId = actual.VersId, InitiatorUid = sender.Uid, ResponsibleUid = receiver.Uid, TrackTypeId = 2, ControlTypeId = 1,
            DateBegin = DateTime.Today.AddDays(-2), DateEnd = DateTime.Today.AddDays(-1)
        }, false));
        // GetLetterByAction takes either the action's numeric id or its Uid and gives the same
        // version for both.
        Assert.Equal(actual.VersId, (await Letters(s => s.GetLetterByAction(action.Id.Value))).VersId);
        Assert.Equal(actual.VersId, (await Letters(s => s.GetLetterByAction(action.Uid.Value))).VersId);
        // An action of type 21 leads to no letter, by its id as by its Uid
        var typed = await _factory.InScope<ActionsService, DocVersionActionView>(s => s.AddAction(new DocVersionActionView
        {
            DocVersionId = actual.VersId, TypeId = 21, InitiatorUid = Guid.NewGuid(), ResponsibleUid = Guid.NewGuid(), DateBegin = DateTime.Today
        }, false));
        Assert.Null(await Letters(s => s.GetLetterByAction(typed.Id.Value)));
        Assert.Null(await Letters(s => s.GetLetterByAction(typed.Uid.Value)));

        // With an empty filter, each list below returns exactly this letter; the sender, who
        // initiated the action and was not made responsible for it, has nothing on control.
        var filter = new DocLetterFilter();
        var page = new LazyLoadArgs { Count = 10 };
        Assert.Equal(added.Uid, Assert.Single(await Letters(s => s.GetOnControlLettersForUser(receiver.Uid, filter))).Uid);
        Assert.Equal(1, await Letters(s => s.GetOnControlLettersForUserCount(receiver.Uid, filter)));
        Assert.Equal(added.Uid, Assert.Single(await Letters(s => s.GetOnControlLettersForUserLazy(page, receiver.Uid, filter))).Uid);
        // The expired lists find the letter from both ends of the overdue action: for the
        // receiver, who is responsible for it, and for the sender, who initiated it.
        Assert.Equal(added.Uid, Assert.Single(await Letters(s => s.GetExpiredLettersForUser(receiver.Uid, 10))).Uid);
        Assert.Equal(added.Uid, Assert.Single(await Letters(s => s.GetExpiredLettersFromUser(sender.Uid, 2, true, 10))).Uid);
        // The letter also counts as unassigned for the receiver, and this is checked in list,
        // count and page form.
        Assert.Equal(added.Uid, Assert.Single(await Letters(s => s.GetUnassignedLettersForUser(receiver.Uid, filter))).Uid);
        Assert.Equal(1, await Letters(s => s.GetUnassignedLettersForUserCount(receiver.Uid, filter)));
        Assert.Equal(added.Uid, Assert.Single(await Letters(s => s.GetUnassignedLettersForUserLazy(page, receiver.Uid, filter))).Uid);
        Assert.Empty(await Letters(s => s.GetOnControlLettersForUser(sender.Uid, filter)));

        // Adding the letter to the creator's favourites with object type 1 makes it the creator's
        // one favourite letter, flagged IsFavorite.
        Assert.True(await _factory.InScope<FavoritesService, bool>(s => s.AddToFavorites(creator.Uid, added.Uid.Value, 1, default)));
        var favourite = Assert.Single(await Letters(s => s.GetFavoriteLettersForUser(creator.Uid)));
        Assert.True(favourite.IsFavorite);
        Assert.Equal(added.Uid, Assert.Single(await Letters(s => s.GetFavoriteLettersForUserLazy(page, creator.Uid))).Uid);
    }

    [Fact]
    public async Task Counts_and_pages_take_each_letter_of_the_user_once()
    {
        var (creator, sender, receiver) = await AddUsers(3) is var u ? (u[0], u[1], u[2]) : default;
        var letters = new List<DocLetterView>();
        // Two ready letters share the same sender and receiver, so every list below has two
        // candidates.
        foreach (var _ in new[] { 1, 2 })
        {
            var letter = NewLetter(sender, receiver);
            letter.IsReady = true;
            letters.Add(await Letters(s => s.AddLetter(letter, creator)));
        }
        // Open actions on control that the sender gave the receiver, two on the first letter; a ready one on the second
        foreach (var (versId, controlType, ready) in new[] { (letters[0].VersId, 1, false), (letters[0].VersId, 1, false), (letters[1].VersId, 1, false), (letters[1].VersId, 0, true) })
            await _factory.InScope<ActionsService, DocVersionActionView>(s => s.AddAction(new DocVersionActionView
            {
                DocVersionId = versId, InitiatorUid = sender.Uid, ResponsibleUid = receiver.Uid, TrackTypeId = 2, ControlTypeId = controlType,
                IsReady = ready, DateBegin = DateTime.Today
            }, false));

        // Even with Limit 1 the count is 2: each of the two letters is counted, and the first
        // letter's two actions do not count it twice.
        var onePerPage = new DocLetterFilter { Limit = 1 };
        Assert.Equal(2, await Letters(s => s.GetLettersForUserCount(onePerPage, receiver.Uid, null, null)));
        // The repository's waiter count gives the same total of 2 for the receiver.
        Assert.Equal(2, await _factory.InScope<LettersRepository, int?>(r => r.GetCountWaiterLetter(onePerPage, receiver.Uid, default)));
        // Offset 1 and Count 1 ask for the second page of size one; holding exactly one letter
        // shows that the rows are whole letters and not one row per action.
        var (filter, second) = (new DocLetterFilter(), new LazyLoadArgs { Offset = 1, Count = 1 });
        Assert.Equal(2, await Letters(s => s.GetOnControlLettersForUserCount(receiver.Uid, filter)));
        Assert.Single(await Letters(s => s.GetOnControlLettersForUserLazy(second, receiver.Uid, filter)));
        Assert.Single(await Letters(s => s.GetUnassignedLettersForUserLazy(second, receiver.Uid, filter)));

        // Ready letters "from" a user are those of the actions he initiated
        Assert.Equal(letters[1].Uid, Assert.Single(await Letters(s => s.GetReadyLettersFromUser(sender.Uid, null))).Uid);
        // The receiver initiated no action, so nothing is listed as ready from him; the sender's
        // ready action on the second letter is what lists that letter for the sender.
        Assert.Empty(await Letters(s => s.GetReadyLettersFromUser(receiver.Uid, null)));
    }
}
