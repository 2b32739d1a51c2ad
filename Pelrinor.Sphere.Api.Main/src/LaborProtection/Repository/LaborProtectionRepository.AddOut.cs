/*
 * Removes one of a user's employments inside a single database transaction. The employment is
 * found by the user's OneSUid, the department, an optional domain code, the job title and the
 * primary flag. Each failed lookup rolls back, writes an error log for the action and returns
 * false. After the delete, the SOUT and training view rows read beforehand are read again, their
 * base rows are marked HasChanges, and change logs compare the old and new view states. Any
 * exception is logged with the action id and also returns false.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Users;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository;

public partial class LaborProtectionRepository
{
    public async Task<bool> AddOutAsync(int actionId, Guid userId, UserInfo? userInfo, UserEmployment? fromDepartment,
        CancellationToken ct)
    {
        // Null inputs return false at once and write no error log, unlike the lookup failures
        // below.
        if (userInfo is null || fromDepartment is null)
            return false;

        try
        {
            await using var transaction = await _sphereContext.Database.BeginTransactionAsync(ct);

            var user = await _sphereContext.LpUser
                .AsNoTracking()
                .Where(x => x.OneSUid == userInfo.Uid)
                .FirstOrDefaultAsync(ct);

            if (user is null)
            {
                // Rollback uses CancellationToken.None so the transaction is still rolled back
                // when the request token has already been cancelled.
                await transaction.RollbackAsync(CancellationToken.None);
                await AddOneSActionErrorLog(actionId, $"Увольнение сотрудника {userInfo.Info}. Сотрудник не найден",
                    null);
                return false;
            }

            var fromDepId = await _sphereContext.LpDepartment
                .AsNoTracking()
                .Where(x => x.OneSUid == fromDepartment.Department.Uid)
                .Select(x => (int?)x.Id)
                .FirstOrDefaultAsync(ct);

            if (!fromDepId.HasValue)
            {
                await transaction.RollbackAsync(CancellationToken.None);
                await AddOneSActionErrorLog(actionId,
                    $"Увольнение сотрудника {userInfo.Info}. Подразделение не найдено {fromDepartment.Department.Info}",
                    null);
                return false;
            }

            LpDepDomain? fromDepDomain = null;

            // The domain lookup runs only for a non-empty domain code. Otherwise fromDepDomain
            // stays null, and the employment match below then requires a workplace with no
            // DomainId. ILike compares the code without regard to case.
            if (fromDepartment.Department.Domain is not null &&
                !string.IsNullOrEmpty(fromDepartment.Department.Domain.Code))
            {
                fromDepDomain = await _sphereContext.LpDepDomain
                    .AsNoTracking()
                    .Where(x => x.DepId == fromDepId.Value &&
                                EF.Functions.ILike(x.Code, fromDepartment.Department.Domain.Code))
                    .FirstOrDefaultAsync(ct);

                if (fromDepDomain is null)
                {
                    await transaction.RollbackAsync(CancellationToken.None);
                    await AddOneSActionErrorLog(actionId,
                        $"Увольнение сотрудника {userInfo.Info}. Сектор не найден {fromDepartment.Department.Domain.Info}",
                        null);
                    return false;
                }
            }

            // Employments are joined to their workplaces so that job title, department and domain
            // can be checked together. If several rows match, FirstOrDefault returns only one of
            // them, and only that one is removed.
            var employment = await _sphereContext.LpUserEmployment
                .AsNoTracking()
                .Join(_sphereContext.LpWorkplace.AsNoTracking(),
                    employments => employments.WorkplaceId,
                    workplaces => workplaces.Id,
                    (employments, workplaces) => new { employments, workplaces })
                .Where(pair => pair.employments.UserId == user.Id &&
                               pair.workplaces.JobTitle == fromDepartment.JobTitle &&
                               pair.employments.IsPrimary == fromDepartment.IsPrimary &&
                               pair.workplaces.DepartmentId == fromDepId.Value &&
                               ((fromDepDomain == null && pair.workplaces.DomainId == null) ||
                                (fromDepDomain != null && pair.workplaces.DomainId == fromDepDomain.Id)))
                .Select(pair => pair.employments)
                .FirstOrDefaultAsync(ct);

            if (employment is null)
            {
                await transaction.RollbackAsync(CancellationToken.None);
                await AddOneSActionErrorLog(actionId,
                    $"Увольнение сотрудника {userInfo.Info}. Рабочее место сотрудника не найдено {fromDepartment.Info})",
                    null);
                return false;
            }

            // Both views are read before the delete so the change logs can record the state as it
            // was before the dismissal.
            var oldSoutView = await _sphereContext.LpSoutView
                .AsNoTracking()
                .Where(x => x.UserEmploymentId == employment.Id)
                .FirstOrDefaultAsync(ct);

            var oldEmpTrainView = await _sphereContext.LpUserEmplTrainingView
                .AsNoTracking()
                .Where(x => x.UserEmploymentId == employment.Id)
                .FirstOrDefaultAsync(ct);

            // The entity was loaded without tracking, so Remove attaches it as Deleted. Saving at
            // once, inside the transaction, lets the view reads below see the row as already gone.
            _sphereContext.LpUserEmployment.Remove(employment);
            await _sphereContext.SaveChangesAsync(ct);

            if (oldSoutView is not null)
            {
                // The view is read again by its own Id. If it no longer returns a row, nothing is
                // updated or logged.
                var new_lpSoutView = await _sphereContext.LpSoutView
                    .AsNoTracking()
                    .Where(x => x.Id == oldSoutView.Id)
                    .FirstOrDefaultAsync(ct);

                if (new_lpSoutView is not null)
                {
                    // A stub with only the key is attached, and just PrevWorkplaceId and
                    // HasChanges are flagged as modified, so the UPDATE writes those two columns
                    // and nothing else. For example, view Id 42 updates LpSout row 42.
                    var prevSout = new LpSout { Id = new_lpSoutView.Id };
                    var newEntry = _sphereContext.LpSout.Attach(prevSout);
                    prevSout.PrevWorkplaceId = null;
                    prevSout.HasChanges = true;
                    newEntry.Property(x => x.PrevWorkplaceId).IsModified = true;
                    newEntry.Property(x => x.HasChanges).IsModified = true;
                    await _sphereContext.SaveChangesAsync(CancellationToken.None);
                    // Detaching stops the stub from clashing with any later tracked entity that
                    // has the same key in this context.
                    newEntry.State = EntityState.Detached;
                    await AddSoutChangeLog(oldSoutView, new_lpSoutView, LpChangeProviderTypes.OneS, null);
                }
            }

            if (oldEmpTrainView is not null)
            {
                var new_lpEmpTrainView = await _sphereContext.LpUserEmplTrainingView
                    .AsNoTracking()
                    .Where(x => x.Id == oldEmpTrainView.Id)
                    .FirstOrDefaultAsync(ct);

                if (new_lpEmpTrainView is not null)
                {
                    // Only HasChanges is flagged as modified, so the UPDATE changes no other
                    // column of the training row. A null view Id is turned into 0 here.
                    var prevEmpTrain = new LpUserEmplTraining { Id = new_lpEmpTrainView.Id ?? 0, HasChanges = true };
                    var newEntry = _sphereContext.LpUserEmplTraining.Attach(prevEmpTrain);
                    newEntry.Property(x => x.HasChanges).IsModified = true;
                    await _sphereContext.SaveChangesAsync(CancellationToken.None);
                    _sphereContext.Entry(prevEmpTrain).State = EntityState.Detached;
                    await AddEmployeeTrainingChangeLog(oldEmpTrainView, new_lpEmpTrainView,
                        LpChangeProviderTypes.OneS, null);
                }
            }

            // The commit is reached only when every lookup and save above has succeeded, so the
            // delete and the HasChanges updates are stored together.
            await transaction.CommitAsync(ct);

            return true;
        }
        catch (Exception exception)
        {
            // By this point the await using scope has ended and the transaction was disposed
            // without a commit, so its uncommitted work was rolled back. The error is logged with
            // the exception attached.
            await AddOneSActionErrorLog(actionId,
                $"Увольнение сотрудника {userInfo.Info}, {fromDepartment.Info}", exception);
            return false;
        }
    }
}
