/*
 * Deletes calendar event members, comments and subscribers by id through the class's shared
 * context, saving at once and turning any exception into a logged error and a false result.
 */
namespace Pelrinor.Sphere.Api.Main.Services.CalendarEvents.Repository;

using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.CalendarEvents;
using Microsoft.Extensions.Logging;
using Models = Pelrinor.Sphere.Api.Data.Models;

public partial class CalendarEventsRepository
{
    /// <summary>
    /// Returns true even if no member has this id, because the filtered query then marks nothing
    /// and saving succeeds.
    /// </summary>
    public async Task<bool> RemoveCalendarEventMember(int memberId, CancellationToken ct = default)
    {
        try
        {
            this._sphereContext.CalEventMember.RemoveRange(this._sphereContext.CalEventMember.Where(x => x.Id == memberId));
            // A cancelled token throws inside the try, so cancellation is also logged as an error
            // and reported as false.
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
            // Comment removal follows the same query, save and catch steps as member removal.
            this._sphereContext.CalEventComment.RemoveRange(this._sphereContext.CalEventComment.Where(x => x.Id == commentId));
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
            // As above, a missing subscriber id still yields true.
            this._sphereContext.CalEventSubscriber.RemoveRange(this._sphereContext.CalEventSubscriber.Where(x => x.Id == subscriberId));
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
