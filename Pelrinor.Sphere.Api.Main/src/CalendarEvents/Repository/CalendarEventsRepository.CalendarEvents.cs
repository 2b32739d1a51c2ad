/*
 * Reads calendar event data through the EF Core context in _sphereContext, with change tracking
 * off. GetEventMembers lists the subscribers of one event together with each user's display text.
 * GetCalendarEvents lists the events of one calendar in a given status, newest first. Neither
 * method throws: on any exception it logs through _logger and returns null, so callers must handle
 * null as well as an empty array.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.CalendarEvents;
using Pelrinor.Sphere.Api.Data.CalendarEvents.CalEventSubscriber;
using Pelrinor.Sphere.Api.Data.CalendarEvents.SecUser;
using Pelrinor.Sphere.Api.Data.Constants;
using Pelrinor.Sphere.Api.Data.DataContext;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Model;
using Pelrinor.Sphere.Api.Model.DataResults;
using Pelrinor.Sphere.Api.Model.ObjectsDependency;
using Pelrinor.Sphere.Api.Utilites;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace Pelrinor.Sphere.Api.Main.Services.CalendarEvents.Repository
{
    /// <summary>
    /// Репозиторий для <see cref="CalendarEvent"/>
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public partial class CalendarEventsRepository
    {
        /// <inheritdoc cref="GetEventMembers"/>
        public async Task<IEnumerable<EventMember>> GetEventMembers(int eventId, CancellationToken ct)
        {
            // Cancellation through ct also lands in the catch below, because
            // OperationCanceledException derives from Exception; it is then logged as an error and
            // yields null.
            try
            {
                // Subscribers are joined to events on EventId = Id and then filtered to eventId.
                // An event with no subscribers, or an unknown id, gives an empty array rather than
                // null.
                return await _sphereContext.CalEventSubscriber
                    .AsNoTracking()
                    .Join(
                        _sphereContext.CalEvent.AsNoTracking(),
                        subscriber => subscriber.EventId,
                        calEvent => calEvent.Id,
                        (subscriber, calEvent) =>
                            new
                            {
                                subscriber,
                                calEvent
                            })
                    .Where(arg => arg.calEvent.Id == eventId)
                    .Select(arg => new EventMember()
                    {
                        Id = arg.subscriber.Id,
                        UserUid = arg.subscriber.UserUid,
                        UserName = arg.subscriber.UserU.Displaytxt,
                    })
                    .ToArrayAsync(ct);
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, $"Ошибка получения списка подписчиков события {eventId}");

                // For this Task result type, default is null.
                return default;
            }
        }

        /// <inheritdoc cref="GetCalendarEvents"/>
        public async Task<IEnumerable<CalendarEvent>> GetCalendarEvents(int calendarId, EventStateEnum statusId,
            CancellationToken ct)
        {
            try
            {
                // Events are sorted by StartDate descending, then by EndDate descending. For
                // example, two events both starting on day 5 and ending on days 6 and 8 come out
                // as the day-8 event first. Only Id and Subj are copied into each CalendarEvent;
                // its other members keep their default values.
                return await _sphereContext.CalEvent
                    .AsNoTracking()
                    .Where(storage => storage.CalendarId == calendarId &&
                                      storage.StatusId == statusId)
                    .OrderByDescending(calEvent => calEvent.StartDate)
                    .ThenByDescending(calEvent => calEvent.EndDate)
                    .Include(calType => calType.Type)
                    .Include(calStatus => calStatus.Status)
                    .Select(a => new CalendarEvent
                    {
                        Id = a.Id,
                        Subj = a.Subj,
                    })
                    .ToArrayAsync(ct);
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, $"Ошибка при получении списка событий календаря Id: {calendarId} StatusId: {statusId}");

                // As above, null means a failure, while an empty array means no matching events.
                return default;
            }
        }
    }
}
