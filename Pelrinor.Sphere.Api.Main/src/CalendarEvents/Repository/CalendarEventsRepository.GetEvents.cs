/*
 * Reads calendar events in one status for a user, optionally limited by start date, where the
 * initiator or any member is in the user list returned by the substitutions service for that user.
 * Each row is projected into a CalendarEvent with the initiator, members and subscribers carrying
 * display names, and is not tracked. Any failure is logged and yields null.
 */
using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data.CalendarEvents;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SubstitutionsService = Pelrinor.Sphere.Api.Main.Services.Substitutions.SubstitutionsService;

namespace Pelrinor.Sphere.Api.Main.Services.CalendarEvents.Repository;

/// <summary>
/// Репозиторий событий календаря
/// </summary>
public partial class CalendarEventsRepository
{
	/// <summary>
	/// Получение событий пользователя
	/// </summary>
	public async Task<IEnumerable<CalendarEvent>> GetEventsAsync(Guid userUid, EventStateEnum statusId, Period period, CancellationToken ct)
	{
		try
		{
			// The list must be materialized before the query, since EF Core translates Contains on
			// it into an SQL IN list.
			var withSubs = await _substitutionsService.GetForSubUsersList(userUid, ct: ct);

			// Both bounds are inclusive and test only DateBegin: with End at 31 March, an event
			// beginning 31 March and ending in April is returned.
			return await _sphereContext.CalEvent
				.AsNoTracking()
				.Where(x => x.StatusId == (int)statusId &&
				            (period.Start == null || x.DateBegin >= period.Start.Value) &&
				            (period.End == null || x.DateBegin <= period.End.Value) &&
				            (
					            withSubs.Contains(x.InitiatorUid) ||
					            x.CalEventMember.Any(y => withSubs.Contains(y.UserUid))
				            )
				)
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
		}
		catch (Exception e)
		{
			_logger.LogError(e, $"Ошибка получения событий для пользователя {userUid}");

			// Callers get null, not an empty sequence, on any exception, cancellation included.
			return null;
		}
	}
}
