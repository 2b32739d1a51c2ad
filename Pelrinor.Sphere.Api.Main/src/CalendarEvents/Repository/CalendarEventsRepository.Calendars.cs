/*
 * Covers the calendar-and-event part of a partial repository class over the shared
 * `_sphereContext`. It adds event subscribers, sets an event's closing status, works out a user's
 * combined access to a calendar, and lists calendar roles and calendars. Every method catches any
 * exception, logs it through `_logger` and returns null or false. Callers can therefore tell a
 * failure apart from an empty or negative result without handling exceptions. Reads use
 * `AsNoTracking` and project into new objects, so their results are not tied to the context.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data.CalendarEvents;
using Microsoft.Extensions.DependencyInjection;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Main.Services.Roles;
using Microsoft.Extensions.Logging;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.Extensions.Options;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Calendar = Pelrinor.Sphere.Api.Data.Models.CalCalendar;
using CalendarRole = Pelrinor.Sphere.Api.Data.Models.CalCalendarRole;

namespace Pelrinor.Sphere.Api.Main.Services.CalendarEvents.Repository;

/// <summary>
/// Репозиторий календарей и событий
/// </summary>
public partial class CalendarEventsRepository
{
    /// <summary>
    /// Добавление подписчика к событию
    /// </summary>
    /// <param name="eventId">Идентификатор события</param>
    /// <param name="subscriber">Подписчик</param>
    /// <param name="ct"></param>
    /// <returns>Участник события</returns>
    public async Task<EventMember?> AddSubscriberAsync(int eventId, EventMember subscriber, CancellationToken ct)
    {
        try
        {
            // The subscriber is converted to the database entity and bound to the event here, so
            // the `eventId` argument decides the link, not any value already on the incoming
            // object.
            var dbSubscr = (CalEventSubscriber)subscriber;
            dbSubscr.EventId = eventId;

            // Add plus SaveChangesAsync inserts the row and fills in `dbSubscr.Id`, which the
            // follow-up query below relies on.
            _sphereContext.CalEventSubscriber.Add(dbSubscr);
            await _sphereContext.SaveChangesAsync(ct);

            // Detaching stops the context from tracking the saved entity. Later saves through the
            // same shared context then won't pick it up again.
            _sphereContext.Entry(dbSubscr).State = EntityState.Detached;

            //делаем выборку для получения UserName
            var member = await _sphereContext.CalEventSubscriber.AsNoTracking()
                .Where(x => x.Id == dbSubscr.Id)
                .Select(x => new EventMember()
                {
                    Id = x.Id,
                    UserUid = x.UserUid,
                    UserName = x.UserU.Displaytxt,
                })
                .FirstAsync();

            // The returned member carries only Id, UserUid and UserName. Any other fields of the
            // incoming subscriber are not copied back.
            return member;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка добавления подписчика {subscriber.UserUid} к событию {eventId} ");
            return null;
        }
    }

    /// <summary>
    /// Завершение события: обновление статуса
    /// </summary>
    /// <param name="eventId">Идентификатор события</param>
    /// <param name="resolutionId">Статус завершения</param>
    /// <param name="ct"></param>
    /// <returns>Истина если успех</returns>
    public async Task<bool> EndEventAsync(int eventId, EventStateEnum resolutionId, CancellationToken ct)
    {
        try
        {
            // The query is tracked, without AsNoTracking, because SaveChangesAsync only writes
            // changes made to entities the context is tracking.
            var dbEvent = await _sphereContext.CalEvent.Where(x => x.Id == eventId).FirstOrDefaultAsync(ct);
            if (dbEvent is null)
                return false;
            // The status is stored as the enum's integer value.
            dbEvent.StatusId = (int)resolutionId;

            // Only the status change is saved here. A missing event returns false before this
            // point, with nothing logged.
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка завершения события {eventId}");
            return false;
        }
    }

    /// <summary>
    /// Возвращает кодовый доступ пользователя к календарю
    /// </summary>
    /// <param name="calendarId">Идентификатор календаря</param>
    /// <param name="userUid">Идентификатор пользователя</param>
    /// <param name="ct"></param>
    /// <returns>Кодовый доступ пользователя: 0 - нет доступа, ... (остальное см. Data.CalendarEvents.CalendarRole и Data.CalendarEvents.Consts)</returns>
    public async Task<int?> GetCalendarRoleAccessAsync(int calendarId, Guid userUid, CancellationToken ct)
    {
        try
        {
            // The user list comes from the substitutions service for the CalendarRole type and is
            // passed to the roles service. The calendar's role grants are then filtered by the
            // role uids it returns.
            var roles = await _rolesService.GetRolesForUsers(
                await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.CalendarRole, ct), ct);
            // The grants' flags are combined. For example, grants with AccessMode 1 and 2 give 3.
            int accessMode = (await _sphereContext.CalCalendarRole.AsNoTracking()
                .Where(x => x.CalendarId == calendarId && roles.Contains(x.RoleUid))
                .Select(x => x.AccessMode)
                .ToListAsync(ct)).Aggregate((a, b) => a | b);
            // A null result means the check failed and was logged. It is distinct from any value
            // computed by the OR above.
            return accessMode;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка проверки доступа пользователя {userUid} к календарю {calendarId}");
            return null;
        }
    }

    /// <summary>
    /// Возвращает роли для календаря
    /// </summary>
    /// <param name="calendarId">Идентификатор календаря</param>
    /// <param name="ct"></param>
    /// <returns>Роли: для календаря</returns>
    public async Task<IEnumerable<CalendarRole>?> GetRolesForCalendarAsync(int calendarId, CancellationToken ct)
    {
        try
        {
            // Only Id, RoleUid and AccessMode are copied into new CalendarRole objects. Other
            // properties keep their defaults.
            var rr = await _sphereContext.CalCalendarRole.AsNoTracking()
                .Where(x => x.CalendarId == calendarId)
                .Select(x => new CalendarRole()
                {
                    Id = x.Id,
                    RoleUid = x.RoleUid,
                    AccessMode = x.AccessMode,
                })
                .ToArrayAsync(ct);
            return rr;
        }
        catch (Exception e)
        {
            // Null marks a failure, while a calendar with no roles yields an empty array.
            _logger.LogError(e, $"Ошибка получения списка ролей для календаря {calendarId}");
            return null;
        }
    }

    /// <summary>
    /// Возвращает список календарей
    /// </summary>
    /// <param name="ct"></param>
    /// <returns>Календари</returns>
    public async Task<IEnumerable<Calendar>?> GetCalendarsAsync(CancellationToken ct)
    {
        try
        {
            // All calendars are read with no filter, projecting just Id, Name and Comment.
            var cal = await _sphereContext.CalCalendar.AsNoTracking()
                .Select(x => new Calendar() { Id = x.Id, Name = x.Name, Comment = x.Comment })
                .ToArrayAsync(ct);
            return cal;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения списка календарей");
            return null;
        }
    }
}
