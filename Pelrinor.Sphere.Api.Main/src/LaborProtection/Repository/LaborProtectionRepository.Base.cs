/*
 * Holds repository members shared across its other parts. These include change-log writers that
 * diff an old and a new view and save one row per changed field, and the change-log read. They
 * also include lookups of a free workplace and of existing PMO for a post, SOUT right creation,
 * training queries, a list's departments, and 1C handlers for user edits and department domains.
 * The 1C handlers report failure by returning false after AddOneSActionErrorLog, which drops the
 * context's pending changes and writes the message into the event's comment. Several writers
 * detach what they saved, so the scoped context stops tracking it.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Departments.Domains;
using Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Users;
using Pelrinor.Sphere.Api.Data.LaborProtection.Sout;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository;

/// <summary>
/// Члены репозитория, которые вызывают другие его части и сервис охраны труда: журнал изменений,
/// ошибки обработки событий 1С, свободное рабочее место, права СОУТ, обучение, подразделения списка
/// </summary>
public partial class LaborProtectionRepository
{
    #region ChangeLog

    /// <summary>
    /// Записать ошибку обработки события 1С: в лог и в комментарий события
    /// </summary>
    private async Task AddOneSActionErrorLog(int actionId, string message, Exception? exception = null)
    {
        // The exception may be null; actionId and message are passed as structured log values.
        _logger.LogError(exception, "Событие 1С {actionId}: {message}", actionId, message);
        // The work of the failed handling is abandoned: nothing of it is saved with the comment.
        _sphereContext.ChangeTracker.Clear();
        // If there is an exception, its Message is appended after a colon. Without one, the plain
        // message becomes the comment.
        await _oneSActionsService.AddComment(actionId, exception is null ? message : $"{message}: {exception.Message}");
    }

    /// <summary>
    /// Записать изменения СОУТ
    /// </summary>
    private async Task AddSoutChangeLog(LpSoutView oldView, LpSoutView newView, LpChangeProviderTypes providerType, Guid? authorUid = null)
    {
        // Only the listed properties are compared. Each changed one yields a value labelled with
        // the caption given here, and that caption is stored as PropertyName in the log.
        var values = oldView.GetChangedValues(newView,
            new ChangedPropertyInfo<LpSoutView>(x => x.CardNumber, "Номер карты"),
            new ChangedPropertyInfo<LpSoutView>(x => x.VerificationDate, "Год проверки"),
            new ChangedPropertyInfo<LpSoutView>(x => x.DeclarationDate, "Дата декларации"),
            new ChangedPropertyInfo<LpSoutView>(x => x.ClassOfConditions, "Класс условий труда"),
            new ChangedPropertyInfo<LpSoutView>(x => x.WorkplaceNumber, "Номер рабочего места"),
            new ChangedPropertyInfo<LpSoutView>(x => x.UserId, "Сотрудник"));
        // When newView.Id is 0, the old view's id is used: new 0 and old 15 logs under 15.
        await _sphereContext.AddLpChangeLogs(newView.Id != 0 ? newView.Id : oldView.Id, values, LpChangeType.Sout, providerType, authorUid);
    }

    /// <summary>
    /// Записать изменения обучения сотрудника
    /// </summary>
    private async Task AddEmployeeTrainingChangeLog(LpUserEmplTrainingView oldView, LpUserEmplTrainingView newView, LpChangeProviderTypes providerType, Guid? authorUid = null)
    {
        var values = oldView.GetChangedValues(newView,
            new ChangedPropertyInfo<LpUserEmplTrainingView>(x => x.CertificationDate, "Дата аттестации"),
            new ChangedPropertyInfo<LpUserEmplTrainingView>(x => x.UserId, "Сотрудник"));
        // Here the ids are nullable: the new id is used, else the old one, else 0.
        await _sphereContext.AddLpChangeLogs(newView.Id ?? oldView.Id ?? 0, values, LpChangeType.EmployeeTraining, providerType, authorUid);
    }

    /// <summary>
    /// Журнал изменений объекта
    /// </summary>
    public async Task<IEnumerable<LpChangeLogsView>?> GetChangeLog(int objId, int objTypeId, CancellationToken ct)
    {
        try
        {
            // Newest first. Rows with the same DateAdd are ordered by descending Id, so their
            // order is stable.
            return await _sphereContext.LpChangeLogsView
                .AsNoTracking()
                .Where(x => x.ObjId == objId && x.ObjTypeId == objTypeId)
                .OrderByDescending(x => x.DateAdd)
                .ThenByDescending(x => x.Id)
                .ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения журнала изменений");
            return null;
        }
    }

    #endregion ChangeLog

    #region Workplace

    /// <summary>
    /// Рабочее место с такими площадкой, подразделением, сектором и должностью, на котором никто не работает
    /// </summary>
    private async Task<LpWorkplace?> GetFreeWorkplaceForEmployment(int orgBranchId, int departmentId, int? domainId, string jobTitle, CancellationToken ct)
    {
        // DomainId is compared with a possibly null domainId, and EF Core by default translates
        // this so that null matches null. A workplace counts as free when it has no employment
        // rows. The lowest Id among them is chosen, so repeated calls pick the same one.
        return await _sphereContext.LpWorkplace
            .AsNoTracking()
            .Where(x => x.OrgBranchId == orgBranchId && x.DepartmentId == departmentId && x.DomainId == domainId
                        && x.JobTitle == jobTitle && !x.LpUserEmployment.Any())
            .OrderBy(x => x.Id)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Есть ли ПМО у работающих в подразделении и секторе на этой должности
    /// </summary>
    private async Task<bool> HasPmoPso(int departmentId, int? domainId, string jobTitle, CancellationToken ct)
    {
        // Unlike the free-workplace lookup, this check does not compare the org branch, so a PMO
        // at any branch counts.
        return await _sphereContext.LpPmo
            .AnyAsync(x => x.Employment.Workplace.DepartmentId == departmentId
                           && x.Employment.Workplace.DomainId == domainId
                           && x.Employment.Workplace.JobTitle == jobTitle, ct);
    }

    #endregion Workplace

    #region SoutRights

    /// <summary>
    /// Дать роли право на площадку. Если право роли на эту площадку уже есть, возвращается оно
    /// </summary>
    public async Task<SoutRight?> AddRight(Guid roleUid, SoutRight right, CancellationToken ct)
    {
        try
        {
            // An empty role uid, or a right with no org branch, gives null before the database is
            // touched.
            if (roleUid == Guid.Empty || right.OrgBranch is null)
                return null;

            // An existing right for this role and branch is returned as stored; the flags in right
            // are not applied to it.
            var soutRight = await _sphereContext.LpSoutRight
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.RoleUid == roleUid && x.OrgBranchId == right.OrgBranch.Id, ct);

            if (soutRight is null)
            {
                soutRight = new LpSoutRight
                {
                    RoleUid = roleUid,
                    OrgBranchId = right.OrgBranch.Id,
                    CanRead = right.CanRead,
                    CanWrite = right.CanWrite,
                    CanWriteProffRisk = right.CanWriteProffRisk,
                    CanDelete = right.CanDelete
                };
                _sphereContext.LpSoutRight.Add(soutRight);
                await _sphereContext.SaveChangesAsync(ct);
                // The entity is detached after saving so that later calls on the same context do
                // not track it.
                _sphereContext.Entry(soutRight).State = EntityState.Detached;
            }

            // The result is re-read through GetSoutRightsAsync so it comes back as a SoutRight,
            // matched by the Id of the saved or found row.
            return (await GetSoutRightsAsync(roleUid, ct))?.FirstOrDefault(x => x.Id == soutRight.Id);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка добавления права роли {roleUid}");
            return null;
        }
    }

    #endregion SoutRights

    #region EmployeeTraining

    /// <summary>
    /// Обучение сотрудников
    /// </summary>
    public async Task<IEnumerable<LpUserEmplTrainingView>?> GetEmployeeTrainingsAsync(LazyLoadArgs args, CancellationToken ct)
    {
        try
        {
            // LazyLoadAsync applies paging, filtering and sorting from args.
            return await _sphereContext.LpUserEmplTrainingView.AsNoTracking().LazyLoadAsync(args, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения обучения сотрудников");
            return null;
        }
    }

    /// <summary>
    /// Количество записей обучения сотрудников
    /// </summary>
    public async Task<int?> GetEmployeeTrainingsCountAsync(LazyLoadArgs args, CancellationToken ct)
    {
        try
        {
            return await _sphereContext.LpUserEmplTrainingView.AsNoTracking().LazyGetCountAsync(args, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения количества записей обучения сотрудников");
            return null;
        }
    }

    #endregion EmployeeTraining

    #region Department

    /// <summary>
    /// Подразделения, добавленные в список ПМО
    /// </summary>
    public async Task<IEnumerable<LpDepartment>?> GetDepartmentsOfList(int listId, CancellationToken ct)
    {
        try
        {
            // Departments are reached through the list-department link rows for this list.
            return await _sphereContext.LpPmoListDepartment
                .AsNoTracking()
                .Where(x => x.ListId == listId)
                .Select(x => x.LpDepartment)
                .ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения подразделений списка {listId}");
            return null;
        }
    }

    #endregion Department

    #region OneS

    /// <summary>
    /// Изменить данные сотрудника по событию 1С
    /// </summary>
    public async Task<bool> EditUserInfo(int actionId, UserInfo? userInfo, CancellationToken ct)
    {
        if (userInfo is null)
            return false;

        try
        {
            // The user is matched by the 1C uid, not the local id. The entity is tracked, so
            // setting its fields and saving updates the row.
            var user = await _sphereContext.LpUser.FirstOrDefaultAsync(x => x.OneSUid == userInfo.Uid, ct);
            if (user is null)
            {
                await AddOneSActionErrorLog(actionId, $"Изменение сотрудника {userInfo.Info}. Сотрудник не найден");
                return false;
            }

            user.FirstName = userInfo.FirstName;
            user.LastName = userInfo.LastName;
            user.MiddleName = userInfo.MiddleName;
            // DateOnly.FromDateTime keeps only the date of DateOfBirth.DateTime and drops the time
            // of day.
            user.DateOfBirth = DateOnly.FromDateTime(userInfo.DateOfBirth.DateTime);
            user.IsMale = userInfo.IsMale;
            user.Snils = userInfo.Snils;
            await _sphereContext.SaveChangesAsync(ct);
            _sphereContext.Entry(user).State = EntityState.Detached;
            return true;
        }
        catch (Exception e)
        {
            // The error path clears the change tracker, so the tracked user with partly set fields
            // is discarded as well.
            await AddOneSActionErrorLog(actionId, $"Изменение сотрудника {userInfo.Info}", e);
            return false;
        }
    }

    /// <summary>
    /// Добавить сектор подразделения по событию 1С
    /// </summary>
    public async Task<bool> DepDomainAdded(int actionId, DepDomainInfo? domainInfo, CancellationToken ct)
    {
        if (domainInfo is null)
            return false;

        try
        {
            // Projecting to int? makes a missing department come back as null instead of 0.
            var depId = await _sphereContext.LpDepartment
                .AsNoTracking()
                .Where(x => x.OneSUid == domainInfo.DepUid)
                .Select(x => (int?)x.Id)
                .FirstOrDefaultAsync(ct);
            if (depId is null)
            {
                await AddOneSActionErrorLog(actionId, $"Добавление сектора {domainInfo.Info}. Подразделение не найдено");
                return false;
            }

            // Codes are compared with ILike, case-insensitively, within the same department. A
            // match is logged as an error and the add fails rather than being skipped silently.
            if (await _sphereContext.LpDepDomain.AnyAsync(x => x.DepId == depId && EF.Functions.ILike(x.Code, domainInfo.Code), ct))
            {
                await AddOneSActionErrorLog(actionId, $"Добавление сектора {domainInfo.Info}. Сектор уже существует");
                return false;
            }

            _sphereContext.LpDepDomain.Add(new LpDepDomain { Code = domainInfo.Code, Name = domainInfo.Name, DepId = depId.Value });
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception e)
        {
            await AddOneSActionErrorLog(actionId, $"Добавление сектора {domainInfo.Info}", e);
            return false;
        }
    }

    /// <summary>
    /// Удалить сектор подразделения по событию 1С
    /// </summary>
    public async Task<bool> DepDomainDeleted(int actionId, DepDomainInfo? domainInfo, CancellationToken ct)
    {
        if (domainInfo is null)
            return false;

        try
        {
            // Deletes every domain of the department with a matching code. When none match,
            // nothing is removed and true is still returned.
            _sphereContext.LpDepDomain.RemoveRange(_sphereContext.LpDepDomain
                .Where(x => x.Dep.OneSUid == domainInfo.DepUid && EF.Functions.ILike(x.Code, domainInfo.Code)));
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception e)
        {
            await AddOneSActionErrorLog(actionId, $"Удаление сектора {domainInfo.Info}", e);
            return false;
        }
    }

    #endregion OneS
}

/// <summary>
/// Журнал изменений охраны труда
/// </summary>
public static class LpChangeLogsExtensions
{
    /// <summary>
    /// Записать изменённые значения объекта objId вида objType в LpChangeLogs
    /// </summary>
    public static async Task AddLpChangeLogs(this sphereContext context, int objId, IEnumerable<IChangedValue> values,
        LpChangeType objType, LpChangeProviderTypes providerType, Guid? authorUid)
    {
        // Builds one row per changed value, with both values stored as strings. An empty author
        // uid is stored as null, and the time is the server's local DateTime.Now.
        var rows = values.Select(x => new LpChangeLogs
        {
            ObjId = objId,
            ObjTypeId = (int)objType,
            PropertyName = x.ValueName,
            OldValue = x.OldValue?.ToString(),
            NewValue = x.NewValue?.ToString(),
            AuthorUid = authorUid == Guid.Empty ? null : authorUid,
            DateAdd = DateTime.Now,
            ProviderTypeId = (int)providerType
        }).ToArray();
        // If there are no changes, no rows are added and nothing is saved.
        if (rows.Length == 0)
            return;

        context.LpChangeLogs.AddRange(rows);
        // Saved without a cancellation token. The rows are then detached so later saves on the
        // context do not touch them.
        await context.SaveChangesAsync();
        foreach (var row in rows)
            context.Entry(row).State = EntityState.Detached;
    }
}
