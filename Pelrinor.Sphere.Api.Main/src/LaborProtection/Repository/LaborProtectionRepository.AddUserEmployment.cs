/*
 * Records a hire received as UserInfo and UserEmployment, all inside one database transaction. It
 * finds or creates the person by OneSUid and resolves the branch by address, the department by Uid
 * and an optional domain by code. It then rejects a repeat of the same employment and reuses or
 * creates a workplace together with its LpSout row. Finally it adds the employment, its training
 * row and an optional LpPmo row, and flags the related Sout and training view rows as changed with
 * change logs. Every failure path writes an action error log under actionId and returns false;
 * only a full run commits.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Users;
using Microsoft.Extensions.DependencyInjection;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository
{
    public partial class LaborProtectionRepository
    {
        /// <summary>
        /// Returns true only after the transaction commits; every other outcome returns false, and
        /// the inputs are expected to be non-null.
        /// </summary>
        public async Task<bool> AddUserEmployment(UserInfo userInfo, UserEmployment toDepartment, int actionId,
            CancellationToken ct)
        {
            // Null input returns before any database work, so no error log is written for it.
            if (userInfo == null || toDepartment == null) return false;
            try
            {
                // Every SaveChangesAsync below runs in this transaction, so a rollback also
                // removes a newly created user or workplace; leaving the block without commit, as
                // the catch path does, discards the changes too.
                await using (var trans = await _sphereContext.Database.BeginTransactionAsync(ct))
                {
                    var user = await _sphereContext.LpUser
                        .AsNoTracking()
                        .FirstOrDefaultAsync(x => x.OneSUid == userInfo.Uid, ct);

                    if (user == null)
                    {
                        user = new LpUser
                        {
                            OneSUid = userInfo.Uid,
                            FirstName = userInfo.FirstName,
                            LastName = userInfo.LastName,
                            MiddleName = userInfo.MiddleName,
                            DateOfBirth = DateOnly.FromDateTime(userInfo.DateOfBirth.DateTime),
                            IsMale = userInfo.IsMale,
                            Snils = userInfo.Snils
                        };
                        _sphereContext.LpUser.Add(user);
                        // Saving here assigns user.Id, which the duplicate check and the new
                        // employment need; detaching keeps the context from tracking the entity
                        // afterwards.
                        await _sphereContext.SaveChangesAsync(ct);
                        _sphereContext.Entry(user).State = EntityState.Detached;
                    }

                    #region Получение подразделения и домена по uid

                    int? toDepId;
                    // The address is matched with PostgreSQL ILIKE, which ignores case and treats
                    // % and _ in the given address as wildcards; no match yields null.
                    if (!string.IsNullOrEmpty(toDepartment.Address))
                    {
                        toDepId = await _sphereContext.LpOrgBranch
                            .AsNoTracking()
                            .Where(x => Microsoft.EntityFrameworkCore.NpgsqlDbFunctionsExtensions.ILike(EF.Functions,
                                x.Address, toDepartment.Address))
                            .Select(x => (int?)x.Id)
                            .FirstOrDefaultAsync(ct);
                    }
                    else
                    {
                        // With no address, the branch with the smallest Id is used; FirstAsync
                        // throws when there are no branches, which ends in the catch block, so
                        // toDepId is null only on the address path.
                        toDepId = await _sphereContext.LpOrgBranch
                            .AsNoTracking()
                            .OrderBy(x => x.Id)
                            .Select(x => x.Id)
                            .FirstAsync(ct);
                    }

                    if (toDepId == null)
                    {
                        // Rolling back here undoes the user insert made above if the user was new.
                        await trans.RollbackAsync();
                        
                        await AddOneSActionErrorLog(
                            actionId,
                            $"Найм сотрудника {userInfo.Info}. Адрес площадки не найден {toDepartment.Address}");
                        return false;
                    }

                    // The department is matched exactly on its Uid; a missing one aborts the hire.
                    var toDepartmentId = await _sphereContext.LpDepartment
                        .AsNoTracking()
                        .Where(x => x.OneSUid == toDepartment.Department.Uid)
                        .Select(x => (int?)x.Id)
                        .FirstOrDefaultAsync(ct);

                    if (toDepartmentId == null)
                    {
                        await trans.RollbackAsync();

                        await AddOneSActionErrorLog(
                            actionId,
                            $"Найм сотрудника {userInfo.Info}. Подразделение не найдено {toDepartment.Department.Info}");
                        return false;
                    }

                    LpDepDomain toDepDomain = null;
                    // A domain is looked up only when a code is given, and only within the
                    // resolved department; a given code that matches nothing aborts, while no code
                    // means a workplace without a domain.
                    if (toDepartment.Department.Domain != null &&
                        !string.IsNullOrEmpty(toDepartment.Department.Domain.Code))
                    {
                        toDepDomain = await _sphereContext.LpDepDomain
                            .AsNoTracking()
                            .Where(x => x.DepId == toDepartmentId.Value && Microsoft.EntityFrameworkCore.NpgsqlDbFunctionsExtensions.ILike(EF.Functions, x.Code, toDepartment.Department.Domain.Code))
                            .FirstOrDefaultAsync(ct);
                        if (toDepDomain == null)
                        {
                            await trans.RollbackAsync();
                       
                            await AddOneSActionErrorLog(
                                actionId,
                                $"Найм сотрудника {userInfo.Info}. Сектор не найден {toDepartment.Department.Domain.Info}");
                            return false;
                        }
                    }

                    // Counts as a repeat when the user already has an employment with the same
                    // primary flag whose workplace has the same job title and department, and
                    // either no domain on both sides or the same domain. The branch is not
                    // compared, so a primary hire as the same title in department 5 without a
                    // domain is rejected even at a different address.
                    var isExists = await _sphereContext.LpUserEmployment
                        .AsNoTracking()
                        .Join(
                            _sphereContext.LpWorkplace
                                .AsNoTracking(),
                            employments => employments.WorkplaceId,
                            workplaces => workplaces.Id,
                            (employments, workplaces) => new
                            {
                                employments,
                                workplaces,
                            }
                        )
                        .Where(x =>
                            x.employments.UserId == user.Id
                            && x.workplaces.JobTitle == toDepartment.JobTitle
                            && x.employments.IsPrimary == toDepartment.IsPrimary
                            && x.workplaces.DepartmentId == toDepartmentId.Value
                            && (toDepDomain == null && x.workplaces.DomainId == null
                                || (toDepDomain != null && x.workplaces.DomainId == toDepDomain.Id))
                        )
                        .Select(x => 1)
                        .AnyAsync(ct);
                    if (isExists)
                    {
                        await trans.RollbackAsync();
                        await AddOneSActionErrorLog(
                            actionId,
                            $"Найм сотрудника {userInfo.Info}. Найм на то же самое рабочее место {toDepartment.Info}");
                        return false;
                    }

                    // Reuse is tried first with branch, department, domain and job title; a new
                    // workplace is created only when none is returned.
                    var workplace = await GetFreeWorkplaceForEmployment(toDepId.Value, toDepartmentId.Value, toDepDomain?.Id,
                        toDepartment.JobTitle, ct);
                    if (workplace == null)
                    {
                        // IsHead is set only on a newly created workplace, so a reused workplace
                        // keeps its own value.
                        workplace = new LpWorkplace
                        {
                            OrgBranchId = toDepId.Value,
                            JobTitle = toDepartment.JobTitle,
                            DepartmentId = toDepartmentId.Value,
                            DomainId = toDepDomain?.Id,
                            IsHead = toDepartment.IsHead,
                        };
                        _sphereContext.LpWorkplace.Add(workplace);
                        await _sphereContext.SaveChangesAsync(ct);
                        _sphereContext.Entry(workplace).State = EntityState.Detached;

                        // The workplace had to be saved first because its generated Id is the
                        // foreign key of this Sout row.
                        var sout = new LpSout
                        {
                            WorkplaceId = workplace.Id
                        };
                        _sphereContext.LpSout.Add(sout);
                        await _sphereContext.SaveChangesAsync(ct);
                        _sphereContext.Entry(sout).State = EntityState.Detached;
                    }

                    // A default DateTimeOffset means no date and is stored as null; otherwise the
                    // clock time of the offset value, without converting the offset, becomes the
                    // DateOnly.
                    var employment = new LpUserEmployment
                    {
                        EmploymentDate = toDepartment.EmploymentDate != default(DateTimeOffset)
                            ? DateOnly.FromDateTime(toDepartment.EmploymentDate.DateTime)
                            : null, 
                        IsPrimary = toDepartment.IsPrimary,
                        PersonnelNumber = toDepartment.PersonnelNumber,
                        UserId = user.Id,
                        WorkplaceId = workplace.Id,
                    };
                    _sphereContext.LpUserEmployment.Add(employment);
                    await _sphereContext.SaveChangesAsync(ct);
                    _sphereContext.Entry(employment).State = EntityState.Detached;

                    // The training row refers to employment.Id, which the preceding save assigned.
                    var uet = new LpUserEmplTraining()
                    {
                        EmploymentId = employment.Id
                    };
                    _sphereContext.LpUserEmplTraining.Add(uet);
                    await _sphereContext.SaveChangesAsync(ct);
                    _sphereContext.Entry(uet).State = EntityState.Detached;

                    // HasPmoPso decides, from department, domain and job title, whether the
                    // employment also gets an LpPmo row.
                    var isPmo = await HasPmoPso(toDepartmentId.Value, toDepDomain?.Id, toDepartment.JobTitle, ct);
                    if (isPmo)
                    {
                        var pmo = new LpPmo
                        {
                            EmploymentId = employment.Id
                        };
                        _sphereContext.LpPmo.Add(pmo);
                        await _sphereContext.SaveChangesAsync(ct);
                        _sphereContext.Entry(pmo).State = EntityState.Detached;
                    }

                    // The view row for the new employment gives the Id of the Sout to flag; when
                    // no row exists, nothing is flagged or logged.
                    var sout2View = await _sphereContext.LpSoutView
                        .AsNoTracking()
                        .FirstOrDefaultAsync(x => x.UserEmploymentId == employment.Id, ct);
                    if (sout2View != null)
                    {
                        var sout = new LpSout
                        {
                            Id = sout2View.Id,
                            HasChanges = true,
                        };
                        // A stub entity with only Id and HasChanges is attached, and only that
                        // property is marked modified, so the update writes that single column.
                        _sphereContext.LpSout.Attach(sout).Property(x => x.HasChanges).IsModified = true;
                        // CancellationToken.None keeps this update from being cancelled by ct,
                        // although the later commit still uses ct.
                        await _sphereContext.SaveChangesAsync(CancellationToken.None);
                        _sphereContext.Entry(sout).State = EntityState.Detached;
                        // The change log receives an empty LpSoutView alongside the found view
                        // row.
                        await AddSoutChangeLog(new LpSoutView(), sout2View, LpChangeProviderTypes.OneS);
                    }


                    var uet2View = await _sphereContext.LpUserEmplTrainingView
                        .AsNoTracking()
                        .FirstOrDefaultAsync(x => x.UserEmploymentId == employment.Id, ct);
                    if (uet2View != null)
                    {
                        // A null Id in the view row becomes 0 through GetValueOrDefault.
                        var uetUpd = new LpUserEmplTraining
                        {
                            Id = uet2View.Id.GetValueOrDefault(),
                            HasChanges = true,
                        };
                        // The same single-column update as for Sout, here setting HasChanges on
                        // the training row.
                        _sphereContext.LpUserEmplTraining.Attach(uetUpd).Property(x => x.HasChanges).IsModified = true;
                        await _sphereContext.SaveChangesAsync(CancellationToken.None);
                        _sphereContext.Entry(uetUpd).State = EntityState.Detached;

                        await AddEmployeeTrainingChangeLog(new LpUserEmplTrainingView(), uet2View, LpChangeProviderTypes.OneS);
                    }

                    #endregion

                    // Reached only after every lookup and insert has succeeded; this is the single
                    // point that returns true.
                    await trans.CommitAsync(ct);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation through ct, is logged with the exception
                // under actionId; by this point the transaction has been disposed without commit,
                // so none of the inserts remain.
                await AddOneSActionErrorLog(
                    actionId,
                    $"Найм сотрудника {userInfo.Info}, {toDepartment.Info}",
                    ex);
                return false;
            }
        }
    }
}
