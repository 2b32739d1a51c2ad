/*
 * Reads users for three listings without change tracking: a general user list shaped by
 * LazyLoadArgs, the users a given user delegates to, and the users who list a given user as
 * trusted, with their signing flag. Each query is wrapped so that any exception is logged and
 * turned into a null result, which callers must tell apart from an empty list.
 */
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.Users;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.Users.Repository
{
    /// <summary>
    /// Репозиторий для пользователей
    /// </summary>
    public partial class UsersRepository
    {
        /// <summary>
        /// How args filter or page the result is decided entirely by the LazyLoadAsync extension.
        /// The returned entities are untracked, so edits to them are not saved through this
        /// context.
        /// </summary>
        public async Task<IEnumerable<SecUser>> GetUsersListAsync(LazyLoadArgs args, CancellationToken ct)
        {
            try
            {
                var usersList = await _sphereContext.SecUser
                    .AsNoTracking()
                    .LazyLoadAsync(args, ct);

                return usersList;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Ошибка получения списка пользователей ");

                return null;
            }
        }

        public async Task<IEnumerable<SecUser>> GetForDelegatesAsync(Guid userUid, bool withDisabled,
            CancellationToken ct)
        {
            try
            {
                // Links delegation rows to the delegate's user through UserSubUid, keeps rows
                // whose UserMainUid is the given user, and returns only the delegate users. For
                // example, if A delegates to active B and inactive C, withDisabled false yields
                // [B] and true yields [B, C].
                var users = await _sphereContext.OrgUserDelegate
                    .AsNoTracking()
                    .Join(_sphereContext.SecUser.AsNoTracking(),
                        delegates => delegates.UserSubUid,
                        users => users.Uid,
                        (delegates, users) => new { delegates, users })
                    .Where(hrefd => hrefd.delegates.UserMainUid == userUid
                                    && (withDisabled || hrefd.users.IsActive == true))
                    .Select(h => h.users)
                    .ToArrayAsync(ct);

                return users;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, $"Ошибка получения списка делегирования для пользователя {userUid}");

                // Null marks a failed query; an empty array means no delegates.
                return null;
            }
        }

        public async Task<IEnumerable<TrustUser>> GetTrustUsersAsync(Guid userUid, bool withDisabled,
            CancellationToken ct)
        {
            try
            {
                // The join runs the other way from delegation: it matches rows whose SubUid is the
                // given user and returns the MainUid side, the users who trust this user.
                var users = await _sphereContext.SecUserSendersList
                    .AsNoTracking()
                    .Join(_sphereContext.SecUser.AsNoTracking(),
                        usersTrusts => usersTrusts.MainUid,
                        users => users.Uid,
                        (usersTrusts, users) => new { usersTrusts, users })
                    .Where(hrefd => hrefd.usersTrusts.SubUid == userUid
                                    && (withDisabled || hrefd.users.IsActive == true))
                    .Select(h => new TrustUser
                    {
                        User = new SecUser
                        {
                            Id = h.users.Id,
                            Uid = h.users.Uid,
                            Firstname = h.users.Firstname,
                            Middlename = h.users.Middlename,
                            Lastname = h.users.Lastname,
                            JobRole = h.users.JobRole,
                            Displaytxt = h.users.Displaytxt,
                        },
                        CanSignDocs = h.usersTrusts.CanSignDocs,
                    })
                    .ToArrayAsync(ct);

                return users;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Ошибка получения списка доверенных лиц для пользователя");

                return null;
            }
        }
    }
}
