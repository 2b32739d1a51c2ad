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
using static Pelrinor.Sphere.Api.Data.CalendarEvents.CalendarEventsConstants;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Main.Services.CalendarEvents.Repository
{
  [SphereService(ServiceLifetime.Scoped)]
  public partial class CalendarEventsRepository
  {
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
    /// Returns every calendar with no access check. Use GetCalendarsForUser for a per-user list.
    /// </summary>
    public async Task<IEnumerable<Data.CalendarEvents.Calendar>> GetCalendars(CancellationToken ct) =>
      await _sphereContext.CalCalendar.ProjectTo().ToListAsync(ct);

    public async Task<IEnumerable<Data.CalendarEvents.Calendar>> GetCalendarsForUser(Guid userUid, int accessMode, CancellationToken ct)
    {
      var roles = await _rolesService.GetUserRoles(userUid, ct);
      // A role matches only if its own mask holds every bit of accessMode; bits are not combined
      // across roles here. For example, accessMode 3 matches a role with mask 7 but not one with
      // mask 1. An accessMode of 0 matches any calendar that has at least one of the user's roles.
      var query = _sphereContext.CalCalendar.Include(cal=>cal.CalCalendarRole).Where(
        calendar => calendar.CalCalendarRole.Any(x => roles.Contains(x.UserRoleUid) && (x.AccessModeId & accessMode) == accessMode)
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
      // The user's roles are loaded first. The query then matches calendar roles by these role
      // ids, not by the user id.
      var roles = await _rolesService.GetUserRoles(userUid, ct);
      var accessModes = await _sphereContext.CalCalendarRole.Where(role =>
          role.CalendarId == calendarId && roles.Contains(role.UserRoleUid))
        .Select(role => role.AccessModeId)
        .ToListAsync(ct);
      // An empty list gives null, so "no role on this calendar" stays distinct from a role whose
      // mask is 0.
      if (null == accessModes || !accessModes.Any())
        return null;
      // Unlike GetCalendarsForUser, this combines the masks of all the user's roles on the
      // calendar. For example, roles with masks 1 and 4 give 5.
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
    public async Task<Data.CalendarEvents.Calendar?> AddCalendar(Data.CalendarEvents.Calendar calendar, CancellationToken ct)
    {
      // The caller's Id is reset so that on failure the object never carries a stale key. The new
      // row gets its key from the database.
      calendar.Id = 0;
      try
      {
        var dbCalendar = new CalCalendar
        {
          Name = calendar.Name,
          Comment = calendar.Comment
        };
        _sphereContext.CalCalendar.Add(dbCalendar);
        await _sphereContext.SaveChangesAsync(ct);
        // The generated key is available only after SaveChangesAsync.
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
    public async Task<Data.CalendarEvents.Calendar?> UpdateCalendar(Data.CalendarEvents.Calendar calendar, CancellationToken ct)
    {
      try
      {
        // Only Name and Comment are copied; the Id from the input selects the row. An unknown Id
        // returns null without an error being logged.
        var dbCalendar = await _sphereContext.CalCalendar.FirstOrDefaultAsync(x => x.Id == calendar.Id, ct);
        if (null == dbCalendar)
          return null;
        dbCalendar.Comment = calendar.Comment;
        dbCalendar.Name = calendar.Name;
        _sphereContext.CalCalendar.Update(dbCalendar);
        await _sphereContext.SaveChangesAsync(ct);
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
        // The child collections are loaded so that they can be removed explicitly before the
        // calendar row. All removals are committed by the single SaveChangesAsync below.
        var cal = await _sphereContext.CalCalendar.Include(x=>x.CalEvent).ThenInclude(x=>x.CalEventComment)
          .Include(x=>x.CalEvent).ThenInclude(x=>x.CalEventMember)
          .Include(x=>x.CalEvent).ThenInclude(x=>x.CalEventSubscriber)
          .Include(x=>x.CalCalendarRole)
          .FirstOrDefaultAsync(x => x.Id == calendarId, ct);
        if (null == cal)
          return false;
        foreach (var e in cal.CalEvent)
        {
          foreach (var c in e.CalEventComment)
            _sphereContext.CalEventComment.Remove(c);
          foreach (var m in e.CalEventMember)
            _sphereContext.CalEventMember.Remove(m);
          foreach (var s in e.CalEventSubscriber)
            _sphereContext.CalEventSubscriber.Remove(s);
        }
        foreach (var e in cal.CalCalendarRole)
          _sphereContext.CalCalendarRole.Remove(e);
        // The calendar is removed after its roles and the events' children, within the same save.
        _sphereContext.CalCalendar.Remove(cal);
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

    public async Task<CalendarRole?> AddCalendarRole(int calendarId, CalendarRole role, CancellationToken ct)
    {
      // Same rule as AddCalendar: the Id is 0 until the row is saved, then it takes the generated
      // key.
      role.Id = 0;
      try
      {
        var dbRole = new CalCalendarRole
        {
          CalendarId = calendarId,
          AccessModeId = role.AccessModeId,
          UserRoleUid = role.UserRoleUid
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
        // CalendarId is not updated, so a role cannot be moved to another calendar through this
        // method.
        var dbRole = await _sphereContext.CalCalendarRole.FirstOrDefaultAsync(x => x.Id == role.Id, ct);
        if (null == dbRole)
          return null;
        dbRole.AccessModeId = role.AccessModeId;
        dbRole.UserRoleUid = role.UserRoleUid;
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
        var role = await _sphereContext.CalCalendarRole.FirstOrDefaultAsync(x => x.Id == roleId, ct);
        // An unknown id makes Remove fail, which ends in the catch below and returns false.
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

    /// <summary>
    /// Получает событие из БД по ID
    /// </summary>
    /// <param name="eventId"></param>
    /// <returns>null если события нет</returns>
    public async Task<CalendarEvent?> GetEvent(int eventId, CancellationToken ct) =>
      await _sphereContext.CalEvent.Where(x => x.Id == eventId)
        .ProjectTo().FirstOrDefaultAsync(ct);

    /// <summary>
    /// Получает событие из БД по UID
    /// </summary>
    /// <param name="eventUId"></param>
    /// <returns>null если события нет</returns>
    public async Task<CalendarEvent?> GetEvent(Guid eventUId, CancellationToken ct) =>
      await _sphereContext.CalEvent.Where(x => x.UId == eventUId)
        .ProjectTo().FirstOrDefaultAsync(ct);

    /// <summary>
    /// Получает список событий для данного календаря
    /// </summary>
    /// <param name="statusId"></param>
    public async Task<IEnumerable<CalendarEvent>> GetEventsForCalendar(int calendarId,
      EventStateEnum statusId, CancellationToken ct) =>
        await _sphereContext.CalEvent.Where(x => x.CalendarId == calendarId && x.StateId == statusId)
          .ProjectTo().ToListAsync(ct);

    /// <summary>
    /// An event matches only if it lies wholly inside the period, with both ends inclusive. For a
    /// period of the 1st to the 31st, an event running from the 30th to the 2nd of the next month
    /// is excluded.
    /// </summary>
    public async Task<IEnumerable<CalendarEvent>>
      GetEventsForUser(Guid userUid, EventStateEnum statusId, Period period, CancellationToken ct) =>
      await _sphereContext.CalEvent.Where(x =>
          (x.CalEventMember.Any(y => y.UserUid == userUid)
           || x.CalEventSubscriber.Any(y => y.UserUid == userUid))
          && x.StateId == statusId
          && x.DateStart >= period.From
          && x.DateFinish <= period.To
        )
        .ProjectTo().ToListAsync(ct);

    /// <summary>
    /// Получает задачи пользователя, у которых дата завершения раньше текущей
    /// </summary>
    public async Task<IEnumerable<CalendarEvent>> GetExpiredEventsForUser(Guid userUid, CancellationToken ct) =>
      await _sphereContext.CalEvent.Where(x =>
          (x.CalEventMember.Any(y => y.UserUid == userUid)
           || x.CalEventSubscriber.Any(y => y.UserUid == userUid))
          && x.DateFinish <= DateTime.Now
        )
        .ProjectTo().ToListAsync(ct);

    /// <summary>
    /// Заводим задачу/мероприятие/церемонию в календаре
    /// </summary>
    /// <param name="calendarId"></param>
    /// <param name="calendarEvent"></param>
    /// <returns>null если не удалось создать запись</returns>
    public async Task<CalendarEvent?> AddEvent(int? calendarId, CalendarEvent calendarEvent, CancellationToken ct)
    {
      calendarEvent.Id = 0;
      try
      {
        var dbEvent = new CalEvent
        {
          CalendarId = calendarId,
          StateId = calendarEvent.StateId,
          Title = calendarEvent.Title,
          Comment = calendarEvent.Comment,
          DateStart = calendarEvent.DateStart,
          DateFinish = calendarEvent.DateFinish,
          EventTypeId = calendarEvent.EventTypeId
        };
        // Source, Topic and Place are stored only for meetings. For other types they stay unset
        // even if the input carries them.
        if (calendarEvent.EventTypeId == MEETING_ID)
        {
          dbEvent.Source = calendarEvent.Source;
          dbEvent.Topic = calendarEvent.Topic;
          dbEvent.Place = calendarEvent.Place;
        }
        _sphereContext.CalEvent.Add(dbEvent);

        foreach (var member in calendarEvent.Members.Select(eventMember => new CalEventMember
          {
            EventId = dbEvent.Id,
            IsResponsible = eventMember.IsResponsible,
            UserUid = eventMember.UserUid
          }))
          _sphereContext.CalEventMember.Add(member);
        
        foreach (var subscriber in calendarEvent.Subscribers.Select(eventSubscriber => new CalEventSubscriber
          {
            EventId = dbEvent.Id,
            UserUid = eventSubscriber.UserUid
          }))
          _sphereContext.CalEventSubscriber.Add(subscriber);
        
        await _sphereContext.SaveChangesAsync(ct);
        // Id and UId are copied back only after the save succeeds. Until then the caller's object
        // holds Id 0.
        calendarEvent.Id = dbEvent.Id;
        //В таком виде UId получается после добавления в БД
        calendarEvent.UId = dbEvent.UId;
        return calendarEvent;
      }
      catch (Exception e)
      {
        _logger.LogError(e, "Ошибка добавления записи календаря");
        return null;
      }
    }

    /// <summary>
    /// Обновить атрибуты события.
    /// <para>Обновляет задачу/мероприятие/церемонию со всеми ее составляющими</para>
    /// <para>Важно правильно задать <paramref name="calendarEvent"/>.EventTypeId</para>
    /// </summary>
    /// <param name="calendarEvent"></param>
    /// <returns></returns>
    public async Task<CalendarEvent?> UpdateEvent(CalendarEvent calendarEvent, CancellationToken ct)
    {
      try
      {
        var dbEvent = await _sphereContext.CalEvent.FirstOrDefaultAsync(x => x.Id == calendarEvent.Id, ct);
        if (null == dbEvent)
          return null;

        dbEvent.StateId = calendarEvent.StateId;
        dbEvent.Title = calendarEvent.Title;
        dbEvent.Comment = calendarEvent.Comment;
        dbEvent.DateStart = calendarEvent.DateStart;
        dbEvent.DateFinish = calendarEvent.DateFinish;
        
        // EVENT_ID clears the meeting-only fields. A type that is neither EVENT_ID nor MEETING_ID
        // leaves Source, Topic and Place as they were.
        if (EVENT_ID == calendarEvent.EventTypeId)
        {
          dbEvent.Source = null;
          dbEvent.Topic = null;
          dbEvent.Place = null;
        }
        else if (MEETING_ID == calendarEvent.EventTypeId)
        {
          dbEvent.Source = calendarEvent.Source;
          dbEvent.Topic = calendarEvent.Topic;
          dbEvent.Place = calendarEvent.Place;
        }
        
        _sphereContext.CalEvent.Update(dbEvent);

        // For meetings, only existing member and subscriber rows found by Id are changed. An Id
        // not found in the database is skipped, and no rows are added or removed here.
        if (MEETING_ID == calendarEvent.EventTypeId)
        {
          foreach (var member in calendarEvent.Members)
          {
            var dbMember = await _sphereContext.CalEventMember.FirstOrDefaultAsync(x => x.Id == member.Id, ct);
            if (null != dbMember)
            {
              dbMember.UserUid = member.UserUid;
              dbMember.IsResponsible = member.IsResponsible;
              _sphereContext.CalEventMember.Update(dbMember);
            }
          }

          foreach (var subscriber in calendarEvent.Subscribers)
          {
            var dbSubscriber = await _sphereContext.CalEventSubscriber.FirstOrDefaultAsync(x => x.Id == subscriber.Id, ct);
            if (null != dbSubscriber)
            {
              dbSubscriber.UserUid = subscriber.UserUid;
              _sphereContext.CalEventSubscriber.Update(dbSubscriber);
            }
          }
        }
        else
        {
          // For any type other than meeting, every member and subscriber of the event is deleted,
          // whatever the input lists hold.
          foreach (var member in (await _sphereContext.CalEventMember.Where(m => m.EventId == calendarEvent.Id)
            .ToListAsync(ct)))
            _sphereContext.CalEventMember.Remove(member);
          foreach (var subscriber in
            (await _sphereContext.CalEventSubscriber.Where(m => m.EventId == calendarEvent.Id).ToListAsync(ct)))
            _sphereContext.CalEventSubscriber.Remove(subscriber);
        }
        // One save commits the event fields and the member and subscriber changes together, so a
        // failure leaves none of them applied.
        await _sphereContext.SaveChangesAsync(ct);
        // The input object is returned as given. Values generated or kept by the database are not
        // read back.
        return calendarEvent;
      }
      catch (Exception e)
      {
        _logger.LogError(e, "Ошибка обновления события календаря");
        return null;
      }
    }

    public async Task<bool> CloseEvent(int eventId, EventStateEnum resolutionId,
      CancellationToken ct)
    {
      try
      {
        var dbCalEvent = await _sphereContext.CalEvent.Where(ev => ev.Id == eventId).FirstOrDefaultAsync(ct);
        if (null == dbCalEvent)
          return false;
        // Only the state changes; dates and members stay as they are. Any EventStateEnum value is
        // accepted as the resolution.
        dbCalEvent.StateId = resolutionId;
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

    /// <summary>
    /// Returns the event's members, both responsible and not, in database order.
    /// </summary>
    public async Task<IEnumerable<EventMember>> GetEventMembers(int eventId, CancellationToken ct) =>
      await _sphereContext.CalEventMember.Where(x => x.EventId == eventId)
        .ProjectTo().ToListAsync(ct);

    public async Task<EventMember?> AddEventMember(int eventId, EventMember member, CancellationToken ct)
    {
      member.Id = 0;
      try
      {
        var dbMember = new CalEventMember
        {
          EventId = eventId,
          UserUid = member.UserUid,
          IsResponsible = member.IsResponsible
        };
        _sphereContext.CalEventMember.Add(dbMember);
        await _sphereContext.SaveChangesAsync(ct);
        member.Id = dbMember.Id;
        return member;
      }
      catch (Exception e)
      {
        _logger.LogError(e, "Ошибка добавления ответственного");
        return null;
      }
    }
    
    public async Task<bool> RemoveEventMember(int memberId, CancellationToken ct)
    {
      try
      {
        var dbMember = await _sphereContext.CalEventMember.FirstOrDefaultAsync(x => x.Id == memberId, ct);
        // An unknown id ends in the catch and returns false.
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
    /// Subscribers share the EventMember type with members, and their IsResponsible is always
    /// false.
    /// </summary>
    public async Task<IEnumerable<EventMember>> GetEventSubscribers(int eventId, CancellationToken ct) =>
      await _sphereContext.CalEventSubscriber.Where(x => x.EventId == eventId)
        .ProjectTo().ToListAsync(ct);
    
    public async Task<EventMember?> AddEventSubscriber(int eventId, EventMember subscriber, CancellationToken ct)
    {
      subscriber.Id = 0;
      try
      {
        var dbSubscr = new CalEventSubscriber
        {
          EventId = eventId,
          UserUid = subscriber.UserUid
        };
        _sphereContext.CalEventSubscriber.Add(dbSubscr);
        await _sphereContext.SaveChangesAsync(ct);
        subscriber.Id = dbSubscr.Id;
        return subscriber;
      }
      catch (Exception e)
      {
        _logger.LogError(e, "Ошибка добавления в наблюдатели");
        return null;
      }
    }
    
    public async Task<bool> RemoveEventSubscriber(int subscriberId, CancellationToken ct)
    {
      try
      {
        var dbSubscriber = await _sphereContext.CalEventSubscriber.FirstOrDefaultAsync(x => x.Id == subscriberId, ct);
        // An unknown id ends in the catch and returns false.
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

    /// <summary>
    /// Returns all comments of the event with no ordering applied.
    /// </summary>
    public async Task<IEnumerable<EventComment>> GetComments(int eventId, CancellationToken ct) =>
      await _sphereContext.CalEventComment.Where(x => x.EventId == eventId)
        .ProjectTo().ToListAsync(ct);

    public async Task<EventComment?> AddComment(int eventId, EventComment comment, CancellationToken ct)
    {
      comment.Id = 0;
      try
      {
        // Created and Updated are taken from the caller as given; nothing here stamps the current
        // time.
        var dbComment = new CalEventComment
        {
          EventId = eventId,
          UserUid = comment.UserUid,
          Created = comment.Created,
          Updated = comment.Updated,
          Text = comment.Text
        };
        _sphereContext.CalEventComment.Add(dbComment);
        await _sphereContext.SaveChangesAsync(ct);
        comment.Id = dbComment.Id;
        return comment;
      }
      catch (Exception e)
      {
        _logger.LogError(e, "Ошибка добавления комментария");
        return null;
      }
    }

    public async Task<bool> RemoveComment(int commentId, CancellationToken ct)
    {
      try
      {
        var dbComment = await _sphereContext.CalEventComment.FirstOrDefaultAsync(x => x.Id == commentId, ct);
        // An unknown id ends in the catch and returns false.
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

  /// <summary>
  /// These projections run inside the database query through Select, so only the listed columns are
  /// read and no entities are tracked.
  /// </summary>
  public static class ProjExtensions
  {
    /// <summary>
    /// Hidden from IntelliSense, but still callable on any matching IQueryable.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static IQueryable<Data.CalendarEvents.Calendar> ProjectTo(this IQueryable<CalCalendar> source)
      => source.Select(cal => new Data.CalendarEvents.Calendar
      {
        Id = cal.Id,
        Name = cal.Name,
        Comment = cal.Comment
      });

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static IQueryable<CalendarRole> ProjectTo(this IQueryable<CalCalendarRole> source)
      => source.Select(x => new CalendarRole
      {
        Id = x.Id,
        CalendarId = x.CalendarId,
        AccessModeId = x.AccessModeId,
        UserRoleUid = x.UserRoleUid
      });

    /// <summary>
    /// Members and Subscribers are filled in the same query. The result must be read within the
    /// query, as the calls above do with ToListAsync and FirstOrDefaultAsync.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static IQueryable<CalendarEvent> ProjectTo(this IQueryable<CalEvent> source)
      => source.Select(x => new CalendarEvent
      {
        Id = x.Id,
        CalendarId = x.CalendarId,
        UId = x.UId,
        Title = x.Title,
        Comment = x.Comment,
        DateStart = x.DateStart,
        DateFinish = x.DateFinish,
        StateId = x.StateId,
        EventTypeId = x.EventTypeId,
        Place = x.Place,
        Source = x.Source,
        Topic = x.Topic,
        Members = x.CalEventMember.Select(m => new EventMember
        {
          Id = m.Id,
          EventId = m.EventId,
          UserUid = m.UserUid,
          IsResponsible = m.IsResponsible
        }),
        Subscribers = x.CalEventSubscriber.Select(s => new EventMember
        {
          Id = s.Id,
          EventId = s.EventId,
          UserUid = s.UserUid,
          IsResponsible = false
        })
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
    /// IsResponsible is fixed to false, since subscriber rows have no such column and subscribers
    /// are shown in the same shape as members.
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
    
    /// <summary>
    /// The database column TypeId is exposed as CommentTypeId.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static IQueryable<EventComment> ProjectTo(this IQueryable<CalEventComment> source)
      => source.Select(x => new EventComment
      {
        Id = x.Id,
        EventId = x.EventId,
        Created = x.Created,
        Updated = x.Updated,
        UserUid = x.UserUid,
        Text = x.Text,
        CommentTypeId = x.TypeId
      });
  }
}
