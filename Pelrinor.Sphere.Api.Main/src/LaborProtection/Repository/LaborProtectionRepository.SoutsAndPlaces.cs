/*
 * Provides read-only lookups for labor protection data: workplaces, departments, org branches and
 * rows of the working-conditions assessment view. Every method wraps its query in try/catch, logs
 * any exception and returns null, so callers cannot tell a failure from an absent record by the
 * result alone. All queries use AsNoTracking, so returned entities are detached from the context.
 * GetDepartments combines the org-unit service with the context, and the lazy-load methods hand
 * filtering and paging to LazyLoadAsync and LazyGetCountAsync using the caller's LazyLoadArgs.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository;

public partial class LaborProtectionRepository
{
    /// <summary>
    ///     Отбор рабочего места по параметрам
    /// </summary>
    /// <param name="orgBranchId"></param>
    /// <param name="departmentId"></param>
    /// <param name="depDomainId"></param>
    /// <param name="jobTitle"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<LpWorkplace?> GetWorkplaceByParams(int orgBranchId, int departmentId, int? depDomainId,
        string jobTitle, CancellationToken ct)
    {
        try
        {
            // DomainId is nullable, so a null argument matches only workplaces whose
            // DomainId is null. When several rows match, the first one the database returns is
            // used.
            return await _sphereContext.LpWorkplace
                .AsNoTracking()
                .FirstOrDefaultAsync(
                    x => x.OrgBranchId == orgBranchId
                         && x.DepartmentId == departmentId
                         && x.DomainId == depDomainId
                         && x.JobTitle == jobTitle, ct);
        }
        catch (Exception ex)
        {
            // On failure the caller gets the same null as when no workplace matches.
            _logger.LogError(ex, "Ошибка получения рабочего места по параметрам");
            return null;
        }
    }

    /// <summary>
    ///     Получить список доступных для этого пользователя подразделений
    /// </summary>
    /// <param name="userUid"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<IEnumerable<LpDepartment>?> GetDepartments(Guid userUid, CancellationToken ct)
    {
        try
        {
            // The user's access is decided by the org-unit service; a null answer from it is
            // passed on as null rather than as an empty list.
            IEnumerable<OrgUnit>? orgUnits =
                await _orgUnitsService.GetOrgUnitsForUser(userUid, ct);

            if (orgUnits == null)
                return null;

            var resultList = new List<LpDepartment>();

            foreach (OrgUnit orgUnit in orgUnits)
            {
                // The match key is the first two characters of CodeNum, or of InnerCode when
                // CodeNum is null or empty; for example CodeNum "47015" gives "47", which selects
                // departments whose Code starts with "47".
                string? code = !string.IsNullOrEmpty(orgUnit.CodeNum)
                    ? orgUnit.CodeNum.Substring(0, 2)
                    : !string.IsNullOrEmpty(orgUnit.InnerCode)
                        ? orgUnit.InnerCode.Substring(0, 2)
                        : null;

                // Units that have neither code add no departments.
                if (code == null) continue;

                // Runs one database query per org unit and skips departments that have a linked
                // LpPmoListDepartment.
                resultList.AddRange(await _sphereContext.LpDepartment
                    .Include(x => x.LpPmoListDepartment)
                    .AsNoTracking()
                    .Where(x => x.LpPmoListDepartment == null && x.Code.StartsWith(code))
                    .ToArrayAsync(ct));
            }

            // Several units can share a prefix and return the same departments, so the list is
            // de-duplicated by Id, keeping the first occurrence.
            return resultList.DistinctBy(x => x.Id);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Ошибка получения подразделениий");
            return null;
        }
    }

    /// <summary>
    /// Uses the same LpPmoListDepartment filter as GetDepartments but without the per-user
    /// restriction, and returns one page as shaped by args.
    /// </summary>
    public async Task<IEnumerable<LpDepartment>?> GetData(LazyLoadArgs args, CancellationToken ct)
    {
        try
        {
            return await _sphereContext.LpDepartment
                .Include(x => x.LpPmoListDepartment)
                .AsNoTracking()
                .Where(x => x.LpPmoListDepartment == null)
                .LazyLoadAsync(args,ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения части списка подразделений");
            return null;
        }
    }

    /// <summary>
    ///     Получить инфо об площадке
    /// </summary>
    /// <param name="orgBranchId"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<LpOrgBranch?> GetOrgBranchInfo(int orgBranchId, CancellationToken ct)
    {
        try
        {
            // Looks up the branch by primary key only; a missing Id yields null.
            return await _sphereContext.LpOrgBranch
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == orgBranchId, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения инфо о площадке");
            return null;
        }
    }

    /// <summary>
    /// Counts the rows that the list overload of GetSoutsFromPlaces pages through, using the same
    /// branch filter and args, so a caller can show a total alongside a page.
    /// </summary>
    public async Task<int?> GetSoutsCountFromPlaces(IEnumerable<int>? orgBranches, LazyLoadArgs args,
        CancellationToken ct)
    {
        try
        {
            return
                await _sphereContext.LpSoutView.AsNoTracking()
                    .Where(x => orgBranches.ToArray().Contains(x.OrgBranchId))
                    .LazyGetCountAsync(args, ct);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Ошибка получения количества оценок условий труда");
            return null;
        }
    }

    /// <summary>
    /// Получение результатов оцени условий труда согласно фильтрам
    /// </summary>
    /// <param name="workplaceId"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<LpSoutView?> GetSoutsFromPlaces(int workplaceId, CancellationToken ct)
    {
        try
        {
            // If several view rows share the workplace, whichever the database returns first is
            // used.
            return await _sphereContext.LpSoutView.AsNoTracking()
                .FirstOrDefaultAsync(x => x.WorkplaceId == workplaceId, ct);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Ошибка получения оценок условий труда");
            return null;
        }
    }

    /// <summary>
    /// Получение результатов оцени условий труда согласно фильтрам
    /// </summary>
    /// <param name="orgBranches"></param>
    /// <param name="args"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<IEnumerable<LpSoutView>?> GetSoutsFromPlaces(IEnumerable<int>? orgBranches, LazyLoadArgs args,
        CancellationToken ct)
    {
        try
        {
            // Rows are restricted to the given branch Ids before LazyLoadAsync applies args, so
            // paging never reaches rows from other branches.
            return
                await _sphereContext.LpSoutView.AsNoTracking()
                    .Where(x => orgBranches.Contains(x.OrgBranchId))
                    .LazyLoadAsync(args, ct);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Ошибка получения оценок условий труда");
            return null;
        }
    }
}
