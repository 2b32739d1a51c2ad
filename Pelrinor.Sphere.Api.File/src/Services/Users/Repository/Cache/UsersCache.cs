/*
 * Reads users back from a distributed cache, where each user is stored as JSON under its uid key
 * and a login key holds that user's uid, also as JSON. A lookup by login takes two reads: first
 * login to uid, then uid to user. Any cache or deserialization failure is logged and returned as
 * null, so callers see it the same way as a miss.
 */
using System.Text.Json;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.Extensions.Caching.Distributed;

namespace Pelrinor.Sphere.Api.File.Services.Users.Repository.Cache;

public class UsersCache
{
    private readonly IDistributedCache _cache;
    private readonly ILogger<UsersCache> _logger;

    /// <summary>
    /// Built anew on each access, so the absolute expiry is five hours after the moment the
    /// property is read, not after startup.
    /// </summary>
    public static DistributedCacheEntryOptions Options =>
        new() { AbsoluteExpiration = new DateTimeOffset(DateTime.UtcNow.AddHours(5)) };

    public UsersCache(IDistributedCache cache, ILogger<UsersCache> logger)
    {
        _cache = cache;
        _logger = logger;
    }

    public async Task<SecUser?> GetUser(Guid userUid, CancellationToken ct)
    {
        try
        {
            var jsonValue = await _cache.GetStringAsync(Keys.UserByUid(userUid), ct);

            if (jsonValue != null)
                return JsonSerializer.Deserialize<SecUser>(jsonValue, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения пользователя {Keys.UserByUid(userUid)} из кэша");
        }

        return null;
    }

    public async Task<SecUser?> GetUser(string? userLogin, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(userLogin))
            return null;

        try
        {
            var cachedUidValue = await _cache.GetStringAsync(Keys.UserUidByLogin(userLogin), ct);

            if (string.IsNullOrEmpty(cachedUidValue))
                return null;

            // The uid entry is parsed as JSON, so it must be a quoted guid string; an unparseable
            // value throws and is logged below.
            var uid = JsonSerializer.Deserialize<Guid>(cachedUidValue, (JsonSerializerOptions?)null);

            if (uid == Guid.Empty)
                return null;

            var cached = await _cache.GetStringAsync(Keys.UserByUid(uid), ct);

            if (cached == null)
                return null;

            return JsonSerializer.Deserialize<SecUser>(cached, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения пользователя {Keys.UserUidByLogin(userLogin)} из кэша");
        }

        return null;
    }
}
