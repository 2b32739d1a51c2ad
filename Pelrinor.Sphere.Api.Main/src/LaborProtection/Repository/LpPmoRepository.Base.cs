/*
 * Data access for ПМО records and ПМО lists over the sphereContext EF Core context, with failures
 * logged through the injected logger. Read queries go through the LpPmoView view with harmful
 * factors included and no tracking. Writes happen in a few ways: change-log rows built by
 * comparing list values, whole-list snapshots copied from the view, department-to-list links, and
 * bulk rejection of lists. Most public methods catch every exception and return null, so callers
 * can tell a failure (null) from an empty result (an empty array or 0).
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository;

/// <summary>
/// Репозиторий ПМО: контекст, запросы представления ПМО, журнал изменений, слепки и состояния списков
/// </summary>
public partial class LpPmoRepository
{
    /// <summary>
    /// One context instance serves every member, so the tracked entities and ChangeTracker.Clear
    /// calls in one method affect whatever the next call on this repository saves.
    /// </summary>
    private readonly sphereContext _sphereContext;
    private readonly ILogger<LpPmoRepository> _logger;

    public LpPmoRepository(sphereContext sphereContext, ILogger<LpPmoRepository> logger)
    {
        _sphereContext = sphereContext;
        _logger = logger;
    }

    /// <summary>
    /// ПМО сотрудников с их вредными факторами
    /// </summary>
    private IQueryable<LpPmoView> _createPmoViewQuery() =>
        _createPmoViewWithEmptyQuery().Where(x => x.Id != null);

    /// <summary>
    /// Трудоустройства с их ПМО, и те, у которых ПМО ещё нет (пустые строки)
    /// </summary>
    private IQueryable<LpPmoView> _createPmoViewWithEmptyQuery() =>
        _sphereContext.LpPmoView.AsNoTracking().Include(x => x.Factor);

    /// <summary>
    /// Записать изменения объекта в журнал
    /// </summary>
    private async Task AddChanges(int objId, IEnumerable<IChangedValue> values, LpChangeType changeType,
        LpChangeProviderTypes changeProvider, Guid? authorUid = null)
    {
        await _sphereContext.AddLpChangeLogs(objId, values, changeType, changeProvider, authorUid);
    }

    /// <summary>
    /// Записать изменения списка ПМО
    /// </summary>
    private async Task AddPmoListChangeLog(LpPmoListView oldList, LpPmoListView newList, LpChangeProviderTypes providerType, Guid? authorUid)
    {
        // Only the name, state and author are compared, so a change to any other list property
        // writes no log entry.
        var values = oldList.GetChangedValues(newList,
            new ChangedPropertyInfo<LpPmoListView>(x => x.Name, "Название"),
            new ChangedPropertyInfo<LpPmoListView>(x => x.StateId, "Состояние", typeof(LpPmoListState)),
            new ChangedPropertyInfo<LpPmoListView>(x => x.AuthorUid, "Автор"));
        // A list without an Id is logged under object id 0.
        await AddChanges(newList.Id ?? 0, values, LpChangeType.PmoLists, providerType, authorUid);
    }

    /// <summary>
    /// Слепок списка ПМО: список и ПМО его сотрудников, как они есть сейчас
    /// </summary>
    private async Task CretePmoListSnapshot(LpPmoListView list, Guid userUid, CancellationToken ct)
    {
        var pmos = await _createPmoViewQuery().Where(x => x.ListId == list.Id).ToArrayAsync(ct);
        var snapshot = new LpPmoListSnapshot
        {
            Name = list.Name,
            DateAdd = DateTime.Now,
            AuthorUid = list.AuthorUid,
            ApproverUid = userUid,
            ListId = list.Id,
            LpPmoSnapshot = pmos.Select(x => new LpPmoSnapshot
            {
                Comment = x.Comment,
                Factor = string.Join(", ", x.Factor.Select(f => f.Code)),
                WorkExp = x.WorkExp ?? 0,
                PmoDates = x.PmoDates,
                NextPmoDate = x.NextPmoDate,
                PmoOnceYear = x.PmoOnceYear,
                IsActive = x.IsActive,
                NeedSpaTreatment = x.NeedSpaTreatment ?? false,
                NeedAddMedExam = x.NeedAddMedExam ?? false,
                NeedMedExam = x.NeedMedExam ?? false,
                MedContraindicationId = x.MedContraindicationId,
                EmploymentPersonnelNumber = x.UserEmploymentPersonnelNumber,
                EmploymentIsPrimary = x.UserEmploymentIsPrimary,
                EmploymentDate = x.UserEmploymentDate,
                UserFirstName = x.UserFirstName,
                UserLastName = x.UserLastName,
                UserMiddleName = x.UserMiddleName,
                UserIsMale = x.UserIsMale,
                UserDateOfBirth = x.UserDateOfBirth,
                UserSnils = x.UserSnils,
                WorkplaceNumber = x.WorkplaceNumber,
                WorkplaceJobTitle = x.WorkplaceJobTitle,
                WorkplaceIsHead = x.WorkplaceIsHead ?? false,
                WorkplacePhoneNumber = x.WorkplacePhoneNumber,
                WorkplaceAddress = x.OrgBranchAddress,
                DomainCode = x.DepDomainCode,
                DomainName = x.DepDomainName,
                DepartmentCode = x.DepartmentCode,
                DepartmentName = x.DepartmentName,
                OrgName = x.OrgBranchName,
                OrgAddress = x.OrgBranchAddress
            }).ToArray()
        };
        _sphereContext.LpPmoListSnapshot.Add(snapshot);
        await _sphereContext.SaveChangesAsync(ct);
    }

    /// <summary>
    /// ПМО слепка списка
    /// </summary>
    public async Task<IEnumerable<LpPmoSnapshot>?> GetPmoSnapshotsAsync(int listSnapshotId, CancellationToken ct)
    {
        try
        {
            // Ordering by Id keeps the snapshot rows in insertion order; an unknown snapshot id
            // gives an empty array, not null.
            return await _sphereContext.LpPmoSnapshot
                .AsNoTracking()
                .Where(x => x.ListSnapshotId == listSnapshotId)
                .OrderBy(x => x.Id)
                .ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения слепков ПМО");
            return null;
        }
    }

    /// <summary>
    /// Добавить подразделение в список. Подразделение может быть только в одном списке
    /// </summary>
    public async Task<LpDepartment?> AddDepartmentToList(int departmentId, int listId, CancellationToken ct)
    {
        try
        {
            _sphereContext.LpPmoListDepartment.Add(new LpPmoListDepartment { ListId = listId, LpDepartmentId = departmentId });
            await _sphereContext.SaveChangesAsync(ct);
            // The tracker is cleared after the save and again on failure, so a link row that
            // failed to insert is not sent again by a later SaveChangesAsync on this shared
            // context.
            _sphereContext.ChangeTracker.Clear();

            // The department is read back without tracking, so a missing department yields null
            // just like an error.
            return await _sphereContext.LpDepartment.AsNoTracking().FirstOrDefaultAsync(x => x.Id == departmentId, ct);
        }
        catch (Exception e)
        {
            _sphereContext.ChangeTracker.Clear();
            _logger.LogError(e, "Ошибка добавления подразделения в список");
            return null;
        }
    }

    /// <summary>
    /// Вернуть списки на доработку; возвращает количество возвращённых
    /// </summary>
    public async Task<int?> RejectLists(IEnumerable<int> ids, CancellationToken ct)
    {
        try
        {
            // Lists already in the Rejected state are skipped. For example, if ids 1, 2 and 3 are
            // given and list 2 is already rejected, the result is 2; an empty ids collection gives
            // 0.
            var lists = await _sphereContext.LpPmoList
                .Where(x => ids.Contains(x.Id) && x.StateId != LpPmoListState.Rejected)
                .ToArrayAsync(ct);

            foreach (var list in lists)
            {
                // The log entry is added before StateId is overwritten so that it records the old
                // state's description next to Rejected.
                await AddChanges(list.Id,
                    new ChangesDetector.ChangedValue[]
                    {
                        new("Состояние", list.StateId.GetEnumDescription(), LpPmoListState.Rejected.GetEnumDescription())
                    },
                    LpChangeType.PmoLists, LpChangeProviderTypes.Handmade);
                list.StateId = LpPmoListState.Rejected;
            }

            // One save after the loop stores all state changes together.
            await _sphereContext.SaveChangesAsync(ct);
            return lists.Length;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка возврата списков на доработку");
            return null;
        }
    }

    /// <summary>
    /// Вернуть на доработку списки, отобранные фильтрами
    /// </summary>
    public async Task<int?> RejectListsByFilter(LazyLoadArgs args, CancellationToken ct)
    {
        try
        {
            // The filters pick lists from the list view, and only their ids are passed on.
            // RejectLists then re-reads and re-checks them, so lists already rejected are still
            // not counted.
            var ids = await _sphereContext.LpPmoListView
                .AsNoTracking()
                .LazyFilter(args.Filters)
                .Select(x => x.Id!.Value)
                .ToArrayAsync(ct);

            return await RejectLists(ids, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка возврата списков на доработку");
            return null;
        }
    }
}
