/*
 * Keeps a user's favourites as rows that pair a user with an object and its type in the Favourites
 * set of the database context. Adding is idempotent per user and object. Removal reports whether
 * anything was there. Both methods log database failures and answer false instead of throwing.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Favorites;

/// <summary>
/// Избранное пользователя (Favourites): объект с его типом.
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class FavoritesService
{
    private readonly sphereContext _sphereContext;
    private readonly ILogger<FavoritesService> _logger;

    public FavoritesService(sphereContext sphereContext, ILogger<FavoritesService> logger)
    {
        _sphereContext = sphereContext;
        _logger = logger;
    }

    /// <summary>
    /// Добавить объект в избранное; объект, уже стоящий в избранном, не добавляется второй раз
    /// </summary>
    public async Task<bool> AddToFavorites(Guid userUid, Guid objUid, int objType, CancellationToken ct)
    {
        try
        {
            // The check compares only user and object, not objType. An object already favourited
            // under another type is left as it is, and its stored type is not changed.
            if (!await _sphereContext.Favourites.AnyAsync(x => x.UserUid == userUid && x.ObjUid == objUid, ct))
            {
                _sphereContext.Favourites.Add(new Favourites { UserUid = userUid, ObjUid = objUid, ObjType = objType });
                await _sphereContext.SaveChangesAsync(ct);
            }
            // Also true when the row already existed, so a caller cannot tell a new favourite from
            // a repeated request.
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка добавления объекта {objUid} в избранное пользователя {userUid}");
            return false;
        }
    }

    /// <summary>
    /// Убрать объект из избранного; false, если его там не было
    /// </summary>
    public async Task<bool> RemoveFromFavorites(Guid userUid, Guid objUid, CancellationToken ct)
    {
        try
        {
            // Every matching row is loaded, so duplicate rows for the same user and object are all
            // removed in one save.
            var favourites = await _sphereContext.Favourites.Where(x => x.UserUid == userUid && x.ObjUid == objUid).ToArrayAsync(ct);
            if (favourites.Length == 0)
            {
                _logger.LogInformation($"Объект {objUid} не найден в избранном пользователя {userUid}");
                return false;
            }

            _sphereContext.Favourites.RemoveRange(favourites);
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка удаления объекта {objUid} из избранного пользователя {userUid}");
            return false;
        }
    }
}
