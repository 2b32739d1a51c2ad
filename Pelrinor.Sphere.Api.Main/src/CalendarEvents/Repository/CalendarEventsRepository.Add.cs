/*
 * Inserts calendar roles, event comments, events with their members and subscribers, and single
 * members or subscribers through the shared database context, then returns the saved data. Each
 * method adds entities and saves to get the database-generated key. It then either copies that key
 * onto the input or reads the row back untracked, with the user's display text. Any exception,
 * including cancellation, is logged and becomes a null result, so callers must treat null as
 * failure. Only AddEvent wraps its several saves in a transaction.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.CalendarEvents;
using Pelrinor.Sphere.Api.Data.Logging;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Extensions;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CalendarRole = Pelrinor.Sphere.Api.Data.Models.CalCalendarRole;

namespace Pelrinor.Sphere.Api.Main.Services.CalendarEvents.Repository;

[SphereService(ServiceLifetime.Scoped)]
public partial class CalendarEventsRepository
{
    /// <summary>
    ///     Добавление / обновление роли для календаря
    /// </summary>
    /// <param name="role">Информация о роли календаря</param>
    /// <param name="calendarId">Индентификатор календаря</param>
    /// <param name="ct">Токен отмены задачи</param>
    /// <returns>Информация о назначенной роли календаря</returns>
    public async Task<CalendarRole?> AddOrUpdateCalendarRole(CalendarRole role, int calendarId, CancellationToken ct)
    {
        // Clearing the Id first means a failed insert leaves the caller's object with the default
        // key; it gets a real one only after the save succeeds.
        role.Id = default;
        try
        {
            // Every call inserts a new row; only the calendarId argument, the role uid and the
            // access mode are taken from the input.
            var dbRole = new CalCalendarRole()
            {
                CalendarId = calendarId,
                RoleUid = role.RoleUid!,
                AccessMode = role.AccessMode!
            };

            this._sphereContext.CalCalendarRole.Add(dbRole);
            await this._sphereContext.SaveChangesAsync(ct);

            // The generated key is copied back, so the result is the caller's own instance rather
            // than a fresh read from the database.
            role.Id = dbRole.Id;
            return role;
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, $"Ошибка добавления роли для календаря");
            return null;
        }
    }

    /// <summary>
    ///    Добавление комментария к событию
    /// </summary>
    /// <param name="comment">Комментарий</param>
    /// <param name="eventId">Индентификатор события</param>
    /// <param name="ct">Токен отмены задачи</param>
    /// <returns><see cref="EventComment"/> добавленный комментарий</returns>
    public async Task<EventComment?> AddEventComment(EventComment comment, int eventId, CancellationToken ct)
    {
        try
        {
            // The conversion builds the entity. Id and DateAdd are reset so the insert does not
            // reuse values supplied by the caller, and the eventId argument replaces whatever
            // event the comment held.
            var dbComment = (CalEventComment)comment;
            dbComment.Id = default;
            dbComment.DateAdd = default;
            dbComment.EventId = eventId;

            this._sphereContext.CalEventComment.Add(dbComment);
            await this._sphereContext.SaveChangesAsync(ct);

            // The comment is read back untracked by its new key, so the result carries the stored
            // DateAdd and the author's display text. With no linked author user, the name becomes
            // the fixed automatic-system label and UserUid falls back to its type's default.
            // FirstAsync throws if the row is missing, which ends in the null result.
            comment = await this._sphereContext.CalEventComment
                .AsNoTracking()
                .Where(x => x.Id == dbComment.Id)
                .Select(x => new EventComment()
                {
                    Id = x.Id,
                    Comment = x.Comment,
                    DateAdd = x.DateAdd,
                    AuthorTypeId = x.AuthorTypeId,
                    Author = new EventMember()
                    {
                        UserUid = x.AuthorUid!.GetValueOrDefault(),
                        UserName = x.AuthorU == null ? "Автоматическая система" : x.AuthorU.Displaytxt,
                    }
                })
                .FirstAsync();


            return comment;
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, $"Ошибка добавления комментария к событию {eventId}");
            return null;
        }
    }

    /// <summary>
    ///    Добавление события в календарь
    /// </summary>
    /// <param name="calendarEvent">Создаваемое событие</param>
    /// <param name="ct">Токен отмены задачи</param>
    /// <returns><see cref="CalendarEvent"/>Созданное событие</returns>
    public async Task<CalendarEvent?> AddEvent(CalendarEvent calendarEvent, int? calendarId, CancellationToken ct)
    {
        try
        {
            // The transaction spans the event, member and subscriber saves; if anything throws
            // before the commit, disposing it in the finally block rolls all of them back.
            var transaction = await this._sphereContext.Database.BeginTransactionAsync(ct);
            try
            {
                var dbEvent = (CalEvent)calendarEvent;
                // A null, zero or negative calendarId keeps the calendar set by the conversion;
                // for example calendarId 5 overrides it, 0 does not.
                if(calendarId > 0)
                    dbEvent.CalendarId = calendarId;

                this._sphereContext.CalEvent.Add(dbEvent);
                // The event must be saved first because the member and subscriber rows below need
                // its generated Id. This save does not pass the cancellation token, unlike the
                // later ones.
                await this._sphereContext.SaveChangesAsync();
                if (calendarEvent.Members is not null && calendarEvent.Members.Any())
                {
                    // Rows are added only for a non-empty list, each pointing at the new event Id;
                    // duplicate users in the input are not filtered out.
                    var members = calendarEvent.Members
                        .Select(x => new CalEventMember()
                        {
                            EventId = dbEvent.Id,
                            IsResponsible = x.IsResponsible,
                            UserUid = x.UserUid,
                        });

                    this._sphereContext.CalEventMember.AddRange(members);
                    await this._sphereContext.SaveChangesAsync(ct);
                }

                if (calendarEvent.Subscribers is not null && calendarEvent.Subscribers.Any())
                {
                    var subscribers = calendarEvent.Subscribers
                        .Select(x => new CalEventSubscriber()
                        {
                            EventId = dbEvent.Id,
                            UserUid = x.UserUid,
                        });

                    this._sphereContext.CalEventSubscriber.AddRange(subscribers);
                    await this._sphereContext.SaveChangesAsync(ct);
                }

                // Commit before reading the event back, so that GetEventById sees the saved rows. An
                // exception thrown after this point still returns null, even though the event
                // stays saved.
                await transaction.CommitAsync(ct);
                // The committed event is reread through GetEventById without a cancellation token,
                // so a late cancel cannot interrupt the read of data already saved.
                var newEvent = await this.GetEventById(dbEvent.Id, CancellationToken.None);

                return newEvent;
            }
            finally
            {
                if (transaction is not null)
                    await transaction.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, $"Ошибка добавления события");
            return null;
        }
    }

    /// <summary>
    ///     Добавление участника к событию
    /// </summary>
    /// <param name="eventId">Индентификатор события</param>
    /// <param name="member">Добавляемый участник</param>
    /// <param name="ct">Токен отмены задачи</param>
    /// <returns><see cref="EventMember"/>Добавленный участник</returns>
    public async Task<EventMember?> AddEventMember(int eventId, EventMember member, CancellationToken ct)
    {
        try
        {
            var dbEventMember = new CalEventMember()
            {
                EventId = eventId,
                IsResponsible = member.IsResponsible,
                UserUid = member.UserUid
            };

            this._sphereContext.CalEventMember.Add(dbEventMember);
            await this._sphereContext.SaveChangesAsync(ct);

            // Reading the row back untracked supplies the user's display text through the UserU
            // navigation; if the row is missing, FirstAsync throws and the method returns null.
            member = await this._sphereContext.CalEventMember
                .AsNoTracking()
                .Where(x => x.Id == dbEventMember.Id)
                .Select(x => new EventMember()
                {
                    Id = x.Id,
                    IsResponsible = x.IsResponsible,
                    UserUid = x.UserUid,
                    UserName = x.UserU.Displaytxt,
                })
                .FirstAsync();

            return member;
        }
        catch (Exception ex)
        {
            // member still holds the caller's input here, because it is reassigned only after the
            // read succeeds.
            this._logger.LogError(ex, $"Ошибка добавления участника {member.UserUid} к событию {eventId}");
            return null;
        }
    }

    /// <summary>
    ///     Добавление подписчика к событию
    /// </summary>
    /// <param name="eventId">Индентификатор события</param>
    /// <param name="subscriber">Добавляемый подписчик</param>
    /// <param name="ct">Токен отмены задачи</param>
    /// <returns><see cref="EventMember"/>Добавленный подписчик</returns>
    public async Task<EventMember?> AddEventSubscriber(int eventId, EventMember subscriber, CancellationToken ct)
    {
        try
        {
            var dbSubscriber = new CalEventSubscriber()
            {
                EventId = eventId,
                UserUid = subscriber.UserUid,
            };

            this._sphereContext.CalEventSubscriber.Add(dbSubscriber);
            await this._sphereContext.SaveChangesAsync(ct);

            // Subscribers reuse EventMember as the result type; IsResponsible is never set, so it
            // keeps its default.
            subscriber = await this._sphereContext.CalEventSubscriber
                .AsNoTracking()
                .Where(x => x.Id == dbSubscriber.Id)
                .Select(x => new EventMember()
                {
                    Id = x.Id,
                    UserUid = x.UserUid,
                    UserName = x.UserU.Displaytxt
                })
                .FirstAsync();

            return subscriber;
        }
        catch (Exception ex)
        {

            this._logger.LogError(ex, $"Ошибка добавления подписчика {subscriber.UserUid} к событию {eventId}");
            return null;
        }
    }
}
