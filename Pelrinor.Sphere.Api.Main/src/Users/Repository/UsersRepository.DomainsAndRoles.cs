/*
 * Reads and deletes user-related rows through the shared EF Core context `_sphereContext`, logging
 * failures with `_logger`. The two read methods return users filtered by domain (paged through
 * `LazyLoadAsync`) or by role membership, and return null after logging any exception. The two
 * delete methods find one link row for a main and a sub user pair, remove it and save at once.
 * They return true whether or not a row existed, and false only on an exception.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;

namespace Pelrinor.Sphere.Api.Main.Services.Users.Repository;

[SphereService(ServiceLifetime.Scoped)]
public partial class UsersRepository
{
    /// <summary>
    /// Получение списка пользователей для области
    /// </summary>
    /// <param name="domainUid"></param>
    /// <returns></returns>
    public async Task<IEnumerable<SecUser>> GetUsersForDomainAsync(Guid domainUid, LazyLoadArgs args, CancellationToken ct)
    {
        try
        {
            // The domain filter is applied before `LazyLoadAsync`, so paging covers only this
            // domain's users.
            return await _sphereContext.SecUser.Where(x => x.DomainUid == domainUid).LazyLoadAsync(args, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения lazy списка пользователей для област");
            // Callers must treat null as a failure, which is different from an empty list.
            return null;
        }
    }

    /// <summary>
    /// Получение списка пользователей для роли
    /// </summary>
    /// <param name="roleUid"></param>
    /// <returns></returns>
    public async Task<IEnumerable<SecUser>> GetUsersForRoleAsync(Guid roleUid, CancellationToken ct)
    {
        try
        {
            // Users are inner-joined to their role links on `Uid` = `UserUid` and then filtered by
            // role. A user appears once per matching link row. Results are untracked, so edits to
            // them are not saved by a later `SaveChangesAsync`.
            return await _sphereContext.SecUser
                .AsNoTracking()
                .Join(
                    _sphereContext.SecUserRole.AsNoTracking(),
                    users => users.Uid,
                    roles => roles.UserUid,
                    (users, roles) => new
                    {
                        users,
                        roles
                    }
                ).Where(x => x.roles.RoleUid == roleUid)
                .Select(x => x.users)
                .ToArrayAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения списка пользователей для роли {roleUid}");
            return null;
        }
    }

    /// <summary>
    /// Удалить делегированного пользователя
    /// </summary>
    /// <param name="mainUid"></param>
    /// <param name="subUid"></param>
    /// <returns></returns>
    public async Task<bool> DeleteDelegateAsync(Guid mainUid, Guid subUid, CancellationToken ct)
    {
        try
        {
            // Only the first row matching the pair is removed. Any duplicate rows for the same
            // pair remain.
            var delegateUser = await _sphereContext.OrgUserDelegate.FirstOrDefaultAsync(x =>
                               x.UserMainUid == mainUid && x.UserSubUid == subUid, ct);

            if (delegateUser is not null)
            {
                _sphereContext.OrgUserDelegate.Remove(delegateUser);
                // Saving here also commits any other pending changes held by the same context.
                await _sphereContext.SaveChangesAsync(ct);
            }

            // True also when no row matched, so repeating the delete still reports success.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка удаления делегирования (основной - {mainUid}, исполняющий - {subUid})");
            return false;
        }
    }

    /// <summary>
    /// Удалить пользователя из списка передачи отчетов
    /// </summary>
    /// <param name="mainUid"></param>
    /// <param name="userUid"></param>
    /// <returns></returns>
    public async Task<bool> DeleteUserSenderAsync(Guid mainUid, Guid userUid, CancellationToken ct)
    {
        try
        {
            // As in `DeleteDelegateAsync`, only the first matching row is removed.
            var user = await _sphereContext.SecUserSendersList.FirstOrDefaultAsync(x =>
                                               x.MainUid == mainUid && x.SubUid == userUid, ct);

            if (user is not null)
            {
                _sphereContext.SecUserSendersList.Remove(user);
                await _sphereContext.SaveChangesAsync(ct);
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка удаления пользователя {userUid} из списка доверенных пользователя {mainUid}");
            return false;
        }
    }
}
