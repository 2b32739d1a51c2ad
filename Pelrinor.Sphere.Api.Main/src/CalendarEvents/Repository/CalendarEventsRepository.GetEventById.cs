/*
 * Reads one calendar event from the database context and shapes it into a CalendarEvent with its
 * period, initiator, members and subscribers, looked up either by integer key or by Guid. Both
 * methods run the same read-only projection and differ only in the filter and the log call. Any
 * exception, including cancellation through ct, is logged and turned into null, so callers get
 * null both when no row matches and when the query fails.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.CalendarEvents;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.CalendarEvents.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public partial class CalendarEventsRepository
    {
        /// <summary>
        /// Returns the event whose Id equals eventId, or null if none exists or the query throws.
        /// </summary>
        public async Task<CalendarEvent?> GetEventById(int eventId, CancellationToken ct)
        {
            try
            {
                // AsNoTracking keeps the read rows out of the context's change tracker, since the
                // result is a new projected object rather than an entity. The Select becomes part
                // of the query, so display names come from the related user rows; the initiator
                // gets only a Uid and name, and subscribers carry no IsResponsible value.
                return await _sphereContext.CalEvent
                    .AsNoTracking()
                    .Where(x => x.Id == eventId)
                    .Select(x => new CalendarEvent
                    {
                        Id = x.Id,
                        Uid = x.Uid,
                        Subject = x.Subject,
                        Comment = x.Comment,

                        Period = new Period
                        {
                            Start = x.DateBegin,
                            End = x.DateEnd
                        },
                        StatusId = x.StatusId,
                        Initiator = new EventMember
                        {
                            UserUid = x.InitiatorUid,
                            UserName = x.InitiatorU.Displaytxt
                        },
                        Members = x.CalEventMember
                            .Select(y => new EventMember
                            {
                                Id = y.Id,
                                IsResponsible = y.IsResponsible,
                                UserUid = y.UserUid,
                                UserName = y.UserU.Displaytxt,
                            }),
                        Subscribers = x.CalEventSubscriber
                            .Select(y => new EventMember
                            {
                                Id = y.Id,
                                UserUid = y.UserUid,
                                UserName = y.UserU.Displaytxt,
                            }),
                    })
                    .FirstOrDefaultAsync(ct);
            }
            catch (Exception ex)
            {
                // The id is interpolated into the message text rather than passed as a structured
                // property.
                _logger.LogError(ex, $"Ошибка получения события {eventId}");
                return null;
            }
        }

        /// <summary>
        /// Same projection as GetEventById, filtered on the Uid column instead of the key.
        /// </summary>
        public async Task<CalendarEvent?> GetEventByUUId(Guid eventUId, CancellationToken ct)
        {
            try
            {
                // FirstOrDefaultAsync yields null when no event has this Uid; if several share it,
                // one is returned with no ordering applied.
                return await _sphereContext.CalEvent
                    .AsNoTracking()
                    .Where(x => x.Uid == eventUId)
                    .Select(x => new CalendarEvent
                    {
                        Id = x.Id,
                        Uid = x.Uid,
                        Subject = x.Subject,
                        Comment = x.Comment,

                        Period = new Period
                        {
                            Start = x.DateBegin,
                            End = x.DateEnd
                        },
                        StatusId = x.StatusId,
                        Initiator = new EventMember
                        {
                            UserUid = x.InitiatorUid,
                            UserName = x.InitiatorU.Displaytxt
                        },
                        Members = x.CalEventMember
                            .Select(y => new EventMember
                            {
                                Id = y.Id,
                                IsResponsible = y.IsResponsible,
                                UserUid = y.UserUid,
                                UserName = y.UserU.Displaytxt,



                            }),
                        Subscribers = x.CalEventSubscriber
                            .Select(y => new EventMember
                            {
                                Id = y.Id,
                                UserUid = y.UserUid,
                                UserName = y.UserU.Displaytxt,
                            }),
                    })
                    .FirstOrDefaultAsync(ct);
            }
            catch (Exception ex)
            {
                // Here the Guid is passed as the eventUId template argument, so loggers that
                // support structured logging keep it as a named field.
                _logger.LogError(ex, "Ошибка получения события {eventUId}", eventUId);
                return null;
            }
        }
    }
}
