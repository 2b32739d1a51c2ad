namespace Pelrinor.Sphere.Api.Main.Services.CalendarEvents.Repository;

using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.CalendarEvents;
using Microsoft.Extensions.Logging;
using Models = Pelrinor.Sphere.Api.Data.Models;

public partial class CalendarEventsRepository
{
    public async Task<Calendar?> UpdateCalendar(Calendar calendar, CancellationToken ct = default)
    {
        // Ids of zero or below cannot match a stored row, so the method returns null without
        // touching the context.
        if (calendar.Id <= 0)
        {
            return null;
        }

        try
        {
            var dbCalendar = new Models.CalCalendar
            {
                Id = calendar.Id,
                Name = calendar.Name,
                Comment = calendar.Comment
            };

            // Attach builds a stub from the Id and tracks it as unchanged, so no read is needed
            // first. If the context already tracks a calendar with this Id, Attach throws, and the
            // catch below returns null.
            _ = this._sphereContext.CalCalendar.Attach(dbCalendar);
            // Only Name and Comment are marked modified, so the UPDATE sets just those two
            // columns. A null Name or Comment is written to the column as null.
            _ = this._sphereContext.Entry(dbCalendar).Property(x => x.Name).IsModified = true;
            _ = this._sphereContext.Entry(dbCalendar).Property(x => x.Comment).IsModified = true;

            _ = await this._sphereContext.SaveChangesAsync(ct);

            // This returns the caller's object, not a reloaded row. If no row has this Id,
            // SaveChangesAsync throws a concurrency exception and the method returns null.
            return calendar;
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, $"Ошибка обновления календаря");

            return null;
        }
    }

    public async Task<bool> RemoveCalendar(int calendarId, CancellationToken ct = default)
    {
        try
        {
            // This loads the rows that match and removes them. If none match, nothing is deleted
            // and the method still returns true.
            _ = this._sphereContext.CalCalendar.RemoveRange(this._sphereContext.CalCalendar.Where(x => x.Id == calendarId));
            _ = await this._sphereContext.SaveChangesAsync(ct);

            return true;
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, $"Ошибка удаления календаря {calendarId}");

            return false;
        }
    }

    /// <summary>
    /// Same stub-and-mark pattern as UpdateCalendar, here for AccessMode only.
    /// </summary>
    public async Task<CalendarRole?> UpdateCalendarRole(CalendarRole role, CancellationToken ct = default)
    {
        if (role.Id <= 0)
        {
            return null;
        }

        try
        {
            var dbRole = new Models.CalCalendarRole
            {
                Id = role.Id,
                AccessMode = role.AccessMode
            };

            _ = this._sphereContext.CalCalendarRole.Attach(dbRole);
            _ = this._sphereContext.Entry(dbRole).Property(x => x.AccessMode).IsModified = true;
            _ = await this._sphereContext.SaveChangesAsync(ct);

            // Detaching stops the context from tracking this stub, which holds only Id and
            // AccessMode. While tracked, a later Attach of a role with the same Id in this context
            // would throw, and later reads could return the partial stub.
            this._sphereContext.Entry(dbRole).State = EntityState.Detached;

            return role;
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, $"Ошибка обновления роли для календаря");

            return null;
        }
    }

    public async Task<bool> RemoveCalendarRole(int roleId, CancellationToken ct = default)
    {
        try
        {
            _ = this._sphereContext.CalCalendarRole.RemoveRange(this._sphereContext.CalCalendarRole.Where(x => x.Id == roleId));
            _ = await this._sphereContext.SaveChangesAsync(ct);

            return true;
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, $"Ошибка удаления роли {roleId} для календаря");

            return false;
        }
    }

    public async Task<bool> RemoveCalendarEventMember(int memberId, CancellationToken ct = default)
    {
        try
        {
            _ = this._sphereContext.CalEventMember.RemoveRange(this._sphereContext.CalEventMember.Where(x => x.Id == memberId));
            _ = await this._sphereContext.SaveChangesAsync(ct);

            return true;
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, $"Ошибка удаления участника {memberId}");

            return false;
        }
    }

    public async Task<bool> RemoveCalendarEventComment(int commentId, CancellationToken ct = default)
    {
        try
        {
            _ = this._sphereContext.CalEventComment.RemoveRange(this._sphereContext.CalEventComment.Where(x => x.Id == commentId));
            _ = await this._sphereContext.SaveChangesAsync(ct);

            return true;
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, $"Ошибка удаления комментария {commentId}");

            return false;
        }
    }

    public async Task<bool> RemoveCalendarEventSubscriber(int subscriberId, CancellationToken ct = default)
    {
        try
        {
            _ = this._sphereContext.CalEventSubscriber.RemoveRange(this._sphereContext.CalEventSubscriber.Where(x => x.Id == subscriberId));
            _ = await this._sphereContext.SaveChangesAsync(ct);

            return true;
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, $"Ошибка удаления подписчика {subscriberId}");

            return false;
        }
    }
}
