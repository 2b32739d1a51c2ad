/*
 * Dismisses a user and lists or searches users through the shared `_sphereContext` and `_cache`.
 * Dismissal marks the user inactive, clears the login and stamps the display name. It also removes
 * the user's delegations, sender-list entries and message-accepting role links, then saves once
 * and refreshes the cache. The two `GetUsersAsync` overloads read users without tracking, filtered
 * by activity and optionally by a name pattern. Every method logs exceptions and reports failure
 * through its return value instead of rethrowing.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Users.Repository
{
    public partial class UsersRepository
    {
        /// <summary>
        /// Уволить пользователя
        /// </summary>
        /// <param name="userUid">Идентификатор увольняемого пользователя</param>
        public async Task<bool> DismissUserAsync(Guid userUid, Guid actionAuthor, CancellationToken ct)
        {
            // Any exception, including cancellation through `ct`, is logged and turned into
            // `false`, so callers only see success or failure.
            try
            {
                // The author is looked up first, because the dismissal note embeds the author's
                // display text; an unknown author stops the operation before anything changes.
                SecUser actionAuthorUser = await GetUser(actionAuthor, ct);
                if(actionAuthorUser == null)
                {
                    return false;
                }

                SecUser? dismissedUser = await GetUser(userUid, ct);
                if (dismissedUser == null)
                {
                    return false;
                }
                
                // Attaching makes the context track the user, so the three properties flagged as
                // modified below are written by `SaveChangesAsync`.
                _sphereContext.SecUser.Attach(dismissedUser);
                // For example, a display text "X" dismissed by author "Y" becomes "X (Уволен
                // <today's short date> пользователем Y)", using the current culture's date format.
                dismissedUser.Displaytxt = $"{dismissedUser.Displaytxt} (Уволен {DateTime.Today.ToShortDateString()} пользователем {actionAuthorUser.Displaytxt})";
                _sphereContext.Entry(dismissedUser).Property(x => x.Displaytxt).IsModified = true;
                dismissedUser.Login = null;
                _sphereContext.Entry(dismissedUser).Property(x => x.Login).IsModified = true;
                dismissedUser.IsActive = false;
                _sphereContext.Entry(dismissedUser).Property(x => x.IsActive).IsModified = true;

                // `RemoveRange` only marks the matching rows for deletion; nothing reaches the
                // database until the single `SaveChangesAsync` call below.
                _sphereContext.OrgUserDelegate.RemoveRange(_sphereContext.OrgUserDelegate.Where(x => x.UserSubUid == userUid));
                _sphereContext.SecUserSendersList.RemoveRange(_sphereContext.SecUserSendersList.Where(x => x.SubUid == userUid));

                var secUserRole = _sphereContext.SecUserRole.Where(x => x.UserUid == userUid);
                var secRole = _sphereContext.SecRole;
                // Only links to roles whose `AcceptMsg` equals 1 are removed; the user's other
                // role memberships stay intact.
                _sphereContext.SecUserRole.RemoveRange(secUserRole
                                                       .Join(secRole,
                                                             secUserRole => secUserRole.RoleUid,
                                                             secRole => secRole.Uid,
                                                             (SecUserRole, SecRole) => new { SecUserRole, SecRole })
                                                       .Where(h => h.SecRole.AcceptMsg == 1)
                                                       .Select(h => h.SecUserRole));   
                

                // All the user updates and deletions are committed in this one call.
                await _sphereContext.SaveChangesAsync(ct);

                // The cache is refreshed only after a successful save, so a failed save leaves the
                // cached user unchanged.
                await _cache.UpdateUser(dismissedUser);

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка увольнения пользователя {userUid}");
                return false;
            }
        }

        /// <summary>
        /// Получить список пользователей
        /// </summary>
        /// <param name="isActive">Параметр запроса: true - активные пользователи, null - все включая НеАктивных пользователей</param>
        /// <param name="ct">Токен отмены выполнения запроса</param>
        public async Task<IEnumerable<SecUser>> GetUsersAsync(bool? isActive, CancellationToken ct)
        {
            try
            {
                // With `isActive` null the filter always passes and every user is returned; with
                // true or false only users with that `IsActive` value are returned.
                return await _sphereContext.SecUser
                    .AsNoTracking()
                    .Where(x => isActive == null || x.IsActive == isActive.Value)
                    .ToArrayAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения списка {(isActive == true ? "активных" : "не активных")} пользователей");
                return null;
            }
        }


        /// <summary>
        /// Получить список пользователей по шаблону поиска
        /// </summary>
        /// <param name="isActive">Параметр запроса: true - активные пользователи, null - все включая НеАктивных пользователей</param>
        /// <param name="searchPattern">Шаблон поиска</param>
        /// <param name="ct">Токен отмены выполнения запроса отмен</param>
        public async Task<IEnumerable<SecUser>?> GetUsersAsync(bool? isActive, string searchPattern, CancellationToken ct)
        {
            try
            {
                // Trimming keeps stray spaces from being matched literally; a null `searchPattern`
                // throws here and is handled by the catch block.
                searchPattern = searchPattern.Trim().ToLower();
                // `ILike` matches case-insensitively and the surrounding `%` signs find the
                // pattern anywhere in the display text, so "van" matches "Ivanov"; users with no
                // display text are excluded.
                return await _sphereContext.SecUser.AsNoTracking()
                    .Where(x =>
                        (isActive == null || (x.IsActive == isActive.Value)) &&
                        x.Displaytxt != null &&
                        EF.Functions.ILike(x.Displaytxt, string.Format("%{0}%", searchPattern)))
                    .ToArrayAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка поиска пользователей ({searchPattern})");
                return null;
            }
        }
    }
}
