/*
 * Transfers an employee, found by OneS Uid, from one employment to another inside a single
 * database transaction. MakeTransferPMO first resolves the user, the source and target departments
 * and their optional domains, and rejects a transfer onto the same workplace. It then deletes the
 * current employment and flags its SOUT and training rows as changed. Next it finds or creates the
 * target workplace, adds a new employment with a training row and, when HasPmoPso agrees, a PMO
 * row, and flags the new SOUT and training rows. Each failed lookup after the input check rolls
 * back, writes an error log under actionId and returns false.
 */
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Departments;
using Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Users;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository;

public partial class LaborProtectionRepository
{
    /// <summary>
    /// Returns true only after CommitAsync succeeds. The intermediate SaveChangesAsync calls run
    /// inside the transaction, so until that commit none of their inserts, deletes or flag updates
    /// are persisted. The steps run in a fixed order: all lookups and the duplicate check come
    /// before any write, so a rejected transfer leaves the database untouched.
    /// </summary>
    public async Task<bool> MakeTransferPMO(UserInfo userInfo, UserEmployment fromDepartment, UserEmployment toDepartment, int actionId, CancellationToken ct)
    {
        // Any exception ends the `await using` scope before the catch runs, so the uncommitted
        // transaction is disposed and rolled back. The catch only logs the error and returns
        // false.
        try
        {
            // Если любое из входных данных = null, то нет смысла продолжать, так как данных недостаточно.
            if (userInfo == null || fromDepartment == null || toDepartment == null)
                return false;

            // Начинаем транзакцию, так как это критическая операция
            await using var transaction = await _sphereContext.Database.BeginTransactionAsync(ct);

            //Найдем этого пользователя
            var user = await _sphereContext.LpUser.AsNoTracking().FirstOrDefaultAsync(x => x.OneSUid == userInfo.Uid, ct);
            // Each early exit below follows the same pattern. It rolls back explicitly, logs a
            // message naming the missing piece, and returns false.
            if (user == null)
            {
                await transaction.RollbackAsync();
                await AddOneSActionErrorLog(actionId, $"Перевод сотрудника {userInfo.Info}. Сотрудник не найден", null);
                return false;
            }

            //Найдем то подразделение, которое свяжем с сотрудником
            var fromDepId = await _sphereContext.LpDepartment.AsNoTracking().Where(x => x.OneSUid == fromDepartment.Department.Uid).Select(x => (int?)x.Id).FirstOrDefaultAsync(ct);
            // The projection to int? makes FirstOrDefaultAsync yield null rather than 0 when no
            // department has this OneS Uid, so the null test here tells "not found" apart from a
            // real Id.
            if (fromDepId == null)
            {
                await transaction.RollbackAsync();
                await AddOneSActionErrorLog(actionId, $"Перевод сотрудника {userInfo.Info}. Подразделение не найдено {fromDepartment.Department.Info}", null);
                return false;
            }
            var fromDepDomain = (LpDepDomain?)null;
            // The domain is looked up only when the incoming department carries a non-empty domain
            // code. Otherwise fromDepDomain stays null, and the employment search below then
            // matches only workplaces with no domain. ILike compares case-insensitively and uses
            // the code as its pattern.
            if (fromDepartment.Department.Domain != null && !string.IsNullOrEmpty(fromDepartment.Department.Domain.Code))
            {
                //Найдем домен в подразделении, если есть
                fromDepDomain = await _sphereContext.LpDepDomain.AsNoTracking().Where(x => x.DepId == fromDepId.Value && EF.Functions.ILike(x.Code, fromDepartment.Department.Domain.Code)).FirstOrDefaultAsync(ct);
                //Если домен не найден
                if (fromDepDomain == null)
                {
                    await transaction.RollbackAsync();
                    await AddOneSActionErrorLog(actionId, $"Перевод сотрудника {userInfo.Info}. Сектор не найден {fromDepartment.Department.Domain.Info}", null);
                    return false;
                }
            }

            //Найдем то подразделение, которое свяжем с сотрудником
            var toDepId = await _sphereContext.LpDepartment.AsNoTracking().Where(x => x.OneSUid == toDepartment.Department.Uid).Select(x => (int?)x.Id).FirstOrDefaultAsync(ct);
            if (toDepId == null)
            {
                await transaction.RollbackAsync();
                await AddOneSActionErrorLog(actionId, $"Перевод сотрудника {userInfo.Info}. Подразделение не найдено {toDepartment.Department.Info}", null);
                return false;
            }
            // Same resolution as for the source side: toDepDomain stays null unless a domain code
            // is supplied, and a supplied but unmatched code aborts the transfer.
            var toDepDomain = (LpDepDomain?)null;
            if (toDepartment.Department.Domain != null && !string.IsNullOrEmpty(toDepartment.Department.Domain.Code))
            {
                //Найдем домен в подразделении, если есть
                toDepDomain = await _sphereContext.LpDepDomain.AsNoTracking().Where(x => x.DepId == toDepId.Value && EF.Functions.ILike(x.Code, toDepartment.Department.Domain.Code)).FirstOrDefaultAsync(ct);
                //Если домен не найден
                if (toDepDomain == null)
                {
                    await transaction.RollbackAsync();
                    await AddOneSActionErrorLog(actionId, $"Перевод сотрудника {userInfo.Info}. Сектор не найден {toDepartment.Department.Domain.Info}", null);
                    return false;
                }
            }

            //Перед тем,как создавать новую связку сотрудников, то необходимо проверить чтобы конечное рабочее место не совпадало с текущим рабочим местом
            if (await (from employments in _sphereContext.LpUserEmployment.AsNoTracking()
                       join workplaces in _sphereContext.LpWorkplace.AsNoTracking() on employments.WorkplaceId equals workplaces.Id
                       where employments.UserId == user.Id
                       && workplaces.JobTitle == toDepartment.JobTitle
                       && employments.IsPrimary == (bool?)toDepartment.IsPrimary
                       && workplaces.DepartmentId == toDepId.Value
                       && (
                                (
                                    toDepDomain == null
                                    && workplaces.DomainId == null
                                )
                                ||
                                (
                                    toDepDomain != null
                                    && workplaces.DomainId == toDepDomain.Id
                                )
                          )
                       select 1).AnyAsync(ct))
            {
                // The user already holds an employment with the target title, primary flag,
                // department and domain. For example, with no target domain, an existing
                // employment in that department and title on a workplace whose DomainId is null
                // counts as the same place.
                await transaction.RollbackAsync();
                await AddOneSActionErrorLog(actionId, $"Перевод сотрудника {userInfo.Info}. Перевод на то же самое рабочее место {toDepartment.Info}", null);
                return false;
            }

            //Получим текущую занятость сотрудника
            var employment = await (from employments in _sphereContext.LpUserEmployment.AsNoTracking()
                                    join workplaces in _sphereContext.LpWorkplace.AsNoTracking() on employments.WorkplaceId equals workplaces.Id
                                    where employments.UserId == user.Id
                                    && workplaces.JobTitle == fromDepartment.JobTitle
                                    && employments.IsPrimary == (bool?)fromDepartment.IsPrimary
                                    && workplaces.DepartmentId == fromDepId.Value
                                    && (
                                            (
                                                fromDepDomain == null
                                                && workplaces.DomainId == null
                                            )
                                            ||
                                            (
                                                fromDepDomain != null
                                                && workplaces.DomainId == fromDepDomain.Id
                                            )
                                )
                                    select employments).FirstOrDefaultAsync(ct);
            // The source employment must match the user, title, primary flag, department and
            // domain exactly. If several match, FirstOrDefaultAsync takes one of them, and only
            // that one is replaced.
            if (employment == null)
            {
                await transaction.RollbackAsync();
                await AddOneSActionErrorLog(actionId, $"Увольнение сотрудника {userInfo.Info}. Рабочее место сотрудника не найдено {fromDepartment.Info})", null);
                return false;
            }

            // Both view rows are read before the employment is deleted. They are the "before"
            // snapshots passed to the change logs further down.
            var oldSoutView = await _sphereContext.LpSoutView.AsNoTracking().FirstOrDefaultAsync(x => x.UserEmploymentId == employment.Id, ct);

            var oldEmpTrainView = await _sphereContext.LpUserEmplTrainingView.AsNoTracking().FirstOrDefaultAsync(x => x.UserEmploymentId == employment.Id, ct);

            //Удаляем старую занятость
            _sphereContext.LpUserEmployment.Remove(employment);
            // Saving now, inside the transaction, makes the deletion visible to the view queries
            // that follow. The re-reads of the SOUT and training views then return their state
            // after the employment is gone.
            await _sphereContext.SaveChangesAsync(ct);

            if (oldSoutView != null)
            {
                // oldSout is the same view row re-read after the deletion. AddSoutChangeLog
                // therefore receives the pre-removal and post-removal versions of one row.
                var oldSout = await _sphereContext.LpSoutView.AsNoTracking().FirstOrDefaultAsync(x => x.Id == oldSoutView.Id, ct);
                if (oldSout != null)
                {
                    // The stub carries only the key. Attaching it and marking HasChanges as
                    // modified makes SaveChangesAsync send an update of just that column, without
                    // loading the entity.
                    var soutChangeForDelete = new LpSout() { Id = oldSout.Id }; ;
                    soutChangeForDelete.HasChanges = true;
                    _sphereContext.LpSout.Attach(soutChangeForDelete)
                        .Property(x => x.HasChanges)
                        .IsModified = true;
                    // CancellationToken.None means this flag update is not cut short by ct once
                    // started.
                    await _sphereContext.SaveChangesAsync(CancellationToken.None);
                    // The stub is detached from change tracking, so later SaveChangesAsync calls
                    // do not re-send it. Another stub with the same key can be attached afterwards.
                    _sphereContext.Entry(soutChangeForDelete).State = EntityState.Detached;
                    await AddSoutChangeLog(oldSoutView, oldSout, LpChangeProviderTypes.OneS);
                    soutChangeForDelete = null;
                }
            }

            // Training is handled like SOUT: a key-only stub flags HasChanges, the stub is
            // detached, and the change is logged with the snapshots read before and after the
            // deletion.
            if (oldEmpTrainView != null)
            {
                var oldTrain = await _sphereContext.LpUserEmplTrainingView.AsNoTracking().FirstOrDefaultAsync(x => x.Id == oldEmpTrainView.Id, ct);
                if (oldTrain != null)
                {
                    // The view's Id is nullable, and GetValueOrDefault supplies the key for the
                    // stub.
                    var delEmplTrain = new LpUserEmplTraining() { Id = oldTrain.Id.GetValueOrDefault() }; ;
                    delEmplTrain.HasChanges = true;
                    _sphereContext.LpUserEmplTraining.Attach(delEmplTrain)
                        .Property(x => x.HasChanges)
                        .IsModified = true;
                    await _sphereContext.SaveChangesAsync(CancellationToken.None);
                    _sphereContext.Entry(delEmplTrain).State = EntityState.Detached;
                    await AddEmployeeTrainingChangeLog(oldEmpTrainView, oldTrain, LpChangeProviderTypes.OneS);
                    delEmplTrain = null;
                }
            }

            //Получаем ID Площадки: по адресу, как при найме; без адреса остаётся площадка старого рабочего места
            var orgBranchId = string.IsNullOrEmpty(toDepartment.Address)
                ? await _sphereContext.LpWorkplace.Where(x => x.Id == employment.WorkplaceId).Select(x => (int?)x.OrgBranchId).FirstAsync(ct)
                : await _sphereContext.LpOrgBranch.AsNoTracking().Where(x => EF.Functions.ILike(x.Address, toDepartment.Address)).Select(x => (int?)x.Id).FirstOrDefaultAsync(ct);
            // An address that no site has gives null, and the transfer stops here.
            int? orgBranchIdNull = orgBranchId;
            if (orgBranchIdNull == null)
            {
                await transaction.RollbackAsync();
                await AddOneSActionErrorLog(actionId, $"Перевод сотрудника {userInfo.Info}. Адрес площадки не найден {toDepartment.Address}", null);
                return false;
            }

            //Проверяем наличие нового рабочего места
            var workplace = await GetFreeWorkplaceForEmployment(orgBranchIdNull.Value, toDepId.Value, toDepDomain?.Id, toDepartment.JobTitle, ct);

            if (workplace == null)
            {
                //Если конечное рабочее место не было найдено, то создаем новое
                workplace = new LpWorkplace()
                {
                    OrgBranchId = orgBranchIdNull.Value,
                    JobTitle = toDepartment.JobTitle,
                    DepartmentId = toDepId.Value,
                    DomainId = toDepDomain?.Id,
                    IsHead = toDepartment.IsHead
                };
                _sphereContext.LpWorkplace.Add(workplace);
                await _sphereContext.SaveChangesAsync(ct);
                // After the insert the workplace stays tracked as Unchanged, with its generated
                // Id. Later saves do not insert it again, and that Id feeds the new SOUT row and
                // the new employment.
                _sphereContext.Entry(workplace).State = EntityState.Unchanged;
                var soutNewWp = new LpSout();
                soutNewWp.WorkplaceId = workplace.Id;
                // The deleted employment's WorkplaceId is still held in memory. It is recorded as
                // the previous workplace on the new workplace's SOUT row.
                soutNewWp.PrevWorkplaceId = employment.WorkplaceId;
                _sphereContext.LpSout.Add(soutNewWp);
                await _sphereContext.SaveChangesAsync(ct);
                _sphereContext.Entry(soutNewWp).State = EntityState.Detached;
                soutNewWp = null;
            }
            else
            {
                //если конечное рабочее место существует, то в его записи СОУТ запоминаем предыдущее рабочее место сотрудника
                var soutByDeletedWpWillNotUsed = await _sphereContext.LpSout.FirstOrDefaultAsync(x => x.WorkplaceId == workplace.Id, ct);
                if (soutByDeletedWpWillNotUsed != null)
                {
                    soutByDeletedWpWillNotUsed.PrevWorkplaceId = employment.WorkplaceId;
                    await _sphereContext.SaveChangesAsync(ct);
                    _sphereContext.Entry(soutByDeletedWpWillNotUsed).State = EntityState.Detached;
                }
                soutByDeletedWpWillNotUsed = null;
            }

            //Создаем новое трудоустройство
            var employment2 = new LpUserEmployment()
            {
                EmploymentDate = toDepartment.EmploymentDate == default ? null : DateOnly.FromDateTime(toDepartment.EmploymentDate.DateTime),
                IsPrimary = toDepartment.IsPrimary,
                PersonnelNumber = toDepartment.PersonnelNumber,
                UserId = user.Id,
                WorkplaceId = workplace.Id
            };
            _sphereContext.LpUserEmployment.Add(employment2);
            await _sphereContext.SaveChangesAsync(ct);
            // Keeping employment2 tracked as Unchanged preserves its generated Id for the training
            // row, the PMO row and the view lookups below.
            _sphereContext.Entry(employment2).State = EntityState.Unchanged;
            // Each new employment gets an empty training row linked by EmploymentId. The view
            // queried further down can then return a row for it.
            var newEmplTrain = new LpUserEmplTraining();
            newEmplTrain.EmploymentId = employment2.Id;
            _sphereContext.LpUserEmplTraining.Add(newEmplTrain);
            await _sphereContext.SaveChangesAsync(ct);
            _sphereContext.Entry(newEmplTrain).State = EntityState.Detached;

            //Проверяем, нужно ли создать еще и Председателя Комиссии ПМО
            var isPmo = await HasPmoPso(toDepId.Value, toDepDomain?.Id, toDepartment.JobTitle, ct);
            if (isPmo)
            {
                var newPmo = new LpPmo();
                newPmo.EmploymentId = employment2.Id;
                _sphereContext.LpPmo.Add(newPmo);
                await _sphereContext.SaveChangesAsync(ct);
                _sphereContext.Entry(newPmo).State = EntityState.Unchanged;
                newPmo = null;
            }

            //Проверим есть ли у нового сотрдуника должность, которую можно отметить галочками в таблице "СОУТ"
            var newSoutView = await _sphereContext.LpSoutView.AsNoTracking().FirstOrDefaultAsync(x => x.UserEmploymentId == employment2.Id, ct);
            if (newSoutView != null)
            {
                var soutChangeForNew = new LpSout() { Id = newSoutView.Id };
                soutChangeForNew.HasChanges = true;
                _sphereContext.LpSout.Attach(soutChangeForNew)
                    .Property(x => x.HasChanges)
                    .IsModified = true;
                await _sphereContext.SaveChangesAsync(CancellationToken.None);
                _sphereContext.Entry(soutChangeForNew).State = EntityState.Unchanged;
                // An empty LpSoutView serves as the "before" state, so the log records the SOUT
                // row as newly appearing for this employment.
                await AddSoutChangeLog(new LpSoutView(), newSoutView, LpChangeProviderTypes.OneS);
                soutChangeForNew = null;
            }

            //Проверим есть ли у нового сотрдуника специализация, есть то отметим на должность эту специализацию
            var newEmplTrainView = await _sphereContext.LpUserEmplTrainingView.AsNoTracking().FirstOrDefaultAsync(x => x.UserEmploymentId == employment2.Id, ct);
            if (newEmplTrainView != null)
            {
                var newTrainingUpdate = new LpUserEmplTraining() { Id = newEmplTrainView.Id.GetValueOrDefault() }; ;
                newTrainingUpdate.HasChanges = true;
                _sphereContext.LpUserEmplTraining.Attach(newTrainingUpdate)
                    .Property(x => x.HasChanges)
                    .IsModified = true;
                await _sphereContext.SaveChangesAsync(CancellationToken.None);
                _sphereContext.Entry(newTrainingUpdate).State = EntityState.Unchanged;
                // As with SOUT, an empty view object is the "before" state, so the training row is
                // logged as new.
                await AddEmployeeTrainingChangeLog(new LpUserEmplTrainingView(), newEmplTrainView, LpChangeProviderTypes.OneS);
                newTrainingUpdate = null;
            }

            // Commit uses ct. If it is cancelled or fails, the exception reaches the catch and the
            // transaction is rolled back on disposal.
            await transaction.CommitAsync(ct);
            return true;
        }
        catch (Exception exception)
        {
            // The message names both source and target placements, since the failure may have
            // happened at any step.
            await AddOneSActionErrorLog(actionId, $"Перевод сотрудника {userInfo.Info}, {fromDepartment.Info} --> {toDepartment.Info}", exception);
            return false;
        }
    }
}
