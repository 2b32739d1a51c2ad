/*
 * Stores API key records in a distributed cache under two entries: the full record keyed by
 * integer id, and a uid-to-id mapping. A lookup by uid therefore takes two reads. Every method
 * catches exceptions, logs a warning and returns null or false, so cache errors do not reach
 * callers. Deletion first reads the record to learn its uid.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.OpenApi.Repository.Cache;

/// <inheritdoc />
[SphereService(ServiceLifetime.Scoped)]
public class OpenApiCache : CacheService
{
    private readonly ILogger<OpenApiCache> _logger;

    /// <inheritdoc />
    public OpenApiCache(IDistributedCache cache, ILogger<OpenApiCache> logger) : base(cache)
    {
        _logger = logger;
    }

    /// <summary>
    /// Получить информацию о токене по id
    /// </summary>
    public async Task<OpenApiKey?> GetTokenInfo(int tokenInfoId, CancellationToken ct)
    {
        try
        {
            var res = await GetEntry<OpenApiKey>(CacheKeys.OpenApiKey(tokenInfoId), ct);
            return res;
        }
        catch (Exception e) 
        {
            _logger.LogWarning(e, $"Ошибка получения из кэша инфо о ключе {tokenInfoId}");
            return null;
        }
    }

    /// <summary>
    /// Получить информацию о токене по uid
    /// </summary>
    public async Task<OpenApiKey?> GetTokenInfo(Guid tokenInfoUid, CancellationToken ct)
    {
        try
        {
            // With no mapping for the uid, the method returns null without a second read.
            var id = await GetEntry<int?>(CacheKeys.OpenApiKeyId(tokenInfoUid), ct);
            if (!id.HasValue) return null;
            // The id overload has its own try/catch, so errors there are logged with the id and
            // come back as null.
            var res = await GetTokenInfo(id.Value, ct);
            return res;
        }
        catch (Exception e) 
        {
            _logger.LogWarning(e, $"Ошибка получения из кэша инфо о ключе {tokenInfoUid}");
            return null;
        }
    }

    /// <summary>
    /// Обновить/записать в кэш кэш для токена
    /// </summary>
    public async Task<OpenApiKey?> UpdateTokenInfo(OpenApiKey tokenInfo)
    {
        try
        {
            // The record is written before the mapping. If the second write throws, the method
            // returns null even though the record is already stored.
            await SetEntry(CacheKeys.OpenApiKey(tokenInfo.Id), tokenInfo);
            await SetEntry(CacheKeys.OpenApiKeyId(tokenInfo.Uid), tokenInfo.Id);
            return tokenInfo;
        }
        catch (Exception e) 
        {
            _logger.LogWarning(e, $"Ошибка обновления в кэшэ инфо о ключе {tokenInfo.Name}");
            return null;
        }
    }

    /// <summary>
    /// Удалить кэш для токена
    /// </summary>
    public async Task<bool> DeleteTokenInfo(int tokenInfoId)
    {
        try
        {
            // The uid is only known from the cached record. If that record is absent or
            // unreadable, nothing is removed and the method still returns true.
            var key = await GetTokenInfo(tokenInfoId, CancellationToken.None);
            if (key != null)
            {
                await RemoveEntry(CacheKeys.OpenApiKeyId(key.Uid));
                await RemoveEntry(CacheKeys.OpenApiKey(key.Id));
            }

            return true;
        }
        catch (Exception e) 
        {
            _logger.LogWarning(e, $"Ошибка удаления в кэше инфо о ключе {tokenInfoId}");
            return false;
        }
    }
}
