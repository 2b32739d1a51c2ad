/*
 * Reads labor-protection data for users, departments and workplace assessments, and applies
 * department additions and deletions that arrive as accounting actions. All reads are no-tracking
 * queries; the two per-user department lookups are raw SQL joins on the department's accounting
 * uid. The add and delete methods take an action id, which is used only to log failures through
 * AddOneSActionErrorLog, and report the outcome as a boolean. All methods share one database
 * context, so each save also writes any other changes that context is tracking.
 */
using System.Data;
using System.Reflection;
using System.Text.Json;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.LaborProtection;
using Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Departments;
using Pelrinor.Sphere.Api.Data.LaborProtection.Sout;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.OneS;
using Pelrinor.Sphere.Api.Main.Services.OrgUnits;
using Pelrinor.Sphere.Api.Main.Services.Roles;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public partial class LaborProtectionRepository
    {
        private readonly sphereContext _sphereContext;
        private readonly ILogger<LaborProtectionRepository> _logger;
        private readonly OneSActionsService _oneSActionsService;
        private readonly OrgUnitsService _orgUnitsService;

        public LaborProtectionRepository(sphereContext sphereContext, ILogger<LaborProtectionRepository> logger, OneSActionsService oneSActionsService, OrgUnitsService orgUnitsService)
        {
            _sphereContext = sphereContext;
            _logger = logger;
            _oneSActionsService = oneSActionsService;
            _orgUnitsService = orgUnitsService;
        }

        #region User

        /// <summary>
        /// Returns the employment view row with this id, or null when none exists.
        /// </summary>
        public async Task<LpUserEmploymentView?> GetUserViewById(int userId, CancellationToken ct)
        {
            return await _sphereContext.LpUserEmploymentView
                .AsNoTracking()
                .Where(x => x.Id == userId)
                .FirstOrDefaultAsync(ct);
        }

        #endregion User

        #region Department

        public async Task<LpDepartment?> GetDepartmentById(int departmentId, CancellationToken ct)
        {
            return await _sphereContext.LpDepartment
                .AsNoTracking()
                .Where(x => x.Id == departmentId)
                .FirstOrDefaultAsync(ct);
        }

        /// <summary>
        /// Returns departments joined to the user's employment rows by accounting uid, one row per
        /// match, so a department can appear more than once.
        /// </summary>
        public async Task<IEnumerable<LpDepartment>?> GetNotIncludedDepartmentsForUser(Guid userUid, CancellationToken ct)
        {
            // {0} becomes a SQL parameter, and the uid is sent as its string form.
            return await _sphereContext.LpDepartment
                .FromSqlRaw("select LP_DEPARTMENT.* from LP_DEPARTMENT left join LP_USER_EMPL on LP_USER_EMPL.DEPARTMENT_ONE_SU = LP_DEPARTMENT.ONE_S_UID where LP_USER_EMPL.USER_UID = {0};", userUid.ToString())
                .AsNoTracking()
                .ToArrayAsync(ct);
        }

        /// <summary>
        /// Returns departments whose accounting uid is granted in object rights on the user's
        /// lists; a department granted through several lists appears once per grant.
        /// </summary>
        public async Task<IEnumerable<LpDepartment>?> GetDepartmentsForUser(Guid userUid, CancellationToken ct)
        {
            return await _sphereContext.LpDepartment
                .FromSqlRaw("select LP_DEPARTMENT.* from HST_LIST join HST_LIST_OBJECT_RIGHTS on HST_LIST.ID = HST_LIST_OBJECT_RIGHTS.LIST_ID join lp_department on lp_department.ONE_S_UID = HST_LIST_OBJECT_RIGHTS.OBJECT_UID WHERE HST_LIST.USER_UID = {0};", userUid.ToString())
                .AsNoTracking()
                .ToArrayAsync(ct);
        }

        #endregion Department

        #region Sout

        /// <summary>
        /// With no ordering, FirstOrDefaultAsync picks an unspecified row if several assessments
        /// share the workplace, and null if there are none.
        /// </summary>
        public async Task<LpSoutView?> GetSoutForWorkplace(int workplaceId, CancellationToken ct)
        {
            return await _sphereContext.LpSoutView
                .AsNoTracking()
                .Where(x => x.WorkplaceId == workplaceId)
                .FirstOrDefaultAsync(ct);
        }

        #endregion Sout

        #region Departments Hst

        public async Task<bool> DepartmentAdded(int actionId, DepartmentInfo? departmentInfo, CancellationToken ct)
        {
            // A null payload returns false without logging anything, unlike the other failure
            // paths.
            if (departmentInfo is null)
                return false;

            // Failures are logged against the accounting action and reported as false, never
            // rethrown.
            try
            {
                // The row is loaded only to test whether it exists, so it is not tracked.
                var hstExist = await _sphereContext.LpDepartment
                    .AsNoTracking()
                    .Where(x => x.OneSUid == departmentInfo.Uid)
                    .FirstOrDefaultAsync(ct);

                // Departments are matched by their accounting uid, and an existing one is logged
                // as an error rather than updated.
                if (hstExist is not null)
                {
                    await AddOneSActionErrorLog(actionId, "Добавление подразделения " + departmentInfo.Info + ". Подразделение уже существует", null);
                    return false;
                }

                // A department without a parent gets a null parent uid.
                var hstObject = new LpDepartment()
                {
                    Code = departmentInfo.Code,
                    Name = departmentInfo.Name,
                    OneSUid = departmentInfo.Uid,
                    OneSParentUid = departmentInfo.ParentDepartment?.Uid,
                };
                _sphereContext.LpDepartment.Add(hstObject);
                // The save also writes any other changes pending in the shared context, not only
                // this department.
                await _sphereContext.SaveChangesAsync(ct);
                return true;
            }
            catch (Exception e)
            {
                await AddOneSActionErrorLog(actionId, "Добавление подразделения " + departmentInfo.Info, e);
                return false;
            }
        }

        public async Task<bool> DepartmentDeleted(int actionId, DepartmentInfo? departmentInfo, CancellationToken ct)
        {
            // A null payload returns false without logging, so the action gets no error record.
            if (departmentInfo is null)
                return false;

            try
            {
                // Every row with this uid is removed. When none match, the save still succeeds and
                // true is returned.
                var hst = _sphereContext.LpDepartment
                    .Where(x => x.OneSUid == departmentInfo.Uid);

                // RemoveRange runs the query and tracks each matching row for deletion, so several
                // rows with the same uid are all removed.
                _sphereContext.LpDepartment.RemoveRange(hst);

                await _sphereContext.SaveChangesAsync(ct);
                return true;
            }
            catch (Exception e)
            {
                // The exception is logged with the department info, and the caller sees only
                // false.
                await AddOneSActionErrorLog(actionId, "Удаление подразделения " + departmentInfo.Info, e);
                return false;
            }
        }

        #endregion Departments Hst
    }
}
