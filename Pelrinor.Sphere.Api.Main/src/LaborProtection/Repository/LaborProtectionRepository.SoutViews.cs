/*
 * Reads SOUT (labor-condition assessment) data through the shared context and logger fields, using
 * no-tracking queries. The views method filters by branch and pages results through LazyLoadAsync.
 * The two rights methods inner-join rights to org branches and return only the branch id, name and
 * address. The multi-role overload then merges rows per branch, so a branch is allowed an action
 * if any of the given roles allows it. Every method logs exceptions and returns null, so callers
 * must treat null as a failure, separate from an empty result.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.LaborProtection;
using Pelrinor.Sphere.Api.Data.LaborProtection.Sout;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.Extensions;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;
using Pelrinor.Sphere.Api.LazyLoad;
using Pelrinor.Sphere.Api.Services.CacheService.Attributes;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository;

public partial class LaborProtectionRepository
{
    /// <summary>
    /// Получение списка оценок условий труда
    /// </summary>
    [Cacheable(60)]
    public async Task<IEnumerable<LpSoutView>?> GetLpSoutViewsAsync(IEnumerable<int> orgBranches, LazyLoadArgs args, CancellationToken ct)
    {
        try
        {
            // The branch ids are turned into an array inside the predicate, so the query only
            // matches rows in that set. An empty orgBranches therefore returns no rows.
            return await _sphereContext.LpSoutView
                .AsNoTracking()
                .Where(x => orgBranches.ToArray().Contains(x.OrgBranchId))
                .LazyLoadAsync(args, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения оценок условий труда");
            // Null marks a failure. An empty collection means a successful query that found
            // nothing.
            return null;
        }
    }
    
    public async Task<IEnumerable<SoutRight>?> GetSoutRightsAsync(Guid roleUid, CancellationToken ct)
    {
        try
        {
            // The inner join drops any right whose OrgBranchId has no matching branch row.
            return await _sphereContext.LpSoutRight
                .AsNoTracking()
                .Join(
                    _sphereContext.LpOrgBranch.AsNoTracking(), 
                    rights => rights.OrgBranchId, 
                    branches => branches.Id, 
                    (rights, branches) => new
                    {
                        rights, 
                        branches
                    })
                .Where(h => h.rights.RoleUid == roleUid)
                .Select(h => new SoutRight
                {
                    Id = h.rights.Id,
                    OrgBranch = new LpOrgBranch
                    {
                        Id = h.branches.Id,
                        Name = h.branches.Name,
                        Address = h.branches.Address
                    },
                    CanRead = h.rights.CanRead,
                    CanWrite = h.rights.CanWrite,
                    CanWriteProffRisk = h.rights.CanWriteProffRisk,
                    CanDelete = h.rights.CanDelete
                })
                .ToArrayAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения списка площадок для роли {roleUid}");
            return null;
        }
    }
    

    public async Task<IEnumerable<SoutRight>?> GetSoutRightsAsync(IEnumerable<Guid> rolesUids, CancellationToken ct)
    {
        try
        {
            // Unlike the single-role overload, Id is not copied here, so the returned items keep
            // the default Id.
            var rights = await _sphereContext.LpSoutRight
                .AsNoTracking()
                .Join(
                    _sphereContext.LpOrgBranch.AsNoTracking(), 
                    rights => rights.OrgBranchId, 
                    branches => branches.Id, 
                    (rights, branches) => new
                    {
                        rights, 
                        branches
                    })
                .Where(h => rolesUids.ToArray().Contains(h.rights.RoleUid))
                .Select(h => new SoutRight
                {
                    OrgBranch = new LpOrgBranch
                    {
                        Id = h.branches.Id,
                        Name = h.branches.Name,
                        Address = h.branches.Address
                    },
                    CanRead = h.rights.CanRead,
                    CanWrite = h.rights.CanWrite,
                    CanWriteProffRisk = h.rights.CanWriteProffRisk,
                    CanDelete = h.rights.CanDelete
                })
                .ToArrayAsync(ct);

            // Keyed by branch Id, so each branch shows up once however many roles grant rights to
            // it.
            var result = new Dictionary<int, SoutRight>();

            foreach (var right in rights)
            {
                // For example, if role A gives branch 5 CanRead=true and CanWrite=false, and role
                // B gives it CanRead=false and CanWrite=true, the merged entry ends up with both
                // flags true.
                if (result.ContainsKey(right.OrgBranch.Id))
                {
                    var r = result[right.OrgBranch.Id];
                    r.CanRead |= right.CanRead;
                    r.CanWrite |= right.CanWrite;
                    r.CanWriteProffRisk |= right.CanWriteProffRisk;
                    r.CanDelete |= right.CanDelete;
                }
                else
                {
                    // The first row seen for a branch is stored as is. Later rows for that branch
                    // OR their flags into this same object.
                    result.Add(right.OrgBranch.Id, right);
                }
            }

            return result.Values;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения списка площадок для списка ролей");
            // Null on failure, matching the other methods.
            return null;
        }
    }
}
