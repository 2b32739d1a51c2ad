/*
 * Reads a calendar event and its members as read-only projections, logging any exception and
 * returning null instead of throwing. GetEvent looks an event up by its Guid and builds the full
 * event with initiator, members and subscribers. GetEventMembers takes the integer Id that
 * GetEvent's result carries and returns only the members.
 */
using Pelrinor.Sphere.Api.Data.CalendarEvents;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.CalendarEvents.Repository;

/// <summary>
/// Репозиторий календаря событий.
/// </summary>
public partial class CalendarEventsRepository
{
	/// <summary>
	/// Получение события.
	/// </summary>
	public async Task<Api.Data.CalendarEvents.CalendarEvent?> GetEvent(Guid eventUId, CancellationToken ct)
	{
		try
		{
			// A missing Uid also yields null, so callers cannot tell "not found" from a failed
			// query.
			return await _sphereContext.CalEvent
				.AsNoTracking()
				.Where(x => x.Uid == eventUId)
				.Select(x => new Api.Data.CalendarEvents.CalendarEvent
				{
					Id = x.Id,
					Uid = x.Uid,
					Subject = x.Subject,
					Comment = x.Comment,
					Period = new()
					{
						Start = x.DateBegin,
						End = x.DateEnd
					},
					StatusId = x.StatusId,
					Initiator = new()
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
				.FirstOrDefaultAsync(ct)
				.ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			// Cancellation through ct also lands here, so it returns null rather than throwing.
			_logger.LogError(exception, $"Ошибка получения события {eventUId}");
			return null;
		}
	}

	/// <summary>
	/// Получение списка участников события.
	/// </summary>
	public async Task<IEnumerable<EventMember>?> GetEventMembers(int eventId, CancellationToken ct)
	{
		try
		{
			// An event without members yields an empty array; null only means the query threw.
			return await _sphereContext.CalEventMember
				.AsNoTracking()
				.Where(x => x.EventId == eventId)
				.Select(x => new EventMember
				{
					Id = x.Id,
					IsResponsible = x.IsResponsible,
					UserUid = x.UserUid,
					UserName = x.UserU.Displaytxt
				})
				.ToArrayAsync(ct)
				.ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			_logger.LogError(exception, $"Ошибка получения списка участников события {eventId}");
			return null;
		}
	}
}
