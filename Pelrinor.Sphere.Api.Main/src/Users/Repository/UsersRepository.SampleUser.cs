using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.DataProtection;
using Pelrinor.Sphere.Api.Main.Controllers;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Users.Repository;

/// <summary>
/// Внутренний репозиторий для работы с пользователями
/// </summary>
public partial class UsersRepository
{
    /// <summary>
    /// Поставить пользователю подразделения подразделения пользователя-образца и переключить главного пользователя на домен пользователя-образца
    /// </summary>
    /// <param name="userUid">Uid пользователя</param>
    /// <param name="sampleUserUid">Uid пользователя-образца</param>
    /// <param name="createNew">Признак создания нового пользователя в домене</param>
    /// <param name="ct">Отмена</param>
    /// <returns>Пользователь в домене назначения</returns>
    public async Task<SecUser?> SetUserFromSampleUser(Guid userUid, Guid sampleUserUid, bool createNew, CancellationToken ct)
    {
        try
        {
            var user = await GetUser(userUid, ct);
            if (user is null)
                return null;

            await using var transaction = await _sphereContext.Database.BeginTransactionAsync(ct);

            if (createNew)//создание нового пользователя для перемещения в целевой домен
            {
                // Resetting Id and Uid makes EF Core insert this same instance as a new row, so
                // the copy gets fresh keys and the old row stays in the database.
                user.Id = 0;
                user.Uid = Guid.Empty;
                _sphereContext.Add(user);
                await _sphereContext.SaveChangesAsync(ct);

                // The user instance now belongs to the new row, so the old account is loaded again
                // by the original uid to retire it.
                var oldUser = await GetUser(userUid, ct);
                if (oldUser is not null)
                {
                    _sphereContext.SecUser.Attach(oldUser);
                    oldUser.Displaytxt += " (Перевод)";
                    // Each changed column is flagged by hand so that only Displaytxt, Login and
                    // IsActive go into the UPDATE.
                    _sphereContext.Entry(oldUser).Property(x => x.Displaytxt).IsModified = true;

                    //сбрасываем пользователю логин
                    //это нужно чтобы в домене не было двух пользователей с одним логином
                    oldUser.Login = null;
                    _sphereContext.Entry(oldUser).Property(x => x.Login).IsModified = true;
                    oldUser.IsActive = false;
                    _sphereContext.Entry(oldUser).Property(x => x.IsActive).IsModified = true;
                    await _sphereContext.SaveChangesAsync(ct);

                    //обновление кешей
                    await _cache.RemoveUser(oldUser.Uid);
                }
            }
            else
            {
                _sphereContext.SecUser.Attach(user);

                //удаляем роли и подразделения
                _sphereContext.OrgUnitUser.RemoveRange(_sphereContext.OrgUnitUser.Where(x => x.UserUid == user.Uid));
                _sphereContext.SecUserRole.RemoveRange(_sphereContext.SecUserRole.Where(x => x.UserUid == user.Uid));
            }

            //копируем роли
            var sampleRoles = await _sphereContext.SecUserRole.AsNoTracking().Where(x => x.UserUid == sampleUserUid).ToArrayAsync(ct);
            // Rows are read with AsNoTracking, so after Id is reset to 0 they are inserted as new
            // rows and the sample user's rows stay as they are.
            foreach (var role in sampleRoles)
            {
                //сбрасываем id и uid пользователя
                role.Id = 0;
                // After a copy, user.Uid is the new row's uid, so roles and departments attach to
                // the copy and the retired account keeps its own.
                role.UserUid = user.Uid;
            }
            _sphereContext.SecUserRole.AddRange(sampleRoles);

            //копируем подразделения
            var sampleOrgUnits = await _sphereContext.OrgUnitUser.AsNoTracking().Where(x => x.UserUid == sampleUserUid).ToArrayAsync(ct);
            foreach (var orgUnit in sampleOrgUnits)
            {
                //сбрасываем id и uid пользователя
                orgUnit.Id = 0;
                orgUnit.UserUid = user.Uid;
            }
            _sphereContext.OrgUnitUser.AddRange(sampleOrgUnits);

            //устанавливаем пользователю домен пользователя-образца
            user.DomainUid = await _sphereContext.SecUser.AsNoTracking().Where(x => x.Uid == sampleUserUid).Select(secUser => secUser.DomainUid).FirstOrDefaultAsync(ct);

            await _sphereContext.SaveChangesAsync(ct);

            await transaction.CommitAsync(ct);

            // Detaching lets the returned user be changed later without the context tracking it.
            _sphereContext.Entry(user).State = EntityState.Detached;

            return user;
        }
        catch (Exception e)
        {
            // Any failure ends here and null is returned; a transaction that was not committed is
            // rolled back when it is disposed.
            _logger.LogError(e, $"Ошибка перевода пользователя {userUid} в подразделения пользователя {sampleUserUid}");
            return null;
        }
    }
}
