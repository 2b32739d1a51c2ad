// Kept out of the build (README, "Left out of the build"): members of CalendarEventsRepository's
// main piece written against another calendar data model than sphereContext's: events with a
// type (EventTypeId, CalendarEventsConstants.MEETING_ID/EVENT_ID) and meeting fields (Source,
// Topic, Place), StateId, Title, DateStart/DateFinish and UId; comments with UserUid, Text,
// Created, Updated and TypeId; a Period with From/To. The other pieces do these jobs over CalEvent.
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
  public partial class CalendarEventsRepository
  {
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
    /// Matches events where the user is a member or a subscriber, in the given state and lying
    /// wholly inside the period: DateStart &gt;= From and DateFinish &lt;= To. With a period from 1
    /// to 10, an event from 9 to 12 is left out.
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
      // The caller's Id is discarded, because the key comes from the database. The model keeps 0
      // until the insert succeeds, and still holds 0 if it fails.
      calendarEvent.Id = 0;
      try
      {
        // calendarId may be null and is written as given. EventTypeId is copied for every type.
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
        // The meeting fields are copied only for MEETING_ID. For any other type they stay unset on
        // the new row.
        if (calendarEvent.EventTypeId == MEETING_ID)
        {
          dbEvent.Source = calendarEvent.Source;
          dbEvent.Topic = calendarEvent.Topic;
          dbEvent.Place = calendarEvent.Place;
        }
        // Add only tracks the event; nothing reaches the database before SaveChangesAsync below.
        _sphereContext.CalEvent.Add(dbEvent);

        // Select is lazy, so each member row is built as the loop runs, reading EventId from
        // dbEvent before the save. A null Members throws, and the catch turns that into null.
        foreach (var member in calendarEvent.Members.Select(eventMember => new CalEventMember
          {
            EventId = dbEvent.Id,
            IsResponsible = eventMember.IsResponsible,
            UserUid = eventMember.UserUid
          }))
          _sphereContext.CalEventMember.Add(member);
        
        // Subscribers are mapped the same way but carry no IsResponsible flag.
        foreach (var subscriber in calendarEvent.Subscribers.Select(eventSubscriber => new CalEventSubscriber
          {
            EventId = dbEvent.Id,
            UserUid = eventSubscriber.UserUid
          }))
          _sphereContext.CalEventSubscriber.Add(subscriber);
        
        // A single save writes the event, its members and its subscribers together, so a failure
        // stores none of them.
        await _sphereContext.SaveChangesAsync(ct);
        // The Id and UId are read back only after the save, once the database has generated them.
        calendarEvent.Id = dbEvent.Id;
        //В таком виде UId получается после добавления в БД
        calendarEvent.UId = dbEvent.UId;
        // Returns the caller's own instance, now holding Id and UId, rather than a freshly loaded
        // copy.
        return calendarEvent;
      }
      catch (Exception e)
      {
        // Any exception, cancellation included, is logged and reported as null, the same result as
        // a failed insert.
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
        // The row is loaded tracked so that the field changes below are saved. An unknown Id
        // returns null and changes nothing.
        var dbEvent = await _sphereContext.CalEvent.FirstOrDefaultAsync(x => x.Id == calendarEvent.Id, ct);
        if (null == dbEvent)
          return null;

        // These fields are overwritten for every event type. EventTypeId itself is never written,
        // so the stored type stays as it was.
        dbEvent.StateId = calendarEvent.StateId;
        dbEvent.Title = calendarEvent.Title;
        dbEvent.Comment = calendarEvent.Comment;
        dbEvent.DateStart = calendarEvent.DateStart;
        dbEvent.DateFinish = calendarEvent.DateFinish;
        
        // EVENT_ID clears the meeting fields and MEETING_ID copies them. Any other type leaves
        // them untouched.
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
        
        // Update marks the whole entity as modified, so every mapped column is written.
        _sphereContext.CalEvent.Update(dbEvent);

        // For meetings, existing member and subscriber rows are edited in place, looked up by
        // their own Id. Entries whose Id matches no row are skipped, so these loops neither add
        // nor remove rows.
        if (MEETING_ID == calendarEvent.EventTypeId)
        {
          foreach (var member in calendarEvent.Members)
          {
            // One query runs per member, and the lookup uses the row Id only, not EventId.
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
            // One query runs per subscriber, with the same Id-only lookup as for members.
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
          // Every non-meeting type, EVENT_ID included, drops all member and subscriber rows of the
          // event.
          foreach (var member in (await _sphereContext.CalEventMember.Where(m => m.EventId == calendarEvent.Id)
            .ToListAsync(ct)))
            _sphereContext.CalEventMember.Remove(member);
          foreach (var subscriber in
            (await _sphereContext.CalEventSubscriber.Where(m => m.EventId == calendarEvent.Id).ToListAsync(ct)))
            _sphereContext.CalEventSubscriber.Remove(subscriber);
        }
        // One save commits the field changes, the member edits and the deletions together.
        await _sphereContext.SaveChangesAsync(ct);
        // The input model is returned as passed in; it is not reloaded from the database.
        return calendarEvent;
      }
      catch (Exception e)
      {
        // Exceptions are logged and reported as null, the same result as an unknown Id.
        _logger.LogError(e, "Ошибка обновления события календаря");
        return null;
      }
    }

    #endregion

    #region Комментарии в событиях

    /// <summary>
    /// Returns an empty list when the event has no comments; ordering is whatever the database
    /// returns.
    /// </summary>
    public async Task<IEnumerable<EventComment>> GetComments(int eventId, CancellationToken ct) =>
      await _sphereContext.CalEventComment.Where(x => x.EventId == eventId)
        .ProjectTo().ToListAsync(ct);

    public async Task<EventComment?> AddComment(int eventId, EventComment comment, CancellationToken ct)
    {
      // The key comes from the database; the caller's Id stays 0 if the insert fails.
      comment.Id = 0;
      try
      {
        // Created and Updated are copied from the caller, not stamped here.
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
        // The generated Id is read back only after the save.
        comment.Id = dbComment.Id;
        return comment;
      }
      catch (Exception e)
      {
        // Any exception is logged and reported as null.
        _logger.LogError(e, "Ошибка добавления комментария");
        return null;
      }
    }

    #endregion

    // From CalendarEventsRepository.CalendarListAndComments.cs: the event with its calendar's name, over yet another
    // event model (Title, Description, Time*, Displaytxt*, EvenStatus, EventCode, Place*).
    /// <summary>
    /// Возвращает событие по ID
    /// </summary>
    /// <param name="eventId">ID события</param>
    public async Task<CalendarEvent> GetEventById(int eventId, CancellationToken ct = default)
    {
      // The inner join with CalCalendar means an event whose CalendarId matches no calendar, or is
      // null, yields null.
      try
      {
        var calendarEvent = await
        (
          from eventCalendar in _sphereContext.CalEvent

          join cal in _sphereContext.CalCalendar on eventCalendar.CalendarId equals cal.Id

          where eventCalendar.Id == eventId
          
          select new CalendarEvent
          {
            // CalendarName is the only field taken from the joined calendar; all the others come
            // from the event row.
            Id                 = eventCalendar.Id,
            CalendarId         = eventCalendar.CalendarId,
            CalendarName       = cal.Name,
            Title              = eventCalendar.Title,
            Description        = eventCalendar.Description,
            DateStart          = eventCalendar.DateStart,
            DateEnd            = eventCalendar.DateEnd,
            DateCreated        = eventCalendar.DateCreated,
            DateUpdated        = eventCalendar.DateUpdated,
            DateDeleted        = eventCalendar.DateDeleted,
            EvenStatus         = eventCalendar.EvenStatus,
            Place              = eventCalendar.Place,
            PlaceMap           = eventCalendar.PlaceMap,
            PlaceMarker        = eventCalendar.PlaceMarker,
            EventCode          = eventCalendar.EventCode,
            DisplaytxtCreated  = eventCalendar.DisplaytxtCreated,
            DisplaytxtUpdated  = eventCalendar.DisplaytxtUpdated,
            DisplaytxtDeleted  = eventCalendar.DisplaytxtDeleted,
            TimeStart          = eventCalendar.TimeStart,
            TimeEnd            = eventCalendar.TimeEnd,
            DateChangeStatus   = eventCalendar.DateChangeStatus,
            EventAuthorUserUid = eventCalendar.AuthorUserUid
          }
        ).FirstOrDefaultAsync(ct);

        // Null when no event has this Id.
        return calendarEvent;
      }
      catch (Exception ex)
      {
        // eventId is passed as a structured log argument, and the method returns null just as when
        // the event is not found.
        _logger.LogError(ex, "Ошибка получения события {eventId}", eventId);
        return null;
      }
    }
  }

  public static partial class ProjExtensions
  {
    /// <summary>
    /// EF translates this Select into SQL, loading members and subscribers as nested collections in
    /// the same query. Subscribers reuse EventMember with IsResponsible fixed to false.
    /// EditorBrowsable(Never) hides the method from IntelliSense.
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
    
    /// <summary>
    /// Maps a comment row to its model; the column TypeId surfaces as CommentTypeId.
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
