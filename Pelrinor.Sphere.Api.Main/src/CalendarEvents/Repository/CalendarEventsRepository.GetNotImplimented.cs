/*
 * Finds overdue calendar events in which the user, or any user in the list that
 * _substitutionsService.GetForSubUsersList returns for them, is the initiator or a member. It
 * first fetches that user list, then runs one read-only query that filters on status, end date and
 * participation. It projects each event with its initiator, members and subscribers into
 * CalendarEvent objects. On any error it logs and returns null instead of throwing.
 */
using Pelrinor.Sphere.Api.Data.CalendarEvents;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.CalendarEvents.Repository
{
    public partial class CalendarEventsRepository
    {
        /// <summary>
        /// Возвращает список нереализованных событий, в которых пользователь является инициатором или участником
        /// </summary>
        public async Task<IEnumerable<CalendarEvent>> GetNotImplimented(Guid userUid, CancellationToken ct)
        {
            try
            {
                // withSubs is used with Contains inside the query, so an empty list matches no
                // events.
                var withSubs = await _substitutionsService.GetForSubUsersList(userUid, ct: ct);

                // Only dates are compared, so an event ending today at 18:00 is excluded and one
                // ending yesterday at 23:59 is included; events without DateEnd never qualify.
                CalendarEvent[] res = await _sphereContext.CalEvent.AsNoTracking()
                    .Where(x => x.StatusId == 0
                                && x.DateEnd != null
                                && x.DateEnd.Value.Date < DateTime.Now.Date
                                && (withSubs.Contains(x.InitiatorUid)
                                    || x.CalEventMember.Any(y => withSubs.Contains(y.UserUid))))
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
                        Members = x.CalEventMember.Select(y => new EventMember
                        {
                            Id = y.Id,
                            IsResponsible = y.IsResponsible,
                            UserUid = y.UserUid,
                            UserName = y.UserU.Displaytxt
                        }),
                        Subscribers = x.CalEventSubscriber.Select(y => new EventMember
                        {
                            Id = y.Id,
                            UserUid = y.UserUid,
                            UserName = y.UserU.Displaytxt
                        })
                    })
                    .ToArrayAsync(ct);

                // The result is an array, possibly empty when nothing matches.
                return res;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения просроченных событий для пользователя {userUid}");
                // Cancellation via ct is also caught here, so callers must treat null as a
                // failure, distinct from an empty result.
                return null;
            }
        }
    }
}
