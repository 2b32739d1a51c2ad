using Pelrinor.Sphere.Api.Data;
using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.IocWrapper;
using Pelrinor.Sphere.Api.Main.Services.Reports.Models.ArchivesContainers;
using Pelrinor.Sphere.Api.Main.Services.SecUserRoles.Models;
using Pelrinor.Sphere.Api.Main.Services.Users.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Users.Repository;

[SphereService(ServiceLifetime.Scoped)]
public partial class UsersRepository
{
    /// <summary>
    /// Создание делегирования
    /// </summary>
    /// <param name="mainUid">Основной пользователь</param>
    /// <param name="subUid">Исполняющий пользователь</param>
    /// <returns></returns>
    public async Task<bool> AddDelegateAsync(Guid mainUid, Guid subUid, CancellationToken ct = default)
    {
        try
        {
            // Adding an existing pair is a no-op that still reports success, so repeated calls
            // never create duplicate delegation rows.
            var delegatingUser = await _sphereContext.OrgUserDelegate.AsNoTracking()
                .FirstOrDefaultAsync(x => x.UserMainUid == mainUid && x.UserSubUid == subUid, ct);
            if (delegatingUser == null)
            {
                _sphereContext.OrgUserDelegate.Add(new OrgUserDelegate { UserMainUid = mainUid, UserSubUid = subUid});
                await _sphereContext.SaveChangesAsync(ct);
            }

            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка добавления делегирования (основной - {mainUid}, исполняющий - {subUid})");
            return false;
        }
    }

    /// <summary>
    /// Добавление пользователя в список доверенных пользователей
    /// </summary>
    /// <param name="mainUid">Основной пользователь</param>
    /// <param name="userUid">Доверенный пользователь</param>
    /// <param name="canSignDocs">Право подписи документов</param>
    /// <returns></returns>
    public async Task<bool> AddUserToSendersListAsync(Guid mainUid, Guid userUid, bool canSignDocs, CancellationToken ct = default)
    {
        try
        {
            // If the pair already exists, canSignDocs is not applied to the existing row and the
            // call still returns true.
            var exists = await _sphereContext.SecUserSendersList
                .AnyAsync(x => x.MainUid == mainUid && x.SubUid == userUid, ct);
            if (!exists)
            {
                _sphereContext.SecUserSendersList.Add(new SecUserSendersList { MainUid = mainUid, SubUid = userUid, CanSignDocs = canSignDocs });
                await _sphereContext.SaveChangesAsync(ct);
            }

            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка добавления пользователя {userUid} в список доверенных пользователя {mainUid}");
            return false;
        }
    }

    public async Task<SecUser?> AddUserAsync(SecUser user, CancellationToken ct = default)
    {
        try
        {
            user.IsActive = true;
            // Logins are stored trimmed and in lower case; a login that is blank after trimming is
            // stored as null rather than as an empty string.
            user.Login = user.Login?.Trim().ToLower();
            if (string.IsNullOrEmpty(user.Login))
                user.Login = null;
            // A hash is created only when a PIN is given; a user without a PIN is saved without
            // calling CreatePwdHash.
            if (!string.IsNullOrEmpty(user.Pin))
                user.CreatePwdHash();
            // Every new account is active and must change its password on first login, whatever
            // the caller set.
            user.ChangePassRequired = true;
            _sphereContext.SecUser.Add(user);
            await _sphereContext.SaveChangesAsync(ct);
            // Detached after saving so the returned entity is not tracked by this scoped context.
            _sphereContext.Entry(user).State = EntityState.Detached;
            return user;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка добавления пользователя " + user.Displaytxt);
            return null;
        }
    }
    /// <summary>
    /// Удаление пользователя. При невозможности удаления откат всех изменений.
    /// </summary>
    /// <param name="userUid">Id пользователя, которого нужно удалить</param>
    /// <param name="currentUserUid">Id пользователя от имени которого осуществляется операция, для удаления из контрагентов</param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<SecUser?> DeleteUserAsync(Guid userUid, Guid currentUserUid, CancellationToken ct = default)
    {
        try
        {
            // The user is loaded with tracking, because it is passed to Remove and detached after
            // the commit.
            var user = await _sphereContext.SecUser.FirstOrDefaultAsync(x => x.Uid == userUid, ct);
            if (user == null)
                return null;
            var transaction = await _sphereContext.Database.BeginTransactionAsync(ct);
            var userRoles = await _sphereContext.SecUserRole.Where(x => x.UserUid == userUid)
                .ToArrayAsync(ct);
            var unitUsers = await _sphereContext.OrgUnitUser.Where(x => x.UserUid == userUid)
                .ToArrayAsync(ct);
            // Both directions are collected: rows where the user is the owner of a senders list
            // and rows where the user is listed in another user's list.
            var userSenders = await _sphereContext.SecUserSendersList
                .Where(x => x.SubUid == userUid || x.MainUid == userUid)
                .ToArrayAsync(ct);
            // Savepoint is set after the reads and before any writes, so rolling back to it
            // discards only the monitor point deletions made below, not the transaction itself.
            transaction.CreateSavepoint("DeleteUser");
            // Unit ids are captured before the unit links are removed, because they are needed for
            // cache eviction after the commit.
            var orgId = unitUsers.Select(x => x.OrgunitUid).ToArray();
            try
            {
                var agent = user.SecUserAgent;
                if (agent != null)
                {
                    var monitorPoints = await _contractsRepository.GetMonitorPointByAgentUidAsync(agent.AgnAgent, ct);
                    foreach (var monitorPoint in monitorPoints)
                    {
                        var message =
                            "Удаление контрагента пользователя " + user + ".\n" +
                            $"   Пробирка {monitorPoint.Tube}, уровень мониторинга {monitorPoint.MonitLevel}";
                        var result =
                            await _contractsRepository.DeleteAgentFromMonitorPointAsync(monitorPoint.MonitKey,
                                agent.AgnAgent,
                                currentUserUid,
                                message, ct);
                        if (result.HasError)
                        {
                            // One failed monitor point removal aborts the whole deletion; removals
                            // already done for earlier monitor points in this loop are undone by
                            // the rollback.
                            transaction.RollbackToSavepoint("DeleteUser");
                            await transaction.DisposeAsync();
                            return null;
                        }
                    }
                }

                _sphereContext.SecUserRole.RemoveRange(userRoles);
                _sphereContext.OrgUnitUser.RemoveRange(unitUsers);
                _sphereContext.SecUserSendersList.RemoveRange(userSenders);
                _sphereContext.SecUser.Remove(user);
                await _sphereContext.SaveChangesAsync(ct);
                // The commit comes before the cache eviction, so units are only removed from the
                // cache once the unit links are really gone.
                await transaction.CommitAsync(ct);
                // The returned user is detached so that callers can use it without the context
                // still tracking a deleted entity.
                _sphereContext.Entry(user).State = EntityState.Detached;
                foreach (var o in orgId)
                    await _orgUnitsRepository.RemoveUnitFromCacheAsync(o);

                return user;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка удаления пользователя {user.Displaytxt} Id = {user.Uid}");
                transaction.RollbackToSavepoint("DeleteUser");
                await transaction.DisposeAsync();
                return null;
            }
        }
        catch (Exception e)
        {
            // Failures before the transaction starts, such as loading the user, are logged and
            // reported as null, the same as a missing user.
            _logger.LogError(e, $"Ошибка при удалении пользователя {userUid}");
            return null;
        }    }
}
