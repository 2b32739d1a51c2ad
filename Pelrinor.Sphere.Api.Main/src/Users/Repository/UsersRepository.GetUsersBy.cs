namespace Pelrinor.Sphere.Api.Main.Services.Users.Repository;

using Data.Models;
using Microsoft.EntityFrameworkCore;

/// <summary>
///     Репозиторий для сервиса "Пользователи"
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public partial class UsersRepository
{
  /// <summary>
  ///     Получить количество пользователей для области с указанным идентификатором
  /// </summary>
  /// <param name="domainUid">Идентификатор домена пользователей</param>
  /// <param name="ct">Токен отмены операции</param>
  public async Task<int?> GetAllUsersCountAsync(Guid domainUid, CancellationToken ct)
  {
    // Every failure, including cancellation through ct, is logged and returned as null, so callers
    // must treat null as an error and a count of 0 as a domain with no users.
    try
    {
      var count = await _sphereContext.SecUser.Where(x => x.DomainUid == domainUid).CountAsync(ct);
      return count;
    }
    catch (Exception e)
    {
      _logger.LogError(e, "Ошибка получения количества пользователей для области");
      return null;
    }
  }

  /// <summary>
  ///     Получить пользователей по указанному идентификатору канцелярии
  /// </summary>
  /// <param name="departmentUid">Идентификатор канцелярии</param>
  /// <param name="ct">Токен отмены операции</param>
  public async Task<IEnumerable<SecUser>?> GetUsersByDepartmentUidAsync(Guid departmentUid, CancellationToken ct)
  {
    try
    {
      // Inner join on the link table: a user linked to the same registry office more than once is
      // returned once per link, and users with no link are left out. An empty array means no users
      // and null means the query failed.
      var users = await _sphereContext.SecUser
        .AsNoTracking()
        .Join(_sphereContext.DocDepartmentUser.AsNoTracking(),
          user => user.Uid,
          department => department.UserUid,
          (user, department) => new { user, department })
        .Where(h => h.department.DocDeptUid == departmentUid)
        .Select(h => h.user)
        .ToArrayAsync(ct);
      return users;
    }
    catch (Exception e)
    {
      // The identifier goes into the text by interpolation, so each value yields a different
      // message template in structured logging.
      _logger.LogError(e, $"Ошибка получения списка пользователей для канцелярии {departmentUid}");
      return null;
    }
  }

  /// <summary>
  ///     Получить пользователей для указанного подразделения
  /// </summary>
  /// <param name="orgUnitUid">Идентификатор подразделения, для которого выполняется поиск пользователей</param>
  /// <param name="ct">Токен отмены операции</param>
  public async Task<IEnumerable<SecUser>?> GetUsersByOrgUnitAsync(Guid orgUnitUid, CancellationToken ct)
  {
    try
    {
      // A user with several link rows for this unit appears once per row, because the result is
      // not made distinct.
      var users = await _sphereContext.SecUser
        .AsNoTracking()
        .Join(_sphereContext.OrgUnitUser.AsNoTracking(),
          users => users.Uid,
          orgUnits => orgUnits.UserUid,
          (users, orgUnits) => new { users, orgUnits })
        .Where(h => h.orgUnits.UnitUid == orgUnitUid)
        .Select(h => h.users)
        .ToArrayAsync(ct);
      return users;
    }
    catch (Exception e)
    {
      _logger.LogError(e, $"Ошибка получения списка пользователей для подразделения {orgUnitUid}");
      return null;
    }
  }

  /// <summary>
  ///     Получить пользователей для указанной роли
  /// </summary>
  /// <param name="roleUid">Идентификатор роли, для которой выполняется поиск пользователей</param>
  /// <param name="ct">Токен отмены операции</param>
  public async Task<IEnumerable<SecUser>?> GetUsersByRoleAsync(Guid roleUid, CancellationToken ct)
  {
    try
    {
      // RoleUid is evidently nullable here; rows with a null role never match, so users without a
      // role are never returned for any roleUid.
      var users = await _sphereContext.SecUser
        .AsNoTracking()
        .Join(_sphereContext.SecUserRole.AsNoTracking(),
          users => users.Uid,
          usersRole => usersRole.UserUid,
          (users, usersRole) => new { users, usersRole })
        .Where(el => el.usersRole.RoleUid != null && el.usersRole.RoleUid == roleUid)
        .Select(el => el.users)
        .ToArrayAsync(ct);
      return users;
    }
    catch (Exception e)
    {
      _logger.LogError(e, $"Ошибка получения списка пользователей для роли {roleUid}");
      return null;
    }
  }
}
