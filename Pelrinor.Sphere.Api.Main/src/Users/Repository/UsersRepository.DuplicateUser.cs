/*
 * Copies a user record together with its role links, org-unit memberships and sender-list rows,
 * giving the copy a fresh identity and crediting it to the acting user. The user row is saved
 * first so the copy's Uid is available, then the related rows are re-pointed to it and saved, all
 * inside one transaction.
 */
using System.Text.Json;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Users.Repository;

public partial class UsersRepository
{
    /// <summary>
    /// Дублирует пользователя
    /// </summary>
    /// <param name="userUid">Уникальный идентификатор пользователя</param>
    /// <param name="currentUserUid">Субъект операции</param>
    /// <param name="ct">Токен отмены операции</param>
    /// <returns>Модель пользователя</returns>
    public async Task<SecUser?> DuplicateUser(Guid userUid, Guid currentUserUid, CancellationToken ct)
    {
        try
        {
            var user = await GetUser(userUid, ct);
            if (user == null)
            {
                // A missing source user yields null, the same result as a failed copy.
                return null;
            }

            // If any step throws before commit, disposing this transaction rolls back the rows
            // already inserted.
            await using IDbContextTransaction transaction = await _sphereContext.Database.BeginTransactionAsync(ct);

            // Clearing Id and Uid turns the loaded entity into a new row, and the display text is
            // marked as a copy, e.g. "Admin" becomes "Admin (Копия)".
            user.Id = 0;
            user.Uid = Guid.Empty;
            user.Displaytxt = user.Displaytxt + " (Копия)";
            user.Login = null;
            user.Datecontact = null;
            user.Creator = currentUserUid;
            user.CreateDate = DateTime.Now;

            _sphereContext.SecUser.Add(user);
            // This save must come before the related rows, which read the copy's Uid from
            // user.Uid.
            await _sphereContext.SaveChangesAsync(ct);

            // Loading without tracking means that resetting Id and adding these objects inserts
            // new rows instead of modifying the originals.
            var roles = await _sphereContext.SecUserRole
                .AsNoTracking()
                .Where(x => x.UserUid == userUid)
                .ToArrayAsync(ct);

            foreach (var role in roles)
            {
                role.Id = 0;
                role.UserUid = user.Uid;
            }

            _sphereContext.SecUserRole.AddRange(roles);

            var orgUnitUsers = await _sphereContext.OrgUnitUser
                .AsNoTracking()
                .Where(x => x.UserUid == userUid)
                .ToArrayAsync(ct);

            foreach (var orgUnitUser in orgUnitUsers)
            {
                orgUnitUser.Id = 0;
                orgUnitUser.UserUid = user.Uid;
            }

            _sphereContext.OrgUnitUser.AddRange(orgUnitUsers);

            var sendersLists = await _sphereContext.SecUserSendersList
                .AsNoTracking()
                .Where(x => x.MainUid == userUid || x.SubUid == userUid)
                .ToArrayAsync(ct);

            foreach (var sendersList in sendersLists)
            {
                sendersList.Id = 0;
                // A row where the user is both MainUid and SubUid has only its MainUid re-pointed.
                if (sendersList.MainUid == userUid)
                {
                    sendersList.MainUid = user.Uid;
                }
                else
                {
                    sendersList.SubUid = user.Uid;
                }
            }

            _sphereContext.SecUserSendersList.AddRange(sendersLists);
            await _sphereContext.SaveChangesAsync(ct);

            await transaction.CommitAsync(ct);

            // Detaching stops the context from tracking the returned copy.
            _sphereContext.Entry(user).State = EntityState.Detached;

            return user;
        }
        catch (Exception e)
        {
            // Any failure, cancellation included, is logged and yields null.
            _logger.LogError(e, $"Ошибка транзакции при дублировании пользователя {userUid}");
            return null;
        }
    }
}
