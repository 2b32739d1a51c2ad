/*
 * Inserts delegation links, trusted-sender entries and new users through the shared database
 * context. The two link methods first look for an existing pair and insert only when none exists,
 * so repeated calls leave a single row. All three methods catch any exception, log it, and return
 * false or null rather than throwing.
 */
using Pelrinor.Sphere.Api.Data;
using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.Data.Models;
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
        // Returns true whether the row was just created or already existed; only an exception
        // leads to false.
        try
        {
            // AsNoTracking keeps the lookup result out of the change tracker, since only its
            // presence is checked.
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
            var exists = await _sphereContext.SecUserSendersList
                .AnyAsync(x => x.MainUid == mainUid && x.SubUid == userUid, ct);
            if (!exists)
            {
                // CanSignDocs is written only on insert, so an existing entry keeps its old value
                // even when canSignDocs differs.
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
            // Example: " Ivan.P " becomes "ivan.p"; a whitespace-only login trims to "" and is
            // then stored as null.
            user.Login = user.Login?.Trim().ToLower();
            if (string.IsNullOrEmpty(user.Login))
                user.Login = null;
            // A null or empty Pin skips hashing.
            if (!string.IsNullOrEmpty(user.Pin))
                user.CreatePwdHash();
            user.ChangePassRequired = true;
            _sphereContext.SecUser.Add(user);
            await _sphereContext.SaveChangesAsync(ct);
            // Detaching after the save means later edits to the returned object are not picked up
            // by a future SaveChangesAsync on this context.
            _sphereContext.Entry(user).State = EntityState.Detached;
            return user;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка добавления пользователя " + user.Displaytxt);
            // Callers detect failure by a null result.
            return null;
        }
    }
}
