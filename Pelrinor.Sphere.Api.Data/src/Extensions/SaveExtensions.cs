using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Data.Extensions;

public static class SaveExtensions
{
    /// <summary>
    /// Saves the changes; a refused save gives false and leaves none of them tracked, so the
    /// context can go on.
    /// </summary>
    public static async Task<bool> TrySaveChangesAsync(this DbContext context, CancellationToken ct = default)
    {
        try
        {
            await context.SaveChangesAsync(ct);
            return true;
        }
        catch (DbUpdateException)
        {
            context.ChangeTracker.Clear();
            return false;
        }
    }

    /// <summary>
    /// The same moment with no time zone (Kind Unspecified), as "timestamp without time zone" holds it.
    /// </summary>
    public static DateTime RemoveTimezone(this DateTime value) => DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
}
