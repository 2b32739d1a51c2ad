using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using Pelrinor.Sphere.Api.CasheServices;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Pelrinor.Sphere.Api.Main.Services.LaborProtection.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository;

[SphereService(ServiceLifetime.Scoped)]
public partial class LpPmoRepository
{
    /// <summary>
    /// Returns null on any failure, so callers must tell null apart from an empty page.
    /// </summary>
    public async Task<IEnumerable<LpPmoView>?> GetPmoAsync(LazyLoadArgs args, CancellationToken ct)
    {
        try
        {
            var cache = await _createPmoViewQuery()
                .Where(pmo => pmo.ListStateId == DataExtensions.LpPmoListState.Edited && pmo.IsActive == true)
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
    /// <summary>
    /// This takes the same filter as GetPartOfSnapshotListAsync, so the count matches its pages for
    /// the same args.
    /// </summary>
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
    /// <summary>
    /// Unlike the other methods, this one has no try/catch, so query failures propagate to the
    /// caller. Returns null when no snapshot entry is in the Success state.
    /// </summary>
    public async Task<int?> GetNumberLastSuccessListAsync(CancellationToken ct)
    {
        
       // Ordering by ListId descending treats the highest ListId as the most recent successful
       // list; e.g. Success rows with ListId 3 and 7 give 7.
       return (await _sphereContext.LpPmoListSnapshot.AsNoTracking()
            .Where(x=>x.ListStateId == (int) DataExtensions.LpPmoListSnapshotState.Success)
            .OrderByDescending(x=> x.ListId).FirstOrDefaultAsync(ct))?.ListId;
        
    }

    public async Task<bool?> ExistsDepartmentInList(int departmentId, CancellationToken ct)
    {
        try
        {
            var exist = await _sphereContext.LpPmoListDepartment.AsNoTracking()
                .Where(x => x.LpDepartmentId == departmentId)
                .FirstOrDefaultAsync(ct);

            return exist is not null;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка проверки наличия ПМО для подразделения");
            return null;
        }
    }

    /// <summary>
    /// Null means either the department was not on the list or deletion failed; false means
    /// SaveChanges wrote nothing.
    /// </summary>
    public async Task<bool?> DeleteDepartmentFromList(int departmentId, CancellationToken ct)
    {
        try
        {
            // The entity is loaded with tracking, because Remove and SaveChanges need a tracked
            // instance. Only the first matching row is removed, even if the department appears
            // more than once.
            var department = await _sphereContext.LpPmoListDepartment
                .FirstOrDefaultAsync(x => x.LpDepartmentId == departmentId, ct);
            if (department is null)
                return null;
                
            _sphereContext.LpPmoListDepartment.Remove(department);
            return await _sphereContext.SaveChangesAsync(ct) > 0;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка добавления подразделения в списко");
            return null;
        }
    }

    /// <summary>
    /// The examination row is not deleted. Clearing ListStateId takes it off the list, which also
    /// drops it from GetPmoAsync, since that method requires the Edited state.
    /// </summary>
    public async Task<bool?> DeleteFromPmoList(int pmoId, CancellationToken ct)
    {
        try
        {
            var record = await _sphereContext.LpPmo.FirstOrDefaultAsync(x => x.Id == pmoId, ct);
            if (record is null)
                return null;

            record.ListStateId = null;
            var result = await _sphereContext.SaveChangesAsync(ct);

            return result > 0;

        }
        catch (Exception e)
        {
            _logger.LogError(e,"Ошибка добавления ПМО в список");
            return null;
        }
    }

}
