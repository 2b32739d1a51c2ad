/*
 * Provides user lookups for a partial repository class: trust relationships for a given user,
 * single-user reads by login or Guid, a batch read by Guid, and a user count. The single-user
 * reads check _cache first and fall back to _sphereContext, writing any database hit back into the
 * cache. The list and count queries go straight to the database. Every method catches any
 * exception, logs it through _logger and returns null, so callers must treat null as failure.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.Users;
using Pelrinor.Sphere.Api.LazyLoad;
using Pelrinor.Sphere.Api.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Users.Repository
{
    public partial class UsersRepository
    {
        /// <summary>
        /// Получение списка пользователей, для которых заданный пользователь является доверенным лицом
        /// </summary>
        public async Task<IEnumerable<TrustUser>?> GetTrustUsersList(Guid userUid, 
            bool withDisabled = false, CancellationToken ct = default)
        {
            try
            {
                // Joins sender-list rows to users where SubUid equals Uid, and keeps rows whose
                // MainUid is the given user. The (bool?) cast compared with true makes a null
                // IsActive count as inactive. Such users are excluded unless withDisabled is set.
                var trustUsers = await _sphereContext.SecUserSendersList.AsNoTracking()
                    .Join(
                        _sphereContext.SecUser.AsNoTracking(),
                            usersTrusts => usersTrusts.SubUid,
                            users => users.Uid,
                            (usersTrusts, users) => new { usersTrusts, users }
                    )
                    .Where(h__TransparentIdentifier0 => h__TransparentIdentifier0.usersTrusts.MainUid == userUid && (withDisabled || (bool?)h__TransparentIdentifier0.users.IsActive == true))
                    .Select(h__TransparentIdentifier0 => new TrustUser
                    {
                        User = new SecUser
                        {
                            Id = h__TransparentIdentifier0.users.Id,
                            Uid = h__TransparentIdentifier0.users.Uid,
                            Firstname = h__TransparentIdentifier0.users.Firstname,
                            Middlename = h__TransparentIdentifier0.users.Middlename,
                            Lastname = h__TransparentIdentifier0.users.Lastname,
                            JobRole = h__TransparentIdentifier0.users.JobRole,
                            Displaytxt = h__TransparentIdentifier0.users.Displaytxt
                        },
                        CanSignDocs = h__TransparentIdentifier0.usersTrusts.CanSignDocs
                    })
                    .ToArrayAsync(ct);
                // No matches gives an empty array, not null. Null comes only from the catch block.
                return trustUsers;
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, $"Ошибка получения списка пользователей, для которых пользователь {userUid} доверенное лицо");
                return null;
            }
        }

        /// <summary>
        /// Получение данных о пользователе по логину
        /// </summary>
        public async Task<SecUser?> GetUserCertInfo(string userLogin, CancellationToken ct = default)
        {
            try
            {
                // Trimming before both the cache lookup and the database lookup makes " ivan " and
                // "ivan" resolve to the same entry. A null login makes Trim throw, which the catch
                // turns into a logged error and a null result.
                userLogin = userLogin.Trim();

                var user = await _cache.GetUser(userLogin, ct);

                if (user is null)
                {
                    // Runs only on a cache miss. The result is written back only when a user is
                    // found, so lookups for an unknown login reach the database on every call.
                    user = await _getUserByLogin(_sphereContext, userLogin, ct);

                    if (user is not null)
                    {
                        //Обновим объект в Redis
                        await _cache.UpdateUser(user);
                    }
                }

                // Null here means either an unknown user or a failure, and the caller cannot tell
                // which.
                return user;
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, $"Ошибка получения пользователя по логину {userLogin}");
                return null;
            }
        }

        /// <summary>
        /// Получение данных о пользователе по Guid
        /// </summary>
        public async Task<SecUser?> GetUserCertInfo(Guid userUid, CancellationToken ct = default)
        {
            try
            {
                var user = await _cache.GetUser(userUid, ct);

                if (user is null)
                {
                    // Same cache-miss fallback as the login overload, keyed by Guid. Misses are
                    // not cached either.
                    user = await _getUserByUid(_sphereContext, userUid, ct);

                    if (user is not null)
                    {
                        //Обновим объект в Redis
                        await _cache.UpdateUser(user);
                    }
                }

                return user;
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, $"Ошибка получения пользователя по Guid {userUid}");
                return null;
            }
        }

        public async Task<IEnumerable<SecUser>?> GetUsersCertInfo(IEnumerable<Guid> userUids, 
            CancellationToken ct = default)
        {
            try
            {
                // EF Core turns Contains over userUids into an IN list. Duplicate Guids still
                // yield one row per user, and unknown Guids are simply absent. Only Id, Uid and
                // Displaytxt are filled; other properties keep their defaults.
                var users = await _sphereContext.SecUser.AsNoTracking()
                    .Where(u => userUids.Contains(u.Uid))
                    .Select(x => new SecUser { Id = x.Id, Uid = x.Uid, Displaytxt = x.Displaytxt })
                    .ToArrayAsync(ct);

                return users;
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, $"Ошибка получения списка пользователей по Guid[]");
                return null;
            }
        }

        public async Task<int?> GetUsersCount(LazyLoadArgs args, CancellationToken ct = default)
        {
            try
            {
                // A successful call returns the count, where 0 means no matching users. Null is
                // kept for failures, so callers can tell an empty result from an error.
                int count = await _sphereContext.SecUser.LazyGetCountAsync(args, ct);
                return count;
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Ошибка получения количества пользователей");
                return null;
            }
        }
    }
}
