/*
 * Provides data access for calendars, their role-based permissions and the comments, members and
 * subscribers of their events, all through one Entity Framework context. Read methods project rows
 * into fresh objects with the ProjectTo extensions, so only the selected columns are queried.
 * Write methods change tracked rows and then call SaveChangesAsync once. They catch any exception,
 * log it and return null or false instead of throwing. Access checks first resolve the user's
 * roles through RolesService, then match them against the calendar role rows and their AccessMode
 * bitmask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Roles;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Pelrinor.Sphere.Api.Data.CalendarEvents;
using static Pelrinor.Sphere.Api.Data.CalendarEvents.EventStateEnum;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel;
using Calendar = Pelrinor.Sphere.Api.Data.Models.CalCalendar;
using CalendarRole = Pelrinor.Sphere.Api.Data.Models.CalCalendarRole;

namespace Pelrinor.Sphere.Api.Main.Services.CalendarEvents.Repository
{
  [SphereService(ServiceLifetime.Scoped)]
  public partial class CalendarEventsRepository
  {
    /// <summary>
    /// Shared by every method in this scoped instance; each write method ends with its own
    /// SaveChangesAsync, so changes from a failed call can still be pending in this context.
    /// </summary>
    private readonly sphereContext _sphereContext;
    private readonly SubstitutionsService _substitutionsService;
    private readonly RolesService _rolesService;
    private readonly ILogger<CalendarEventsRepository> _logger;

    public CalendarEventsRepository(sphereContext sphereContext, SubstitutionsService substitutionsService, 
      RolesService rolesService, ILogger<CalendarEventsRepository> logger)
    {
      _sphereContext = sphereContext;
      _substitutionsService = substitutionsService;
      _rolesService = rolesService;
      _logger = logger;
    }

    #region Календари

    /// <summary>
    /// Returns every calendar with no access filter; callers needing per-user visibility use
    /// GetCalendarsForUser instead.
    /// </summary>
    public async Task<IEnumerable<Calendar>> GetCalendars(CancellationToken ct) =>
      await _sphereContext.CalCalendar.ProjectTo().ToListAsync(ct);

    /// <summary>
    /// A calendar qualifies when at least one of its role rows belongs to one of the user's roles
    /// and grants every bit requested in accessMode. For example, a request of 3 matches a stored
    /// mode of 7 but not a mode of 1. A request of 0 matches any role row the user holds.
    /// </summary>
    public async Task<IEnumerable<Calendar>> GetCalendarsForUser(Guid userUid, int accessMode, CancellationToken ct)
    {
      // The user's roles are fetched before the query, and the query then uses them through
      // Contains.
      var roles = await _rolesService.GetRolesForUsers([userUid], ct);
      var query = _sphereContext.CalCalendar.Include(cal=>cal.CalCalendarRole).Where(
        calendar => calendar.CalCalendarRole.Any(x => roles.Contains(x.RoleUid) && (x.AccessMode & accessMode) == accessMode)
        )
        .ProjectTo();
      return await query.ToListAsync(ct);
    }

    /// <summary>
    /// Проверить, есть ли у данного пользователя доступ к данному календарю
    /// </summary>
    /// <param name="calendarId"></param>
    /// <param name="userUid"></param>
    /// <param name="ct"></param>
    /// <returns>Null если нет доступа, либо битовую маску AccessFlags</returns>
    public async Task<int?> GetAccessModeForCalendar(int calendarId, Guid userUid, CancellationToken ct)
    {
      var roles = await _rolesService.GetRolesForUsers([userUid], ct);
      // Only the AccessMode values are read; a user can hold several roles linked to the same
      // calendar, so several values can come back.
      var accessModes = await _sphereContext.CalCalendarRole.Where(role =>
          role.CalendarId == calendarId && roles.Contains(role.RoleUid))
        .Select(role => role.AccessMode)
        .ToListAsync(ct);
      // No matching row means no access, which returns null. This differs from returning 0, which
      // happens when rows exist but all grant mode 0.
      if (null == accessModes || !accessModes.Any())
        return null;
      // Modes from different roles combine by bitwise OR. For example, roles granting 1 and 4 give
      // 5.
      int result = 0;
      foreach (var mode in accessModes)
        result |= mode;
      return result;
    }

    /// <summary>
    /// Добавить новый календарь в БД
    /// </summary>
    /// <param name="calendar"></param>
    /// <returns>null если не удалось добавить календарь</returns>
    public async Task<Calendar?> AddCalendar(Calendar calendar, CancellationToken ct)
    {
      // Reset before the try, so the caller's object has Id 0 if the insert fails and null is
      // returned.
      calendar.Id = 0;
      try
      {
        // Only Name and Comment are copied into a new entity; the database assigns the key.
        var dbCalendar = new CalCalendar
        {
          Name = calendar.Name,
          Comment = calendar.Comment
        };
        _sphereContext.CalCalendar.Add(dbCalendar);
        await _sphereContext.SaveChangesAsync(ct);
        // After SaveChangesAsync the generated key is read back from the entity and written onto
        // the caller's object, which is the object returned.
        calendar.Id = dbCalendar.Id;
        return calendar;
      }
      catch (Exception e)
      {
        _logger.LogError(e, "Ошибка добавления календаря");
        return null;
      }
    }

    /// <summary>
    /// Обновить атрибуты календаря
    /// </summary>
    /// <param name="calendar"></param>
    /// <returns>null если не удалось обновить календарь</returns>
    public async Task<Calendar?> UpdateCalendar(Calendar calendar, CancellationToken ct)
    {
      try
      {
        // Null is returned both for an unknown Id and for a failed save, so callers cannot tell
        // the two apart.
        var dbCalendar = await _sphereContext.CalCalendar.FirstOrDefaultAsync(x => x.Id == calendar.Id, ct);
        if (null == dbCalendar)
          return null;
        dbCalendar.Comment = calendar.Comment;
        dbCalendar.Name = calendar.Name;
        _sphereContext.CalCalendar.Update(dbCalendar);
        await _sphereContext.SaveChangesAsync(ct);
        // Returns the caller's object, not the reloaded row; only Name and Comment were written to
        // the database.
        return calendar;
      }
      catch (Exception e)
      {
        _logger.LogError(e, "Ошибка обновления календаря");
        return null;
      }
    }

    /// <summary>
    /// Удаляет календарь из БД
    /// </summary>
    public async Task<bool> RemoveCalendar(int calendarId, CancellationToken ct)
    {
      try
      {
        // The events are loaded together with their comments, members and subscribers, and the
        // role rows are loaded too, so that each dependent row is tracked and can be removed
        // explicitly below.
        var cal = await _sphereContext.CalCalendar.Include(x=>x.CalEvent).ThenInclude(x=>x.CalEventComment)
          .Include(x=>x.CalEvent).ThenInclude(x=>x.CalEventMember)
          .Include(x=>x.CalEvent).ThenInclude(x=>x.CalEventSubscriber)
          .Include(x=>x.CalCalendarRole)
          .FirstOrDefaultAsync(x => x.Id == calendarId, ct);
        if (null == cal)
          return false;
        // Children of each event are removed before the event itself.
        foreach (var e in cal.CalEvent)
        {
          foreach (var c in e.CalEventComment)
            _sphereContext.CalEventComment.Remove(c);
          foreach (var m in e.CalEventMember)
            _sphereContext.CalEventMember.Remove(m);
          foreach (var s in e.CalEventSubscriber)
            _sphereContext.CalEventSubscriber.Remove(s);
          _sphereContext.CalEvent.Remove(e);
        }
        foreach (var e in cal.CalCalendarRole)
          _sphereContext.CalCalendarRole.Remove(e);
        // The calendar is removed after its roles, its events and their children, within the same save.
        _sphereContext.CalCalendar.Remove(cal);
        // All removals are sent in this single SaveChangesAsync; an exception returns false and
        // logs the error.
        await _sphereContext.SaveChangesAsync(ct);
        return true;
      }
      catch (Exception e)
      {
        _logger.LogError(e, "Ошибка удаления календаря");
        return false;
      }
    }

    #endregion

    #region Роли в календарях

    /// <summary>
    /// Получить список права доступа для роли в календаре
    /// </summary>
    public async Task<IEnumerable<CalendarRole>> GetCalendarRoles(int calendarId, CancellationToken ct) =>
      await _sphereContext.CalCalendarRole.Where(x => x.CalendarId == calendarId)
        .ProjectTo().ToListAsync(ct);

    /// <summary>
    /// The calendar is taken from the calendarId argument, not from role.CalendarId. As in
    /// AddCalendar, the Id is reset first and filled from the generated key on success.
    /// </summary>
    public async Task<CalendarRole?> AddCalendarRole(int calendarId, CalendarRole role, CancellationToken ct)
    {
      role.Id = 0;
      try
      {
        var dbRole = new CalCalendarRole
        {
          CalendarId = calendarId,
          AccessMode = role.AccessMode,
          RoleUid = role.RoleUid
        };
        _sphereContext.CalCalendarRole.Add(dbRole);
        await _sphereContext.SaveChangesAsync(ct);
        role.Id = dbRole.Id;
        return role;
      }
      catch (Exception e) {
        _logger.LogError(e, "Ошибка добавления роли в календаре");
        return null;
      }
    }

    /// <summary>
    /// Обновить атрибуты роли в календаре
    /// </summary>
    /// <param name="role"></param>
    /// <returns></returns>
    public async Task<CalendarRole?> UpdateCalendarRole(CalendarRole role, CancellationToken ct)
    {
      try
      {
        // Only AccessMode and RoleUid are changed; the row stays linked to its original calendar.
        var dbRole = await _sphereContext.CalCalendarRole.FirstOrDefaultAsync(x => x.Id == role.Id, ct);
        if (null == dbRole)
          return null;
        dbRole.AccessMode = role.AccessMode;
        dbRole.RoleUid = role.RoleUid;
        _sphereContext.CalCalendarRole.Update(dbRole);
        await _sphereContext.SaveChangesAsync(ct);
        return role;
      }
      catch (Exception e)
      {
        _logger.LogError(e, "Ошибка обновления роли в календаре");
        return null;
      }
    }

    /// <summary>
    /// Удаляет роль из календаря из БД
    /// </summary>
    public async Task<bool> RemoveCalendarRole(int roleId, CancellationToken ct)
    {
      try
      {
        // A missing id leaves role null, so Remove throws; the exception is caught, and false is
        // returned with an error logged. The same happens in the other Remove methods below.
        var role = await _sphereContext.CalCalendarRole.FirstOrDefaultAsync(x => x.Id == roleId, ct);
        _sphereContext.CalCalendarRole.Remove(role);
        await _sphereContext.SaveChangesAsync(ct);
        return true;
      }
      catch (Exception e)
      {
        _logger.LogError(e, "Ошибка удаления роли из календаря");
        return false;
      }
    }

    #endregion
    
    #region События в календарях

    public async Task<bool> CloseEvent(int eventId, EventStateEnum resolutionId,
      CancellationToken ct)
    {
      try
      {
        // The row is tracked when loaded, so setting StatusId is enough for SaveChangesAsync to
        // write it.
        var dbCalEvent = await _sphereContext.CalEvent.Where(ev => ev.Id == eventId).FirstOrDefaultAsync(ct);
        if (null == dbCalEvent)
          return false;
        // The enum is stored by its numeric value.
        dbCalEvent.StatusId = (int)resolutionId;
        await _sphereContext.SaveChangesAsync(ct);
        return true;
      }
      catch (Exception e)
      {
        _logger.LogError(e, "Ошибка закрытия события календаря");
        return false;
      }
    }

    #endregion

    #region Ответственные в событиях

    public async Task<bool> RemoveEventMember(int memberId, CancellationToken ct)
    {
      try
      {
        var dbMember = await _sphereContext.CalEventMember.FirstOrDefaultAsync(x => x.Id == memberId, ct);
        _sphereContext.CalEventMember.Remove(dbMember);
        await _sphereContext.SaveChangesAsync(ct);
        return true;
      }
      catch (Exception e)
      {
        _logger.LogError(e, "Ошибка удаления ответственного");
        return false;
      }
    }

    #endregion
    
    #region Наблюдатели в событиях

    /// <summary>
    /// Subscribers come back as EventMember objects with IsResponsible always false, through the
    /// CalEventSubscriber overload of ProjectTo.
    /// </summary>
    public async Task<IEnumerable<EventMember>> GetEventSubscribers(int eventId, CancellationToken ct) =>
      await _sphereContext.CalEventSubscriber.Where(x => x.EventId == eventId)
        .ProjectTo().ToListAsync(ct);
    
    public async Task<bool> RemoveEventSubscriber(int subscriberId, CancellationToken ct)
    {
      try
      {
        var dbSubscriber = await _sphereContext.CalEventSubscriber.FirstOrDefaultAsync(x => x.Id == subscriberId, ct);
        _sphereContext.CalEventSubscriber.Remove(dbSubscriber);
        await _sphereContext.SaveChangesAsync(ct);
        return true;
      }
      catch (Exception e)
      {
        _logger.LogError(e, "Ошибка удаления наблюдателя");
        return false;
      }
    }

    #endregion

    #region Комментарии в событиях

    public async Task<bool> RemoveComment(int commentId, CancellationToken ct)
    {
      try
      {
        var dbComment = await _sphereContext.CalEventComment.FirstOrDefaultAsync(x => x.Id == commentId, ct);
        _sphereContext.CalEventComment.Remove(dbComment);
        await _sphereContext.SaveChangesAsync(ct);
        return true;
      }
      catch (Exception e)
      {
        _logger.LogError(e, "Ошибка удаления комментария");
        return false;
      }
    }

    #endregion
  }

  public static partial class ProjExtensions
  {
    /// <summary>
    /// Calendar is an alias of CalCalendar, so this maps rows to new instances of the same type
    /// built inside the query. Only Id, Name and Comment are selected, and navigation collections
    /// are left empty.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static IQueryable<Calendar> ProjectTo(this IQueryable<CalCalendar> source)
      => source.Select(cal => new Calendar
      {
        Id = cal.Id,
        Name = cal.Name,
        Comment = cal.Comment
      });

    /// <summary>
    /// Copies all four role fields. GetCalendarRoles relies on this, and so do the other readers of
    /// role rows.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static IQueryable<CalendarRole> ProjectTo(this IQueryable<CalCalendarRole> source)
      => source.Select(x => new CalendarRole
      {
        Id = x.Id,
        CalendarId = x.CalendarId,
        AccessMode = x.AccessMode,
        RoleUid = x.RoleUid
      });

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static IQueryable<EventMember> ProjectTo(this IQueryable<CalEventMember> source)
      => source.Select(x => new EventMember
      {
        Id = x.Id,
        EventId = x.EventId,
        UserUid = x.UserUid,
        IsResponsible = x.IsResponsible
      });
    
    /// <summary>
    /// Subscriber rows have no responsibility flag, so IsResponsible is set to the constant false.
    /// This lets members and subscribers share the EventMember shape.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static IQueryable<EventMember> ProjectTo(this IQueryable<CalEventSubscriber> source)
      => source.Select(x => new EventMember
      {
        Id = x.Id,
        EventId = x.EventId,
        UserUid = x.UserUid,
        IsResponsible = false
      });
  }
}
