using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;

using Microsoft.EntityFrameworkCore;

using System.Threading;

namespace Pelrinor.Sphere.Api.Main.Services.Roles.Repository;

/// <summary>
/// Репозиторий ролей
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class RolesRepository
{
    /// <summary>
    /// Контекст БД
    /// </summary>
    private readonly sphereContext _sphereContext;

    /// <summary>
    /// Сервис замещений
    /// </summary>
    private readonly SubstitutionsService _substitutionsService;

    /// <summary>
    /// Логгер
    /// </summary>
    private readonly ILogger<RolesRepository> _logger;

    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="sphereContext">Контекст БД</param>
    /// <param name="dutiesService">Сервис замещений</param>
    /// <param name="logger">Логгер</param>
    public RolesRepository(sphereContext sphereContext, SubstitutionsService dutiesService, ILogger<RolesRepository> logger)
    {
        _sphereContext = sphereContext;
        _substitutionsService = dutiesService;
        _logger = logger;
    }

    /// <summary>
    /// Получение списка ролей
    /// </summary>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Список ролей</returns>
    public async Task<IEnumerable<SecRole>?> GetAllRoles(CancellationToken ct)
    {
        try
        {
            // On any failure the error is logged and null is returned, so null means an error
            // while an empty array means no roles.
            return await _sphereContext.SecRole.AsNoTracking().ToArrayAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения списка ролей");
            return null;
        }
    }

    /// <summary>
    /// Получение списка ролей для рассылки
    /// </summary>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Список ролей</returns>
    public async Task<IEnumerable<SecRole>?> GetAcceptMsgRoles(CancellationToken ct)
    {
        try
        {
            // A role receives messages only when AcceptMsg is above zero; zero and negative values
            // are both left out.
            return await _sphereContext.SecRole.AsNoTracking().Where(x => x.AcceptMsg > 0).ToArrayAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения списка ролей для рассылки");
            return null;
        }
    }

    /// <summary>
    /// Получение списка дочерних ролей для роли
    /// </summary>
    /// <param name="uid">Уникальный id родительской роли</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Список дочерних ролей</returns>
    public async Task<IEnumerable<SecRole>?> GetChildRoles(Guid? uid, CancellationToken ct)
    {
        try
        {
            // A null uid is compared with equality, so passing null asks for roles whose CatUid is
            // null.
            return await _sphereContext.SecRole.AsNoTracking().Where(x => x.CatUid == uid).ToArrayAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения списка дочерних ролей");
            return null;
        }
    }

    /// <summary>
    /// Получение списка ролей с ленивой загрузкой
    /// </summary>
    /// <param name="args">Аргументы ленивой загрузки</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Список ролей</returns>
    public async Task<IEnumerable<SecRole>?> GetAllRolesLazy(LazyLoadArgs args, CancellationToken ct)
    {
        try
        {
            // Paging and filtering are applied by LazyLoadAsync according to args; no tracking is
            // kept on the returned roles.
            return await _sphereContext.SecRole.AsNoTracking().LazyLoadAsync(args, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения списка ролей");
            return null;
        }
    }

    /// <summary>
    /// Получить роль по уникальному id
    /// </summary>
    /// <param name="roleUid">Уникальный id роли</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Роль</returns>
    public async Task<SecRole?> GetRole(Guid roleUid, CancellationToken ct)
    {
        try
        {
            // Returns null both when no role has this Uid and when the query fails, so callers
            // cannot tell the two apart.
            return await _sphereContext.SecRole.AsNoTracking().FirstOrDefaultAsync(x => x.Uid == roleUid, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения роли {roleUid}");
            return null;
        }
    }

    /// <summary>
    /// Получить роли для области
    /// </summary>
    /// <param name="domainUid">Уникальный id области</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Список ролей</returns>
    public async Task<IEnumerable<SecRole>?> GetRolesForDomain(Guid domainUid, CancellationToken ct)
    {
        try
        {
           // Roles are joined through the link table, so a link whose RoleUid matches no role is
           // dropped; a domain with no links gives an empty array.
           return await _sphereContext.AppDomainRole.AsNoTracking().Join(_sphereContext.SecRole.AsNoTracking(), appDomainRoles => appDomainRoles.RoleUid, roles => roles.Uid, (appDomainRoles, roles) => new { appDomainRoles, roles }).Where(a => a.appDomainRoles.DomainUid == domainUid)
                .Select(h => h.roles).ToArrayAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения списка ролей для области");
            return null;
        }
    }


    /// <summary>
    /// Получить область документа: его первую связь с областью
    /// </summary>
    /// <param name="docUid">Уникальный id документа</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Уникальный id области или null</returns>
    public async Task<Guid?> GetDomainUidForDocument(Guid docUid, CancellationToken ct)
    {
        try
        {
            return await _sphereContext.AppObjectDomain.AsNoTracking()
                .Where(x => x.ObjectUid == docUid)
                .OrderBy(x => x.Id)
                .Select(x => x.DomainUid)
                .FirstOrDefaultAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения области документа {docUid}");
            return null;
        }
    }

    /// <summary>
    /// Получить роли пользоватлея
    /// </summary>
    /// <param name="userUid">Уникальный id пользователя</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Список ролей</returns>
    public async Task<IEnumerable<SecRole>?> GetRolesForUser(Guid userUid, CancellationToken ct)
    {
        try
        {
            var roles = new List<SecRole>();

            // One query runs per substitution, so the number of round trips grows with the
            // substitution count; an empty list gives an empty array, not null.
            var substitutions = await _substitutionsService.GetUserSubstitutionsAsync(userUid, false, null, ct);

            foreach (var substitution in substitutions)
            {
                // Only Uid, Name and Alias are projected, so roles from this method carry no other
                // fields and must not be passed to UpdateRole.
                var role = await _sphereContext.SecRole.AsNoTracking().Where(x => x.Uid == substitution.RoleUid).Select(x => new SecRole
                {
                    Uid = x.Uid,
                    Name = x.Name,
                    Alias = x.Alias
                }).FirstOrDefaultAsync(ct);

                if (role != null)
                {
                    // Several substitutions can point to the same role, so each role appears once,
                    // in the order its first substitution came.
                    if (!roles.Any(x => x.Uid == role.Uid))
                        roles.Add(role);
                }
            }
            return roles.ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения списка ролей для пользователя");
            return null;
        }
    }



    /// <summary>
    /// Добавить роль
    /// </summary>
    /// <param name="role">Добавляемая роль</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Добавленная  роль</returns>
    public async Task<SecRole?> AddRole(SecRole role, CancellationToken ct)
    {
        // A positive Id means the role already has a key, so it is refused with null rather than
        // inserted twice.
        if (role.Id > 0)
            return null;

        try
        {

            _sphereContext.Add(role);
            // After saving, the returned instance stays tracked by this context and holds any
            // values the database generated.
            await _sphereContext.SaveChangesAsync(ct);

            return role;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка добавления роли {role.Uid}");
            return null;
        }
    }


    /// <summary>
    /// Обновить роль
    /// </summary>
    /// <param name="role">Обновляемая роль</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Обновленная  роль</returns>
    public async Task<SecRole?> UpdateRole(SecRole role, CancellationToken ct)
    {
        // Update needs an existing key; a role with no Id set is refused with null instead of
        // being inserted.
        if (role.Id <= 0)
            return null;

        try
        {
            // Update marks every property as modified, so any field left unset on the passed role
            // overwrites the stored value.
            _sphereContext.SecRole.Update(role);
            await _sphereContext.SaveChangesAsync(ct);

            return role;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка обновления роли {role.Uid}");
            return null;
        }
    }

    /// <summary>
    /// Обновить категорию роли
    /// </summary>
    /// <param name="roleUid">Уникальный id роли</param>
    /// <param name="catUid">Уникальный id категории</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Успех или неудача</returns>
    public async Task<bool> MoveRoleToCat(Guid roleUid, Guid? catUid, CancellationToken ct)
    {
        try
        {
            // Only Id is projected, so this query cannot return a full role; on a null result the
            // method returns false without writing anything.
            var role = await _sphereContext.SecRole.AsNoTracking().Where(x => x.Uid == roleUid).Select(x => new SecRole
            {
                Id = x.Id
            }).FirstOrDefaultAsync(ct);

            if (role == null)
                return false;


            // Only the key was loaded, so attaching marks the role Unchanged; flagging CatUid
            // alone makes the UPDATE write just that column and leave every other column as
            // stored.
            _sphereContext.SecRole.Attach(role);
            role.CatUid = catUid;
            _sphereContext.Entry(role).Property(x => x.CatUid).IsModified = true;
            await _sphereContext.SaveChangesAsync(ct);
            // The stub is detached after saving so its near-empty state is not left tracked in
            // this scoped context for later calls.
            _sphereContext.Entry(role).State = EntityState.Detached;

            return true;
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, $"Ошибка перемещения роли {roleUid} в категорию {catUid}");
            return false;
        }
    }

    /// <summary>
    /// Удалить роль
    /// </summary>
    /// <param name="roleUid">Уникальный id роли</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Успех или неудача</returns>
    public async Task<bool> RemoveRole(Guid roleUid, CancellationToken ct)
    {
        try
        {
            // A role whose Uid is the CatUid of another role acts as its parent, so a role with
            // children is not deleted and the call returns false.
            var haveChild = await _sphereContext.SecRole.AsNoTracking().AnyAsync(x => x.CatUid == roleUid, ct);
            if (haveChild)
                return false;

            // RemoveRange over the query loads the matching rows and deletes them; when no role
            // has this Uid nothing is removed and the call still returns true.
            _sphereContext.SecRole.RemoveRange(_sphereContext.SecRole.Where(x => x.Uid == roleUid));
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка удаления роли {roleUid}");
            return false;
        }
    }
    

    /// <summary>
    /// Добавить область к роли
    /// </summary>
    /// <param name="roleUid">Уникальный id роли</param>
    /// <param name="domainUid">Уникальный id области</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Успех или неудача</returns>
    public async Task<bool> AddDomainToRole(Guid roleUid, Guid domainUid, CancellationToken ct)
    {
        try
        {
            // The existence check and the insert are two separate steps, so two calls at the same
            // moment can both see no link and both insert it.
            var exists = await _sphereContext.AppDomainRole.AsNoTracking().AnyAsync(x => x.RoleUid == roleUid && x.DomainUid == domainUid, ct);

            if (!exists)
            {

                var entity = new AppDomainRole
                {
                    RoleUid = roleUid,
                    DomainUid = domainUid
                };

                _sphereContext.AppDomainRole.Add(entity);
                await _sphereContext.SaveChangesAsync(ct);
            }

            // Returns true both when the link is added and when it already exists, so callers
            // cannot tell the two apart.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка добавления области {domainUid} к роли {roleUid}");
            return false;
        }
    }


    /// <summary>
    /// Удалить область из роли
    /// </summary>
    /// <param name="roleUid">Уникальный id роли</param>
    /// <param name="domainUid">Уникальный id области</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Успех или неудача</returns>
    public async Task<bool> RemoveDomainFromRole(Guid roleUid, Guid domainUid, CancellationToken ct)
    {
        try
        {
            // True is returned even when no link matched, so removing a missing link counts as
            // success.
            _sphereContext.AppDomainRole.RemoveRange(_sphereContext.AppDomainRole.Where(x => x.RoleUid == roleUid && x.DomainUid == domainUid));
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка удаления области {domainUid} из роли {roleUid}");
            return false;
        }
    }

    /// <summary>
    /// Добавить пользователя к роли
    /// </summary>
    /// <param name="roleUid">Уникальный id роли</param>
    /// <param name="userUid">Уникальный id пользователя</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Успех или неудача</returns>
    public async Task<bool> AddUserToRole(Guid roleUid, Guid userUid, CancellationToken ct)
    {
        try
        {
            // The existence check and the insert are two steps, so concurrent calls can add the
            // same user to the role twice; an existing link still gives true.
            var exists = await _sphereContext.SecUserRole.AnyAsync(x => x.RoleUid == roleUid && x.UserUid == userUid, ct);

            if (!exists)
            {

                var entity = new SecUserRole
                {
                    RoleUid = roleUid,
                    UserUid = userUid
                };

                _sphereContext.SecUserRole.Add(entity);
                await _sphereContext.SaveChangesAsync(ct);
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка добавления пользователя {userUid} к роли {roleUid}");
            return false;
        }
    }

    /// <summary>
    /// Удалить пользователя из роли
    /// </summary>
    /// <param name="roleUid">Уникальный id роли</param>
    /// <param name="userUid">Уникальный id пользователя</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Успех или неудача</returns>
    public async Task<bool> RemoveUserFromRole(Guid roleUid, Guid userUid, CancellationToken ct)
    {
        try
        {
            // True is returned even when the user was not in the role.
            _sphereContext.SecUserRole.RemoveRange(_sphereContext.SecUserRole.Where(x => x.RoleUid == roleUid && x.UserUid == userUid));
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка удаления пользователя {userUid} из роли {roleUid}");
            return false;
        }
    }
}
