/*
 * Reads the events of one calendar in a given state from the database as detached CalendarEvent
 * models, with initiator, members and subscribers filled from related rows. Any exception is
 * logged and turned into a null result.
 */
using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data.CalendarEvents;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.CalendarEvents.Repository;

[SphereService(ServiceLifetime.Scoped)]
public partial class CalendarEventsRepository
{
    /// <summary>
    /// An empty array means nothing matched; null means the query failed.
    /// </summary>
    public async Task<IEnumerable<CalendarEvent>?> GetAsync(int calendarId, EventStateEnum statusId, CancellationToken ct)
    {
        try
        {
            // The enum is cast to int to match the StatusId column. The Select runs as SQL, so
            // member and subscriber lists load in the same query, and subscribers are left with
            // the default IsResponsible.
            return await _sphereContext.CalEvent.AsNoTracking()
                .Where(x => x.CalendarId == calendarId && x.StatusId == (int)statusId)
                .Select(x => new CalendarEvent()
                {
                    Id = x.Id,
                    Uid = x.Uid,
                    Subject = x.Subject,
                    Comment = x.Comment,
                    Period = new Period()
                    {
                        Start = x.DateBegin,
                        End = x.DateEnd
                    },
                    StatusId = x.StatusId,
                    Initiator = new()
                    {
                        UserUid = x.InitiatorUid,
                        UserName = x.InitiatorU!.Displaytxt
                    },
                    Members = x.CalEventMember.Select(y => new EventMember()
                    {
                        Id = y.Id,
                        IsResponsible = y.IsResponsible,
                        UserUid = y.UserUid,
                        UserName = y.UserU!.Displaytxt!
                    }),
                    Subscribers = x.CalEventSubscriber.Select(y =>new  EventMember()
                    {
                        Id = y.Id,
                        UserUid = y.UserUid,
                        UserName = y.UserU!.Displaytxt!
                    }
                    )
                })
                .ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения событий для календаря {calendarId}");
            // Cancellation through ct also ends here, because OperationCanceledException is an
            // Exception.
            return null;
        }
    }
}
