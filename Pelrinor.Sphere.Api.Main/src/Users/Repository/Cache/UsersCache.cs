/*
 * Caches users in a distributed cache under two keys: the user itself by uid, and a login-to-uid
 * index. A lookup by login resolves the uid through the index, then reads the user by uid. Update
 * writes both keys and removal deletes both. Errors and missing arguments are logged and returned
 * as null or false rather than thrown.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.Users.Repository.Cache;

[SphereService(ServiceLifetime.Scoped)]
public class UsersCache : CacheService
{
    private readonly ILogger<UsersCache> _logger;
    public UsersCache(IDistributedCache cache, ILogger<UsersCache> logger) : base(cache)
    {
        _logger = logger;
    }
    /// <summary>
    /// Вернуть пользователя по uid
    /// </summary>
    public async Task<SecUser?> GetUser(Guid userUid, CancellationToken ct)
    {
        // An empty Guid counts as a missing argument, so the cache is never queried with it.
        if (userUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка получения пользователя по Guid без указания Guid");
            return null;
        }
        try
        {
            var result = await GetEntry<SecUser>(CacheKeys.UserByUid(userUid), ct);
            return result;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения пользователя по Guid {userUid} из кэша");
            return null;
        }
    }
    /// <summary>
    /// Вернуть пользователя по логину
    /// </summary>
    public async Task<SecUser?> GetUser(string userLogin,
        CancellationToken ct)
    {
        if (string.IsNullOrEmpty(userLogin))
        {
            _logger.LogInformation("Попытка получения пользователя по логину без указания логина");
            return null;
        }
        try
        {
            // The login key holds only the uid, so a lookup by login costs two cache reads.
            var userUid = await GetEntry<Guid>(CacheKeys.UserUidByLogin(userLogin), ct);
            // An empty uid means the login index has no usable entry.
            if (userUid == Guid.Empty)
            {
                return null;
            }
            return await GetUser(userUid, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения пользователя по логину {userLogin} из кэша");
            return null;
        }
    }
    /// <summary>
    /// Обновить/создать пользователя
    /// </summary>
    public async Task<SecUser?> UpdateUser(SecUser user)
    {
        if (user == null)
        {
            _logger.LogInformation("Попытка обновления несуществующего пользователя");
            return null;
        }
        try
        {
            // The user entry is written before the index. If the index write then fails, the user
            // stays cached by uid but the method returns null.
            await SetEntry(CacheKeys.UserByUid(user.Uid), user);
            // A user without a login is cached by uid only and cannot be found by login.
            if (!string.IsNullOrEmpty(user.Login))
            {
                await SetEntry(CacheKeys.UserUidByLogin(user.Login), user.Uid);
            }
            return user;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка обновления пользователя {user.Uid} в кэше");
            return null;
        }
    }

    public async Task<bool> RemoveUser(Guid userUid)
    {
        if (userUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка получения пользователя по Guid без указания Guid");
            return false;
        }
        try
        {
            // The cached user is read first because its login is needed to build the index key to
            // delete.
            var user = await GetEntry<SecUser?>(CacheKeys.UserByUid(userUid));
            if (user == null)
            {
                // Nothing is cached for this uid, which counts as a successful removal.
                return true;
            }
            await RemoveEntry(CacheKeys.UserByUid(userUid));
            if (!string.IsNullOrEmpty(user.Login))
            {
                await RemoveEntry(CacheKeys.UserUidByLogin(user.Login));
            }
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка удаления пользователя по Guid {userUid} из кэша");
            return false;
        }
    }
}
