/*
 * Reads and changes org units and users' membership in them through the scoped database context.
 * Reads use AsNoTracking, and each write detaches the entity it saved, so the context keeps no org
 * unit tracked between calls and a caller may pass the same instance in again. Each method catches
 * any exception, logs it and gives null or false instead of throwing, so callers must treat null
 * or false as failure. The four per-user lookups share GetUserOrgUnits and differ only in its two
 * flags.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.OrgUnits.Repository;

/// <summary>
/// Репозиторий подразделений
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class OrgUnitsRepository
{
    private readonly sphereContext _sphereContext;
    private readonly ILogger<OrgUnitsRepository> _logger;

    public OrgUnitsRepository(sphereContext sphereContext, ILogger<OrgUnitsRepository> logger)
    {
        _sphereContext = sphereContext;
        _logger = logger;
    }

    /// <summary>
    /// Получить все подразделения
    /// </summary>
    public async Task<IEnumerable<OrgUnit>?> GetAllOrgUnits(CancellationToken ct)
    {
        try
        {
            // Loads the whole table into an array with no filter and no order.
            return await _sphereContext.OrgUnit.AsNoTracking().ToArrayAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения списка подразделений");
            return null;
        }
    }

    /// <summary>
    /// Получить подразделения с ленивой загрузкой
    /// </summary>
    public async Task<IEnumerable<OrgUnit>?> GetAllOrgUnitsLazy(LazyLoadArgs args, CancellationToken ct)
    {
        try
        {
            return await _sphereContext.OrgUnit.AsNoTracking().LazyLoadAsync(args, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения lazy списка подразделений");
            return null;
        }
    }

    /// <summary>
    /// Получить подразделения по фильтру; Limit 0 - без ограничения размера выборки
    /// </summary>
    public async Task<IEnumerable<OrgUnit>?> GetOrgUnits(OrgUnitFilterArgs filterArgs, CancellationToken ct)
    {
        try
        {
            var query = _sphereContext.OrgUnit.AsNoTracking();

            if (filterArgs.IsTop.HasValue)
                query = query.Where(x => x.IsTop == filterArgs.IsTop.Value);

            // IsTeam is stored as a number: a positive value marks a team. OrgUnit has no column
            // that IsJob could be checked against, so it is not applied.
            if (filterArgs.IsTeam.HasValue)
                query = query.Where(x => (x.IsTeam > 0) == filterArgs.IsTeam.Value);

            if (!string.IsNullOrWhiteSpace(filterArgs.Search))
            {
                // The trimmed search text is wrapped in % on both sides, so it matches anywhere in
                // the value: "ab" becomes "%ab%".
                var pattern = $"%{filterArgs.Search.Trim()}%";
                // ILike compares without regard to case, so the pattern "%ab%" matches a Name of
                // "Lab" or a Fullname starting "ABC". A match in either column is enough.
                query = query.Where(x => EF.Functions.ILike(x.Name, pattern) || EF.Functions.ILike(x.Fullname, pattern));
            }

            // Ordering by Id before Skip keeps pages stable from call to call. With Offset 20 and
            // Limit 10 the result is the 21st to 30th unit by Id.
            query = query.OrderBy(x => x.Id).Skip(filterArgs.Offset);

            // A Limit of 0 or below adds no Take, so every unit after the offset is returned.
            if (filterArgs.Limit > 0)
                query = query.Take(filterArgs.Limit);

            return await query.ToArrayAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения списка подразделений по фильтру");
            return null;
        }
    }

    /// <summary>
    /// Получить подразделение по Uid
    /// </summary>
    public async Task<OrgUnit?> GetOrgUnit(Guid orgUnitUid, CancellationToken ct)
    {
        try
        {
            // No matching unit gives null, the same value an error gives, so the result alone does
            // not tell the two cases apart.
            return await _sphereContext.OrgUnit.AsNoTracking().FirstOrDefaultAsync(x => x.Uid == orgUnitUid, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения подразделения {orgUnitUid}");
            return null;
        }
    }

    /// <summary>
    /// Добавить подразделение; Id даёт база, пустой Uid заменяется новым
    /// </summary>
    public async Task<OrgUnit?> AddOrgUnit(OrgUnit orgUnit, CancellationToken ct)
    {
        // Id is reset so that the database assigns it on insert. The caller's object is changed
        // here, before the try, even if the save later fails.
        orgUnit.Id = 0;
        if (orgUnit.Uid == Guid.Empty)
            orgUnit.Uid = Guid.NewGuid();

        try
        {
            _sphereContext.OrgUnit.Add(orgUnit);
            await _sphereContext.SaveChangesAsync(ct);
            // After the save the instance carries the generated Id. Detaching it lets the caller
            // pass it to UpdateOrgUnit later without clashing with a tracked copy of the same key.
            _sphereContext.Entry(orgUnit).State = EntityState.Detached;
            return orgUnit;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка добавления подразделения {orgUnit.Name}");
            return null;
        }
    }

    /// <summary>
    /// Обновить подразделение
    /// </summary>
    public async Task<OrgUnit?> UpdateOrgUnit(OrgUnit orgUnit, CancellationToken ct)
    {
        try
        {
            // Update attaches the passed instance and marks all its columns modified, so every
            // column is written from that object, not only the ones that changed.
            _sphereContext.OrgUnit.Update(orgUnit);
            await _sphereContext.SaveChangesAsync(ct);
            _sphereContext.Entry(orgUnit).State = EntityState.Detached;
            return orgUnit;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка обновления подразделения {orgUnit.Uid}");
            return null;
        }
    }

    /// <summary>
    /// Удалить подразделение
    /// </summary>
    public async Task<bool> RemoveOrgUnit(int orgUnitId, CancellationToken ct)
    {
        try
        {
            // Matching rows are loaded and marked deleted. An Id with no row removes nothing and
            // still gives true.
            _sphereContext.OrgUnit.RemoveRange(_sphereContext.OrgUnit.Where(x => x.Id == orgUnitId));
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка удаления подразделения {orgUnitId}");
            return false;
        }
    }

    /// <summary>
    /// Переместить подразделение в категорию (родительское подразделение); null - в корень
    /// </summary>
    public async Task<bool> MoveOrgUnitToCat(Guid orgUnitUid, Guid? catUid, CancellationToken ct)
    {
        try
        {
            // Queried with tracking, unlike the reads, so that SaveChangesAsync picks up the
            // CatUid change below. A missing unit gives false.
            var orgUnit = await _sphereContext.OrgUnit.FirstOrDefaultAsync(x => x.Uid == orgUnitUid, ct);
            if (orgUnit == null)
                return false;

            // catUid is stored as given; nothing here checks that the category exists.
            orgUnit.CatUid = catUid;
            await _sphereContext.SaveChangesAsync(ct);
            _sphereContext.Entry(orgUnit).State = EntityState.Detached;
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка перемещения подразделения {orgUnitUid} в категорию {catUid}");
            return false;
        }
    }

    /// <summary>
    /// Получить подразделения пользователя
    /// </summary>
    public Task<IEnumerable<OrgUnit>?> GetOrgUnitsForUser(Guid userUid, CancellationToken ct)
        => GetUserOrgUnits(userUid, false, false, ct);

    /// <summary>
    /// Получить подразделения пользователя, для которых заведён шаблон нумератора
    /// </summary>
    public Task<IEnumerable<OrgUnit>?> GetOrgUnitsForUserWithNumerator(Guid userUid, CancellationToken ct)
        => GetUserOrgUnits(userUid, false, true, ct);

    /// <summary>
    /// Получить подразделения верхнего уровня пользователя
    /// </summary>
    public Task<IEnumerable<OrgUnit>?> GetTopOrgUnitsForUser(Guid userUid, CancellationToken ct)
        => GetUserOrgUnits(userUid, true, false, ct);

    /// <summary>
    /// Получить подразделения верхнего уровня пользователя, для которых заведён шаблон нумератора
    /// </summary>
    public Task<IEnumerable<OrgUnit>?> GetTopOrgUnitsForUserWithNumerator(Guid userUid, CancellationToken ct)
        => GetUserOrgUnits(userUid, true, true, ct);

    /// <summary>
    /// Подразделения, в которые входит пользователь (OrgUnitUser), каждое один раз
    /// </summary>
    private async Task<IEnumerable<OrgUnit>?> GetUserOrgUnits(Guid userUid, bool onlyTop, bool withNumerator, CancellationToken ct)
    {
        try
        {
            // Left as a query rather than loaded into memory, so it becomes a subquery of the
            // statement below. The cast to Guid? in the next line makes Contains compare against
            // the type of these UnitUid values.
            var unitUids = _sphereContext.OrgUnitUser.AsNoTracking().Where(x => x.UserUid == userUid).Select(x => x.UnitUid);
            // Filtering units by membership, rather than joining to OrgUnitUser, returns each unit
            // once even if the user has several membership rows for it.
            var query = _sphereContext.OrgUnit.AsNoTracking().Where(x => unitUids.Contains((Guid?)x.Uid));

            if (onlyTop)
                query = query.Where(x => x.IsTop);

            // Keeps only the units that at least one numbering template refers to through
            // OrgUnitUid.
            if (withNumerator)
                query = query.Where(x => _sphereContext.DocNumerationTemplates.Any(t => t.OrgUnitUid == x.Uid));

            return await query.OrderBy(x => x.Id).ToArrayAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения подразделений для пользователя {userUid}");
            return null;
        }
    }

    /// <summary>
    /// Добавить пользователя в подразделение; уже добавленный пользователь - тоже успех
    /// </summary>
    public async Task<bool> AddUserToOrgUnit(Guid userUid, Guid orgUnitUid, CancellationToken ct)
    {
        try
        {
            // An existing membership counts as success, so repeating the call adds no second row.
            var exists = await _sphereContext.OrgUnitUser.AsNoTracking().AnyAsync(x => x.UserUid == userUid && x.UnitUid == orgUnitUid, ct);

            if (!exists)
            {
                var entity = new OrgUnitUser { UserUid = userUid, UnitUid = orgUnitUid };
                _sphereContext.OrgUnitUser.Add(entity);
                await _sphereContext.SaveChangesAsync(ct);
                _sphereContext.Entry(entity).State = EntityState.Detached;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка добавления пользователя {userUid} в подразделение {orgUnitUid}");
            return false;
        }
    }

    /// <summary>
    /// Убрать пользователя из подразделения
    /// </summary>
    public async Task<bool> RemoveUserFromOrgUnit(Guid userUid, Guid orgUnitUid, CancellationToken ct)
    {
        try
        {
            // Removing a membership that does not exist deletes nothing and still gives true.
            _sphereContext.OrgUnitUser.RemoveRange(_sphereContext.OrgUnitUser.Where(x => x.UserUid == userUid && x.UnitUid == orgUnitUid));
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка удаления пользователя {userUid} из подразделения {orgUnitUid}");
            return false;
        }
    }
}
