/*
 * Reads and removes labor-protection PMO records through the shared EF Core context and logger.
 * Each method wraps one query in try/catch, logs any exception and returns null, so callers must
 * treat null as failure rather than as an empty result or false. The snapshot reads use
 * AsNoTracking and page through LazyLoadArgs. The snapshot list and its count share the same
 * ListId filter, so a page and its total agree. Only the department delete tracks an entity and
 * saves changes.
 */
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository;

[SphereService(ServiceLifetime.Scoped)]
public partial class LpPmoRepository
{
    public async Task<IEnumerable<LpPmoView>?> GetPmoAsync(LazyLoadArgs args, CancellationToken ct)
    {
        try
        {
            // Keeps only active PMO rows in the Edited list state, filtering before paging so the
            // page covers matching rows only.
            var cache = await _createPmoViewQuery()
                .Where(pmo => pmo.ListStateId == Data.DataExtensions.LpPmoListState.Edited && pmo.IsActive == true)
                .LazyLoadAsync(args, ct);

            return cache;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения ПМО");
            return null;
        }
    }

    public async Task<IEnumerable<LpPmoListSnapshot>?> GetPartOfSnapshotListAsync(int listId, LazyLoadArgs args,
        CancellationToken ct)
    {
        try
        {
            var cache = await  _sphereContext.LpPmoListSnapshot.AsNoTracking()
                .Where(x=> x.ListId == listId)
                .LazyLoadAsync(args, ct);

            return cache;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка gлучения части списка слепков");
            return null;        }
      
    }
    public async Task<int?> GetCountPartOfSnapshotListAsync(int listId, LazyLoadArgs args,CancellationToken ct)
    {
        try
        {
            var cache = await _sphereContext.LpPmoListSnapshot.AsNoTracking()
                .Where(x=> x.ListId == listId)
                .LazyGetCountAsync(args, ct);

            return cache;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка gлучения части списка слепков");
            return null;        }
      
    }
    public async Task<bool?> ExistsDepartmentInList(int departmentId, CancellationToken ct)
    {
        try
        {
            var exist = await _sphereContext.LpPmoListDepartment.AsNoTracking()
                .Where(x => x.LpDepartmentId == departmentId)
                .FirstOrDefaultAsync(ct);

            // True means the department is linked to at least one list; false means no link; null
            // is left for a failed query.
            return exist is not null;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка проверки наличия ПМО для подразделения");
            return null;
        }
    }

    public async Task<bool?> DeleteDepartmentFromList(int departmentId, CancellationToken ct)
    {
        try
        {
            // Tracked, with no AsNoTracking, because Remove needs an entity the context tracks;
            // only the first matching link is removed.
            var department = await _sphereContext.LpPmoListDepartment
                .FirstOrDefaultAsync(x => x.LpDepartmentId == departmentId, ct);
            // A missing link returns null, the same value an exception gives, not false.
            if (department is null)
                return null;
                
            _sphereContext.LpPmoListDepartment.Remove(department);
            // True when at least one row was written, false when none were.
            return await _sphereContext.SaveChangesAsync(ct) > 0;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка добавления подразделения в списко");
            return null;
        }
    }

}
