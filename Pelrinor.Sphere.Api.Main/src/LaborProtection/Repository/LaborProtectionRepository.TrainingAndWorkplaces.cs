/*
 * Deletes workplace rows by id, pages through branches whose name or address contains a search
 * text, and edits an employee training record, then logs the change from two snapshots of its
 * view. Each method catches any exception, logs it and returns false or null instead of throwing.
 * EditTraining reads the view before saving, writes through the tracked entity, then reads the
 * view again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository;

public partial class LaborProtectionRepository
{
    public async Task<bool> RemoveWorkplace(int itemId, CancellationToken ct)
    {
        try
        {
            // Removes every row with this id; when none match, the save still succeeds and the
            // method returns true.
            _sphereContext.LpWorkplace.RemoveRange(_sphereContext.LpWorkplace.Where(x => x.Id == itemId));
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка удаления рабочего места");
            return false;
        }
    }

    public async Task<IEnumerable<LpOrgBranch>?> SearchBranchAddressAsync(string searchPattern, int? offset,
        int? limit, CancellationToken ct)
    {
        try
        {
            // The trimmed pattern is wrapped as %text% and matched case-insensitively against name
            // or address; ordering by Id keeps pages stable, and null offset and limit mean the
            // first 100 matches.
            return await _sphereContext.LpOrgBranch
                .AsNoTracking()
                .Where(x => EF.Functions.ILike(x.Name, string.Format("%{0}%", searchPattern.Trim())) ||
                            EF.Functions.ILike(x.Address, string.Format("%{0}%", searchPattern.Trim())))
                .OrderBy(x => x.Id)
                .Skip(offset ?? 0)
                .Take(limit ?? 100)
                .ToArrayAsync(ct);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, $"Ошибка поиска площадок по адресу {searchPattern}");
            return null;
        }
    }

    public async Task<LpUserEmplTrainingView?> EditTraining(LpUserEmplTrainingView newView,
        Guid authorUid, CancellationToken ct)
    {
        try
        {
            var updatedView = await _sphereContext.LpUserEmplTrainingView
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == newView.Id, ct);
            // A missing view row ends the edit before anything is saved.
            if (updatedView is null)
            {
                _logger.LogError("Ошибка редактирования ОП");
                return null;
            }

            var newEmployeeTraining = (LpUserEmplTraining)newView;
            // FirstAsync throws when no entity row exists, which the catch turns into null.
            var updatedEmployeeTraining = await _sphereContext.LpUserEmplTraining
                .FirstAsync(x => x.Id == newEmployeeTraining.Id, ct);

            // Copies the incoming values onto the tracked entity, so only the properties that
            // differ are written.
            _sphereContext.Entry(updatedEmployeeTraining).CurrentValues.SetValues(newEmployeeTraining);
            await _sphereContext.SaveChangesAsync(ct);
            // Detaching stops the context from tracking this instance after the save.
            _sphereContext.Entry(updatedEmployeeTraining).State = EntityState.Detached;
            var oldView = await _sphereContext.LpUserEmplTrainingView
                .AsNoTracking()
                .FirstAsync(x => x.Id == newView.Id);

            // The pre-save snapshot goes first and the post-save read goes second, whatever the
            // variable names suggest.
            await AddEmployeeTrainingChangeLog(updatedView, oldView, LpChangeProviderTypes.User, authorUid);

            return await _sphereContext.LpUserEmplTrainingView
                .AsNoTracking()
                .FirstAsync(x => x.Id == newView.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка редактирования ОП");
            return null;
        }
    }
}
