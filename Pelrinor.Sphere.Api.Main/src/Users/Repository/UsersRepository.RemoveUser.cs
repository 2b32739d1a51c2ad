/*
 * Deletes a user by Guid together with their org-unit memberships and role assignments, then
 * evicts the user from the cache. Returns true when the user was deleted or did not exist, and
 * false when any step threw, after logging the error.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;

// ReSharper disable MethodOverloadWithOptionalParameter

namespace Pelrinor.Sphere.Api.Main.Services.Users.Repository;

/// <summary>
/// Доступ до данных пользователя и его групп.
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public partial class UsersRepository
{
    /// <summary>
    /// Удаление пользователя
    /// </summary>
    /// <param name="userUid">Guid пользователя для удаления</param>
    /// <param name="ct">Токен отмены задачи</param>
    public async Task<bool> RemoveUser(Guid userUid, CancellationToken ct)
    {
        try
        {
            var existsUser = await _sphereContext.SecUser.Where(x => x.Uid == userUid).FirstOrDefaultAsync(ct);
            // A missing user is not treated as an error: deletion is skipped and the method still
            // returns true.
            if (existsUser != null)
            {
                // These link rows are only marked for deletion; nothing reaches the database until
                // SaveChangesAsync below.
                _sphereContext.OrgUnitUser.RemoveRange(_sphereContext.OrgUnitUser.Where(x => x.UserUid == existsUser.Uid));
                _sphereContext.SecUserRole.RemoveRange(_sphereContext.SecUserRole.Where(x => x.UserUid == existsUser.Uid));
                _sphereContext.Remove(existsUser);
                await _sphereContext.SaveChangesAsync(ct);
                // Eviction runs only after the save succeeds, so a failed save leaves the cache
                // entry in place.
                await _cache.RemoveUser(existsUser.Uid);
            }
            return true;
        }
        catch (Exception e)
        {
            // Cancellation through ct is also caught here and yields false.
            _logger.LogError(e, $"Ошибка удаления пользователя по Guid {userUid}");
            return false;
        }
    }
}
