/*
 * Looks up a user by uid or by login, trying the cache first and falling back to a no-tracking
 * database query. The query result is not written back to the cache. A query exception is logged
 * and returned as null, so null covers not found, empty input and failure alike.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.File.Services.Users.Repository.Cache;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.File.Services.Users.Repository;

public class UsersRepository
{
    private readonly sphereContext _sphereContext;
    private readonly UsersCache _cache;
    private readonly ILogger<UsersRepository> _logger;

    public UsersRepository(sphereContext sphereContext, UsersCache cache, ILogger<UsersRepository> logger)
    {
        _sphereContext = sphereContext;
        _cache = cache;
        _logger = logger;
    }

    public async Task<SecUser?> GetUser(Guid userUid, CancellationToken ct)
    {
        // An empty guid returns null without touching the cache or the database.
        if (userUid == Guid.Empty)
            return null;

        var cachedValue = await _cache.GetUser(userUid, ct);

        if (cachedValue != null)
            return cachedValue;
        
        try
        {
            // Only Uid, Login and MainOrg are read, so every other SecUser member keeps its default.
            var value = await _sphereContext.SecUser
                .AsNoTracking()
                .Where(x => x.Uid == userUid)
                .Select(x => new SecUser
                {
                    Uid = x.Uid,
                    Login = x.Login,
                    MainOrg = x.MainOrg
                })
                .FirstOrDefaultAsync(ct);

            return value;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения пользователя {userUid}");
        }

        return null;
    }

    public async Task<SecUser?> GetUser(string userLogin, CancellationToken ct)
    {
        // Lowercasing and trimming first gives the cache key and the query the same normalized
        // login; a null login throws here, before the try block.
        userLogin = userLogin.ToLower().Trim();
        
        // A login made only of whitespace becomes empty after trimming and returns null.
        if (string.IsNullOrEmpty(userLogin))
            return null;

        var cachedValue = await _cache.GetUser(userLogin, ct);

        if (cachedValue != null)
            return cachedValue;
        
        try
        {
            // Only the stored login is lowercased for the comparison, since the argument is
            // already normalized; the projection takes just Uid and Login, so MainOrg keeps its
            // default, unlike in the uid lookup.
            var value = await _sphereContext.SecUser
                .AsNoTracking()
                .Where(x => x.Login != null && x.Login.ToLower().Equals(userLogin))
                .Select(x => new SecUser
                {
                    Uid = x.Uid,
                    Login = x.Login
                })
                .FirstOrDefaultAsync(ct);

            return value;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения пользователя {userLogin}");
        }

        return null;
    }
    
}
