/*
 * Reads calendars and event comments for the calendar events repository through untracked,
 * read-only queries. For calendars, the substitutions service turns the user into a list of users
 * for calendar substitutions, and the roles service collects those users' roles. Calendar role
 * rows are then matched on role and access mode. Both methods log any exception and return null,
 * so callers must tell null apart from an empty result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.CalendarEvents;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Pelrinor.Sphere.Api.Main.Services.Roles;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Calendar = Pelrinor.Sphere.Api.Data.Models.CalCalendar;

namespace Pelrinor.Sphere.Api.Main.Services.CalendarEvents.Repository;

public partial class CalendarEventsRepository
{
	/// <summary>
	/// Возвращает список календарей для пользователя
	/// </summary>
	/// <param name="userUid">Uid пользователя</param>
	/// <param name="accessMode">Режим доступа(<see cref="EventCalendarRoleAccessModeTypes"/>)</param>
	public async Task<IEnumerable<Calendar>> GetCalendarListForUserAsync(Guid userUid, int accessMode, CancellationToken ct = default)
	{
		try
		{
			var subUsers = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Calendars, ct);

			var roles = await _rolesService.GetRolesForUsers(subUsers, ct);

			// EnumExt turns the accessMode value into a list of mode values; None is removed so
			// role rows stored with None never match.
			var accessModes = EnumExt
				.GetEnumList<EventCalendarRoleAccessModeTypes>(accessMode)
				.Where(x => x != (int)EventCalendarRoleAccessModeTypes.None);

			// The join yields one row per matching role; Distinct lists a calendar reachable through
			// several roles or access modes once.
			var calendars = await
				(
					from calendar in _sphereContext.CalCalendar
					.AsNoTracking()

					join role in _sphereContext.CalCalendarRole on calendar.Id equals role.CalendarId

					where roles.Contains(role.RoleUid) && accessModes.Contains(role.AccessMode)

					select new Calendar
					{
						// Only these three columns are projected; every other Calendar property
						// keeps its default value.
						Id = calendar.Id,
						Name = calendar.Name,
						Comment = calendar.Comment
					}
				).Distinct().ToArrayAsync(ct);

			return calendars;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"Ошибка получения списка календарей для пользователя {userUid} с доступом {accessMode}");
			// Any exception, cancellation included, ends here, so the caller gets null instead of
			// an error.
			return null;
		}
	}

	/// <summary>
	/// Возвращает список комментариев для события по ID
	/// </summary>
	/// <param name="eventId">ID события</param>
	public async Task<IEnumerable<EventComment>> GetEventCommentsList(int eventId, CancellationToken ct = default)
	{
		try
		{
			// No ordering is applied, so comments come back in whatever order the database
			// returns.
			var comments = await
			(
				from comment in _sphereContext.CalEventComment
				.AsNoTracking()

				where comment.EventId == eventId

				select new EventComment
				{
					// When AuthorU is absent the author gets a fixed system name, and a null
					// AuthorUid becomes Guid.Empty.
					Id = comment.Id,
					Comment = comment.Comment,
					DateAdd = comment.DateAdd,
					AuthorTypeId = comment.AuthorTypeId,
					Author = new EventMember
					{
						UserUid = comment.AuthorUid ?? default,
						UserName = comment.AuthorU == null ? "Автоматическая система" : comment.AuthorU.Displaytxt,
					},
				}
			).ToArrayAsync(ct);

			return comments;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"Ошибка получения списка комментариев для события {eventId}");
			// Same null-on-failure contract as the calendar list.
			return null;
		}
	}
}
