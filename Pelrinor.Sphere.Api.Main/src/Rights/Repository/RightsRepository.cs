/*
 * Reads and writes permission data through the EF Core context: right categories, rights, and
 * per-role category entries whose bit mask is turned into rule objects by CreateRules and built
 * from them by CreateMask. Every public method catches any exception, logs it and returns null, so
 * callers must treat null as failure, distinct from an empty result. User permissions merge the
 * entries of every role held by the user or by the users returned by the substitutions service.
 * Grant bits are combined first and deny bits are stripped afterwards. The two update methods save
 * at once.
 */
using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Pelrinor.Sphere.Api.Main.Services.Rights.Repository;

/// <summary>
/// Репозтиорий прав
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class RightsRepository
{
    private readonly sphereContext _sphereContext;
    private readonly SubstitutionsService _substitutionsService;
    private readonly ILogger<RightsRepository> _logger;

    public RightsRepository(sphereContext sphereContext,
                            SubstitutionsService substitutionsService,
                            ILogger<RightsRepository> logger)
    {
        _sphereContext = sphereContext;
        _substitutionsService = substitutionsService;
        _logger = logger;
    }

    /// <summary>
    /// Получить все категории прав
    /// </summary>
    public async Task<IEnumerable<SecRightCat>?> GetAllCatRights(CancellationToken ct)
    {
        try
        {
            // The query is materialised into an array here, so it runs inside the try block and
            // database errors are caught and logged.
            return await _sphereContext.SecRightCat.AsNoTracking().ToArrayAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения списка категорий прав");
            return null;
        }
    }

    /// <summary>
    /// Получить категории прав по идентификатору категории
    /// </summary>
    public async Task<IEnumerable<SecRightCat>?> GetCatRightsByCatId(int? catId, CancellationToken ct)
    {
        try
        {
            // The nullable catId is compared with EF Core's C#-like null semantics, so passing
            // null selects rows whose category is null.
            return await _sphereContext.SecRightCat.AsNoTracking().Where(w => w.CatId == catId).ToArrayAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения списка категорий прав");
            return null;
        }
    }

    /// <summary>
    /// Получить все права
    /// </summary>
    public async Task<IEnumerable<SecRight>?> GetAllRights(CancellationToken ct)
    {
        try
        {
            return await _sphereContext.SecRight.AsNoTracking().ToArrayAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения списка прав");
            return null;
        }
    }

    /// <summary>
    /// Получить права роли
    /// </summary>
    public async Task<IEnumerable<SecRoleRightCat>?> GetRolePermissions(Guid roleUid, CancellationToken ct)
    {
        try
        {
            var result = await _sphereContext.SecRoleRightCat.AsNoTracking()
                .Where(x => x.RoleUid == roleUid)
                .ToArrayAsync(ct);

            // Rules are built from each entry's stored mask before the entries are returned.
            result.AsParallel().ForAll(x => x.CreateRules());
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения списка прав для роли {roleUid}");
            return null;
        }
    }

    /// <summary>
    /// Получить права пользователя
    /// </summary>
    public async Task<IEnumerable<SecRoleRightCat>?> GetUserPermissions(Guid userUid, CancellationToken ct)
    {
        try
        {
            // The returned user ids extend the set of users whose roles count towards this user's
            // permissions.
            var withSubs = await _substitutionsService.GetForSubUsersList(userUid, ct: ct);
            var group = new Dictionary<int, SecRoleRightCat>();


            // The join yields an entry once per matching user-role row, so the same entry can
            // appear more than once; OR-ing the same mask twice gives the same result.
            var allRight = await (from right in _sphereContext.SecRoleRightCat.AsNoTracking()
                                  join role in _sphereContext.SecUserRole.AsNoTracking()
                                  on right.RoleUid equals role.RoleUid
                                  where role.UserUid != null && (role.UserUid == userUid || withSubs!.Contains(role.UserUid.Value))
                                  select right).ToArrayAsync(ct);

            // In the grant pass, the first allow entry of a category becomes that category's
            // result object and later entries OR into its Mask. For example, 0b0101 and 0b0011
            // give 0b0111. A null CatId is grouped under 0.
            foreach (var p in allRight.Where(x => !x.IsDeny))
            {
                if (group.TryGetValue(p.CatId.GetValueOrDefault(), out var grp))
                    grp.Mask = grp.Mask | p.Mask;
                else
                    group.Add(p.CatId.GetValueOrDefault(), p);
            }

            // Deny entries are applied only after all grants, so a deny wins whatever the row
            // order. For example, 0b0111 with a deny of 0b0010 leaves 0b0101. A deny for a
            // category with no grant is ignored.
            foreach (var right in allRight.Where(x => x.IsDeny))
            {
                if (group.TryGetValue(right.CatId.GetValueOrDefault(), out var grp))
                    grp.Mask = grp.Mask & ~(right.Mask);
            }

            // Rules are rebuilt from the merged masks, not from the masks the rows were read with.
            group.AsParallel().ForAll(x => x.Value.CreateRules());

            return group.Values;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения прав для пользователя {userUid}");
            return null;
        }
    }

    /// <summary>
    /// Обновление права
    /// </summary>
    public async Task<SecRight?> UpdateRight(SecRight right, CancellationToken ct)
    {
        try
        {
            // Update attaches the instance and marks it modified; the same instance is returned
            // after saving.
            _sphereContext.SecRight.Update(right);
            await _sphereContext.SaveChangesAsync(ct);
            return right;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка обновления права {right.Name}");
            return null;
        }
    }

    /// <summary>
    /// Обновление прав для роли
    /// </summary>
    public async Task<SecRoleRightCat?> UpdateRightsForRole(SecRoleRightCat roleRight, CancellationToken ct)
    {
        try
        {
            // CreateMask runs before the save and CreateRules after it, so both the saved row and
            // the returned object are brought in line.
            roleRight.CreateMask();

            // Any Id not found in the table, including 0, leads to an insert. The Id is reset to 0
            // so the row is not added under the caller's key.
            if (_sphereContext.SecRoleRightCat.Any(x => x.Id == roleRight.Id))
                _sphereContext.SecRoleRightCat.Update(roleRight);
            else
            {
                roleRight.Id = 0;
                _sphereContext.SecRoleRightCat.Add(roleRight);
            }

            await _sphereContext.SaveChangesAsync(ct);

            roleRight.CreateRules();

            return roleRight;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка обновления права {roleRight.Id} для роли {roleRight.RoleUid}");
            return null;
        }
    }
}
