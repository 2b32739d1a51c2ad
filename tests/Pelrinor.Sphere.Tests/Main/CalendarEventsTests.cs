/*
 * Drives CalendarEventsRepository from the Main API's container, one scope per call through Repo.
 * Users, roles and user-role links are written straight to sphereContext through Save. CalendarFor
 * builds the access chain every test starts from: a role held by a user and granted Read on a new
 * calendar. EventOf then adds an event in Week with an initiator, two members and a subscriber.
 * The tests check how access modes from several roles combine as flags, and that a substitute sees
 * the holder's calendars. They also check which users see an event in a period, and how updating,
 * removing a member, ending the event and removing the calendar change what is read back.
 */
using Pelrinor.Sphere.Api.Data.CalendarEvents;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.CalendarEvents.Repository;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Calendars, their roles, events, members, subscribers and comments through CalendarEventsRepository
/// as the Main API's container builds it, one request scope a call.
/// </summary>
public class CalendarEventsTests : IClassFixture<MainApiFactory>
{
    /// <summary>
    /// These modes are used alone and also OR-ed together (Read | Edit) when several roles lead one
    /// user to a calendar.
    /// </summary>
    private const int Read = (int)EventCalendarRoleAccessModeTypes.Read;
    private const int Edit = (int)EventCalendarRoleAccessModeTypes.Edit;
    private readonly MainApiFactory _factory;

    public CalendarEventsTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    private Task<T> Repo<T>(Func<CalendarEventsRepository, Task<T>> call) => _factory.InScope(call);

    /// <summary>
    /// Adds any mix of entities in one scope and commits them in a single SaveChanges; the int is
    /// the count of rows written.
    /// </summary>
    private Task<int> Save(params object[] rows) =>
        _factory.InScope<sphereContext, int>(db => { db.AddRange(rows); return db.SaveChangesAsync(); });

    /// <summary>
    /// Each user gets a unique display name, which the tests compare with the UserName that reads
    /// join in.
    /// </summary>
    private static SecUser NewUser() => new() { Uid = Guid.NewGuid(), Displaytxt = $"User {Guid.NewGuid():N}" };

    /// <summary>
    /// The fixed period every event here is placed in; the other periods in these tests are shifted
    /// from its start and end.
    /// </summary>
    private static readonly Period Week = new(new DateTime(2031, 3, 10), new DateTime(2031, 3, 16));

    /// <summary>
    /// A calendar whose role (with Read access) <paramref name="holder"/> has.
    /// </summary>
    private async Task<CalCalendar> CalendarFor(SecUser holder)
    {
        // The role name is unique per call, and the holder, the role and their link are committed
        // together before the calendar is granted to the role.
        var role = new SecRole { Uid = Guid.NewGuid(), Name = $"Calendar role {Guid.NewGuid()}" };
        await Save(holder, role, new SecUserRole { UserUid = holder.Uid, RoleUid = role.Uid });
        var calendar = await Repo(r => r.AddCalendar(new CalCalendar { Name = $"Calendar {Guid.NewGuid()}", Comment = "team" }, default));
        // Granting the role Read on the calendar is what gives the holder access; a null result
        // here means the grant failed.
        Assert.NotNull(await Repo(r => r.AddOrUpdateCalendarRole(new CalCalendarRole { RoleUid = role.Uid, AccessMode = Read }, calendar.Id, default)));
        return calendar;
    }

    /// <summary>
    /// An event in <see cref="Week"/> started by <paramref name="initiator"/>, with two members (the
    /// first responsible) and a subscriber.
    /// </summary>
    private async Task<CalendarEvent> EventOf(CalCalendar calendar, SecUser initiator, SecUser first, SecUser second, SecUser subscriber)
    {
        // Members and the subscriber are stored as users before the event is added so their names
        // can be filled in; every caller here has already saved the initiator through CalendarFor.
        await Save(first, second, subscriber);
        // AddEvent returns the stored event with Uid, Id, member Ids and names filled in, which
        // callers compare against and later send back whole to UpdateEvent.
        return await Repo(r => r.AddEvent(new CalendarEvent
        {
            Subject = $"Meeting {Guid.NewGuid()}", Comment = "agenda", Period = Week, Initiator = new EventMember { UserUid = initiator.Uid },
            Members = [new EventMember { UserUid = first.Uid, IsResponsible = true }, new EventMember { UserUid = second.Uid }],
            Subscribers = [new EventMember { UserUid = subscriber.Uid }]
        }, calendar.Id, default));
    }

    [Fact]
    public async Task A_calendar_with_two_roles_for_a_user_is_his_once_with_both_accesses_and_his_substitute_sees_it()
    {
        var (holder, substitute) = (NewUser(), NewUser());
        var calendar = await CalendarFor(holder);
        // A second role, also held by the holder, is granted Edit on the same calendar, so two
        // roles now lead him to it.
        var editor = new SecRole { Uid = Guid.NewGuid(), Name = $"Calendar role {Guid.NewGuid()}" };
        await Save(editor, new SecUserRole { UserUid = holder.Uid, RoleUid = editor.Uid });
        Assert.NotNull(await Repo(r => r.AddOrUpdateCalendarRole(new CalCalendarRole { RoleUid = editor.Uid, AccessMode = Edit }, calendar.Id, default)));
        await Save(substitute);
        // A Tasks substitution running from yesterday to tomorrow is active today; it is made
        // through SubstitutionsService in its own scope.
        Assert.NotNull(await _factory.InScope<SubstitutionsService, SecUserSub>(s => s.AddSubstitution(new SecUserSub
        {
            MainUid = holder.Uid, SubUid = substitute.Uid, DateBegin = DateTime.Today.AddDays(-1), DateEnd = DateTime.Today.AddDays(1),
            TypeId = (int)SubstitutionTypes.Tasks
        })));

        // Roles come back in no set order, so their modes are sorted before the comparison with
        // Read then Edit.
        Assert.Equal(new[] { Read, Edit }, (await Repo(r => r.GetRolesForCalendarAsync(calendar.Id, default))).Select(x => x.AccessMode).Order());
        // Asked with both flags, the list holds the calendar once even though two roles lead to
        // it.
        Assert.Single(await Repo(r => r.GetCalendarListForUserAsync(holder.Uid, Read | Edit)), x => x.Id == calendar.Id && x.Name == calendar.Name);
        Assert.Contains(await Repo(r => r.GetCalendarsForUser(holder.Uid, Read, default)), x => x.Id == calendar.Id);
        // The user's access is the OR of the modes of all his roles on the calendar: Read | Edit
        // here, from the two grants.
        Assert.Equal(Read | Edit, await Repo(r => r.GetAccessModeForCalendar(calendar.Id, holder.Uid, default)));
        Assert.Equal(Read | Edit, await Repo(r => r.GetCalendarRoleAccessAsync(calendar.Id, holder.Uid, default)));
        // Through the active substitution, the substitute's calendar list includes the holder's
        // calendar.
        Assert.Contains(await Repo(r => r.GetCalendarListForUserAsync(substitute.Uid, Read)), x => x.Id == calendar.Id);
    }

    [Fact]
    public async Task A_user_with_no_role_on_the_calendar_is_refused()
    {
        var (holder, stranger) = (NewUser(), NewUser());
        var calendar = await CalendarFor(holder);
        await Save(stranger);

        // With no role on the calendar, both access reads give null rather than zero.
        Assert.Null(await Repo(r => r.GetAccessModeForCalendar(calendar.Id, stranger.Uid, default)));
        Assert.Null(await Repo(r => r.GetCalendarRoleAccessAsync(calendar.Id, stranger.Uid, default)));
        Assert.DoesNotContain(await Repo(r => r.GetCalendarListForUserAsync(stranger.Uid, Read)), x => x.Id == calendar.Id);
        Assert.DoesNotContain(await Repo(r => r.GetCalendarsForUser(stranger.Uid, Read, default)), x => x.Id == calendar.Id);
        // Edit access is not read access: the holder has only Read.
        Assert.DoesNotContain(await Repo(r => r.GetCalendarListForUserAsync(holder.Uid, (int)EventCalendarRoleAccessModeTypes.Edit)), x => x.Id == calendar.Id);
    }

    [Fact]
    public async Task An_event_with_two_members_and_a_subscriber_is_among_its_users_events_in_its_period_until_its_calendar_goes()
    {
        var (initiator, first, second, subscriber) = (NewUser(), NewUser(), NewUser(), NewUser());
        var calendar = await CalendarFor(initiator);
        var added = await EventOf(calendar, initiator, first, second, subscriber);

        Assert.NotEqual(Guid.Empty, added.Uid);
        // Names come from the saved users' Displaytxt for the initiator, the members and the
        // subscriber alike.
        Assert.Equal(initiator.Displaytxt, added.Initiator.UserName);
        // Member order is not fixed, so both sides are sorted before comparing.
        Assert.Equal(new[] { first.Displaytxt, second.Displaytxt }.Order(), added.Members.Select(x => x.UserName).Order());
        Assert.True(added.Members.Single(x => x.UserUid == first.Uid).IsResponsible);
        Assert.Equal(subscriber.Displaytxt, Assert.Single(added.Subscribers).UserName);
        Assert.Equal(added.Subject, (await Repo(r => r.GetEventByUUId(added.Uid, default))).Subject);

        // The initiator and a plain member each get exactly this one event in Week.
        foreach (var user in new[] { initiator, second })
            Assert.Equal(added.Id, Assert.Single(await Repo(r => r.GetEventsAsync(user.Uid, EventStateEnum.Open, Week, default))).Id);
        // The same period moved seven days on; the event does not fall in it, so the responsible
        // member sees nothing there.
        var nextWeek = new Period(Week.Start.Value.AddDays(7), Week.End.Value.AddDays(7));
        Assert.Empty(await Repo(r => r.GetEventsAsync(first.Uid, EventStateEnum.Open, nextWeek, default)));
        // A subscriber follows the event but it is not among his own.
        Assert.Empty(await Repo(r => r.GetEventsAsync(subscriber.Uid, EventStateEnum.Open, Week, default)));
        // GetAsync lists the calendar's events in the given state, and this one is open.
        Assert.Equal(added.Id, Assert.Single(await Repo(r => r.GetAsync(calendar.Id, EventStateEnum.Open, default))).Id);

        // Removing the calendar also takes its events out of users' lists, as the empty read that
        // follows shows.
        Assert.True(await Repo(r => r.RemoveCalendar(calendar.Id, default)));
        Assert.Empty(await Repo(r => r.GetEventsAsync(initiator.Uid, EventStateEnum.Open, Week, default)));
    }

    [Fact]
    public async Task A_comment_on_an_event_gets_its_date_and_authors_name()
    {
        var (initiator, author) = (NewUser(), NewUser());
        var added = await EventOf(await CalendarFor(initiator), initiator, author, NewUser(), NewUser());

        // The comment is sent with only the author's Uid; the repository fills in his name and the
        // date it was added.
        var comment = await Repo(r => r.AddEventComment(new EventComment { Comment = "See you there", Author = new EventMember { UserUid = author.Uid } }, added.Id, default));

        Assert.Equal(author.Displaytxt, comment.Author.UserName);
        // DateAdd is checked against a window of an hour either side of now rather than an exact
        // time.
        Assert.InRange(comment.DateAdd, DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1));
        Assert.Equal("See you there", Assert.Single(await Repo(r => r.GetEventCommentsList(added.Id))).Comment);
    }

    [Fact]
    public async Task An_event_updated_loses_a_removed_member_and_is_closed_with_its_resolution()
    {
        var (initiator, first, second) = (NewUser(), NewUser(), NewUser());
        var calendar = await CalendarFor(initiator);
        var added = await EventOf(calendar, initiator, first, second, NewUser());

        // The returned event is edited in place and sent back whole, members included, so
        // UpdateEvent sees its Id and member Ids.
        added.Subject = "Moved";
        added.Period = new Period(Week.Start.Value.AddDays(1), Week.End.Value);
        var updated = await Repo(r => r.UpdateEvent(added, default));
        Assert.Equal("Moved", updated.Subject);
        // Only the start moved, by one day, and it is compared through DateTime.
        Assert.Equal(Week.Start.Value.AddDays(1).DateTime, updated.Period.Start.Value.DateTime);

        // A member is removed by his own Id, taken from the list AddEvent returned.
        Assert.True(await Repo(r => r.RemoveEventMember(added.Members.Single(x => x.UserUid == second.Uid).Id, default)));
        Assert.Equal(first.Uid, Assert.Single(await Repo(r => r.GetEventMembers(added.Id, default))).UserUid);

        // Ending the event as Happened moves it out of the open list and into the happened one,
        // with the subject from the update.
        Assert.True(await Repo(r => r.EndEventAsync(added.Id, EventStateEnum.Happened, default)));
        Assert.Empty(await Repo(r => r.GetAsync(calendar.Id, EventStateEnum.Open, default)));
        Assert.Equal("Moved", Assert.Single(await Repo(r => r.GetAsync(calendar.Id, EventStateEnum.Happened, default))).Subject);
    }
}
