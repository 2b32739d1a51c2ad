/*
 * Stores and reads API access keys in the database through the scoped sphereContext and keeps a
 * copy of each key in OpenApiCache. Reads of a single key, by id or by Guid, check the cache first
 * and fall back to the database, caching any row they find. Each write (add, edit, key issue,
 * delete) saves to the database first and only then updates or removes the cache entry, so a
 * failed save leaves the cache as it was. The paged list reads the database alone. Every public
 * method catches all exceptions, logs them and returns null or false instead of throwing.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.OpenApi.Repository.Cache;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.OpenApi.Repository;

[SphereService(ServiceLifetime.Scoped)]
public class OpenApiRepository
{
    private readonly sphereContext _sphereContext;
    private readonly OpenApiCache _cache;
    private readonly ILogger<OpenApiRepository> _logger;

    public OpenApiRepository(sphereContext sphereContext, OpenApiCache cache, ILogger<OpenApiRepository> logger)
    {
        _sphereContext = sphereContext;
        _cache = cache;
        _logger = logger;
    }

    /// <summary>
    /// получение списка токенов с лимитом
    /// </summary>
    /// <param name="limit"></param>
    /// <param name="offset"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<IEnumerable<OpenApiKey>> GetAllTokens(int limit, int offset, CancellationToken ct)
    {
        try
        {
            IQueryable<OpenApiKey> q = _sphereContext.OpenApiKey.AsNoTracking();
            IQueryable<SecUser> u = _sphereContext.SecUser.AsNoTracking();
            // Both joins are inner joins, so a key whose generator uid or creator uid matches no
            // SecUser row is left out of the list. The projection copies the key's columns and
            // adds the display names of those two users.
            var qraw = q.Join(u, key => key.GeneratedByUserUid, generator => generator.Uid,
                    ((key, generator) => new { key, generator }))
                .Join(_sphereContext.SecUser.AsNoTracking(), h1 => h1.key.CreatorUserUid, creator => creator.Uid,
                    (h1, creator) => new OpenApiKey()
                    {
                        ApiKey = h1.key.ApiKey,
                        ApiKeyDateUpdate = h1.key.ApiKeyDateUpdate,
                        CreatorUserName = creator.Displaytxt,
                        CreatorUserUid = h1.key.CreatorUserUid,
                        DateCreate = h1.key.DateCreate,
                        GeneratedByUserName = h1.generator.Displaytxt,
                        GeneratedByUserUid = h1.key.GeneratedByUserUid,
                        Id = h1.key.Id,
                        Name = h1.key.Name,
                        Role = h1.key.Role,
                        Uid = h1.key.Uid
                    });

            // A limit of zero or less returns every row and ignores offset. With a positive limit
            // the offset rows are skipped first: limit 10 with offset 20 yields the 21st to 30th
            // rows in the order the database returns them.
            var qlimit = limit > 0
                ? offset > 0 ? qraw.Skip(offset).Take(limit) : qraw.Take(limit)
                : qraw;
            var res = await qlimit.ToArrayAsync(ct);
            return res;
        }
        catch (Exception e)
        {
            _logger.LogError(e,"Ошибка полуения списка ключей");
            // Failure gives null, not an empty list, so callers can tell an error from an empty
            // table.
            return null;
        }
    }

    /// <summary>
    /// получение токена
    /// </summary>
    /// <param name="tokenId"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<OpenApiKey> GetToken(int tokenId, CancellationToken ct)
    {
        try
        {
            // On a cache hit the cached copy is returned and the database is not queried.
            var token = await _cache.GetTokenInfo(tokenId, ct);
            if (token == null)
            {
                var found = await _sphereContext.OpenApiKey.AsNoTracking().FirstOrDefaultAsync(x => x.Id == tokenId, ct);
                // Only rows that exist are cached, so an id with no row reaches the database on
                // every call.
                if (found != null)
                {
                    await _cache.UpdateTokenInfo(found);
                }

                return found;
            }

            return token;
        }
        catch (Exception e)
        {
            _logger.LogError(e,$"Ошибка получения ключа {tokenId}");
            return null;
        }
    }

    /// <summary>
    /// получение токена
    /// </summary>
    /// <param name="tokenUid"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<OpenApiKey> GetToken(Guid tokenUid, CancellationToken ct)
    {
        try
        {
            // An empty Guid is turned away before the cache and the database are touched, and it
            // is logged as information rather than as an error.
            if (tokenUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения ключа по Guid без указания Guid");
                return null;
            }
            var token = await _cache.GetTokenInfo(tokenUid, ct);
            if (token == null)
            {
                // Same cache fill as the id overload, looked up by Uid instead of Id.
                var found = await _sphereContext.OpenApiKey.AsNoTracking().FirstOrDefaultAsync(x => x.Uid == tokenUid, ct);
                if (found != null)
                {
                    await _cache.UpdateTokenInfo(found);
                }

                return found;
            }

            return token;
        }
        catch (Exception e)
        {
            _logger.LogError(e,$"Ошибка получения токена {tokenUid}");
            return null;
        }
    }

    /// <summary>
    /// добавление нового токена доступа к API
    /// </summary>
    /// <param name="tokenInfo"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<OpenApiKey> AddToken(OpenApiKey tokenInfo, CancellationToken ct)
    {
        try
        {
            // Id is reset to its unset value so the database assigns it. The key fields are
            // cleared so a new entry never carries a key, which in this class is written only by
            // UpdateJwtToken. DateCreate uses the server's local time.
            tokenInfo.Id = 0;
            tokenInfo.DateCreate = DateTime.Now;
            tokenInfo.ApiKey = null;
            tokenInfo.ApiKeyDateUpdate = null;

            _sphereContext.OpenApiKey.Add(tokenInfo);
            await _sphereContext.SaveChangesAsync(ct);
            // Stops tracking the saved entity, so a later SaveChanges on the same scoped context
            // does not write it again, and UpdateJwtToken can attach its stub with the same id.
            _sphereContext.Entry(tokenInfo).State = EntityState.Detached;

            // The object cached and returned is the one just saved, with the Id set by the save.
            await _cache.UpdateTokenInfo(tokenInfo);
            return tokenInfo;
        }
        catch (Exception e)
        {
            _logger.LogError(e,"Ошибка добавления инфо о токене");
            return null;
        }
    }

    /// <summary>
    /// обновление информации о токене
    /// </summary>
    /// <param name="tokenInfo"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<OpenApiKey> UpdateTokenInfo(OpenApiKey tokenInfo, CancellationToken ct)
    {
        try
        {
            // A non-positive id and an id with no row both give null without saving anything.
            if (tokenInfo.Id <= 0)
            {
                return null;
            }

            // This existence check runs synchronously and is not passed ct.
            if (!_sphereContext.OpenApiKey.Any(x => x.Id == tokenInfo.Id))
            {
                return null;
            }

            // Update marks every column as modified. The three lines below unmark the key, its
            // date and the issuing user, so this method changes all other fields but keeps those
            // three as stored.
            _sphereContext.OpenApiKey.Update(tokenInfo);
            _sphereContext.Entry(tokenInfo).Property(x=>x.ApiKey).IsModified = false;
            _sphereContext.Entry(tokenInfo).Property(x=>x.ApiKeyDateUpdate).IsModified = false;
            _sphereContext.Entry(tokenInfo).Property(x=>x.GeneratedByUserUid).IsModified = false;
            await _sphereContext.SaveChangesAsync(ct);
            // The stored row is read back, so the cache gets the key, its date and issuer kept
            // above rather than the caller's values (a caller's object holds no key).
            await _sphereContext.Entry(tokenInfo).ReloadAsync(ct);

            await _cache.UpdateTokenInfo(tokenInfo);
            return tokenInfo;
        }
        catch (Exception e)
        {
            _logger.LogError(e,$"Ошибка обновления инфо о токене {tokenInfo.Name}");
            return null;
        }
    }

    /// <summary>
    /// зафиксировать обновление ключа api
    /// </summary>
    /// <param name="tokenId"></param>
    /// <param name="key"></param>
    /// <param name="createKeyDate"></param>
    /// <param name="generatedUserUid"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<OpenApiKey?> UpdateJwtToken(int tokenId, string key, DateTime createKeyDate, Guid? generatedUserUid, CancellationToken ct)
    {
        try
        {
            if (tokenId <= 0)
            {
                return null;
            }

            // A stub entity: only Id and the three key fields are set, and every other property
            // keeps its default value.
            var token = new OpenApiKey()
            {
                Id = tokenId,
                ApiKey = key,
                ApiKeyDateUpdate = createKeyDate,
                GeneratedByUserUid = generatedUserUid
            };
            // Attach tracks the stub as Unchanged. After only these three properties are marked,
            // the save updates just those columns and never writes the stub's default values. If
            // no row has this id, the save affects no rows and EF Core raises a concurrency
            // exception, which the catch turns into null.
            _sphereContext.OpenApiKey.Attach(token);
            _sphereContext.Entry(token).Property(x => x.ApiKey).IsModified = true;
            _sphereContext.Entry(token).Property(x => x.GeneratedByUserUid).IsModified = true;
            _sphereContext.Entry(token).Property(x => x.ApiKeyDateUpdate).IsModified = true;
            await _sphereContext.SaveChangesAsync(ct);

            // The full row is read back untracked because the stub lacks the other columns. This
            // read is not passed ct, and FirstAsync throws if the row is gone, which also ends in
            // null.
            var found = await _sphereContext.OpenApiKey.AsNoTracking().FirstAsync(x => x.Id == tokenId);
            await _cache.UpdateTokenInfo(found);

            return found;
        }
        catch (Exception e)
        {
            _logger.LogError(e,$"Ошибка обновления jwt токена {tokenId}");
            return null;
        }
    }

    /// <summary>
    /// удаление токена
    /// </summary>
    /// <param name="tokenId"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<bool> DeleteToken(int tokenId, CancellationToken ct)
    {
        try
        {
            // A false result means a non-positive id or an error. Deleting an id that has no row
            // still returns true, so repeated deletes succeed.
            if (tokenId <= 0)
            {
                return false;
            }

            var found = await _sphereContext.OpenApiKey.AsNoTracking().FirstOrDefaultAsync(x => x.Id == tokenId, ct);
            if (found != null)
            {
                // Remove attaches the untracked entity in the Deleted state. The cache entry is
                // dropped only after the delete has been saved.
                _sphereContext.OpenApiKey.Remove(found);
                await _sphereContext.SaveChangesAsync(ct);

                await _cache.DeleteTokenInfo(tokenId);
            }
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e,$"Ошибка удаления токена {tokenId}");
            return false;
        }
    }
}
