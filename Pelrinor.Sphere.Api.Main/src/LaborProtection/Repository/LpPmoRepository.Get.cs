/*
 * Read-only queries for PMO records: paged and counted lists, single cards, per-user lists, active
 * counts, factor lists and list contents. Each method builds an EF Core query over the shared
 * context, or over one of the two shared PMO view query builders, then filters it and materialises
 * or counts it. Every method catches any exception, logs it and returns null. Callers can
 * therefore tell a failed query (null) from an empty result (empty sequence or zero).
 */
using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository;

using DT = LpPmoRepository;

/// <summary>
/// Репозиторий ПМО
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public partial class LpPmoRepository
{
    #region Список ПМО
    /// <summary>
    /// Получить список ПМО
    /// </summary>
    public async Task<IEnumerable<LpPmoListView>?> GetListAsync(
        LazyLoadArgs args,
        CancellationToken ct)
    {
        // The catch takes any exception, so a cancelled token also yields null and a log entry
        // rather than a thrown OperationCanceledException.
        try
        {
            // AsNoTracking keeps the returned rows out of the context's change tracker, so editing
            // them and saving this context writes nothing back.
            return await _sphereContext
                .LpPmoListView
                .AsNoTracking()
                .LazyLoadAsync(args, ct);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Ошибка получения списков");
            // For these nullable return types default is null, the same value the card methods
            // return explicitly.
            return default;
        }
    }

    /// <summary>
    /// Получить количество ПМО
    /// </summary>
    public async Task<int?> GetListCount(
        LazyLoadArgs args,
        CancellationToken ct)
    {
        try
        {
            return await _sphereContext
                .LpPmoListView
                .AsNoTracking()
                .LazyGetCountAsync(args, ct);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Ошибка получения списков");
            return default;
        }
    }

    /// <summary>
    /// Получить количество ПМО
    /// </summary>
    public async Task<int?> GetListCount(
        Guid userUid,
        LazyLoadArgs args,
        CancellationToken ct)
    {
        try
        {
            return await _sphereContext
                .LpPmoListView
                .AsNoTracking()
                .Where(x => x.AuthorUid == userUid)
                .LazyGetCountAsync(args, ct: ct);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Ошибка получения списков");
            return default;
        }
    }
    #endregion

    #region Карточка ПМО
    /// <summary>
    /// Получить ПМО
    /// </summary>
    public async Task<LpPmoView?> GetPmoAsync(
        int employmentId,
        CancellationToken ct)
    {
        try
        {
            // FirstOrDefaultAsync returns null when no row has this employment id, and the first
            // row in query order when several do. The result is therefore null both for a missing
            // row and for an error.
            return await _createPmoViewQuery()
                .FirstOrDefaultAsync(x => x.EmploymentId == employmentId, ct);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Ошибка получения ПМО");
            return null;
        }
    }

    /// <summary>
    /// Получить ПМО по id пользователя
    /// </summary>
    public async Task<IEnumerable<LpPmoView>?> GetPmoListByUserIdAsync(
        int userId,
        CancellationToken ct)
    {
        try
        {
            // ToArrayAsync loads every match at once; a user with no PMO gets an empty array, not
            // null.
            return await _createPmoViewQuery()
                .Where(x => x.UserId == userId)
                .ToArrayAsync(ct);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Ошибка получения ПМО");
            return null;
        }
    }

    /// <summary>
    /// Получить количество активных ПМО
    /// </summary>
    public async Task<int?> GetPmoCountByUserIdAsync(
        LazyLoadArgs args,
        CancellationToken ct)
    {
        try
        {
            // Only rows in the Form list state with IsActive true are counted, after which the
            // lazy-load arguments apply. No user filter is applied here.
            return await _createPmoViewQuery()
                .Where(pmo => pmo.ListStateId == Data.DataExtensions.LpPmoListState.Form &&
                             pmo.IsActive == true)
                .LazyGetCountAsync(args, ct);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Ошибка получения количества ПМО");
            return null;
        }
    }
    #endregion

    #region Списки ПМО
    /// <summary>
    /// Получить список факторов условий труда для ПМО
    /// </summary>
    public async Task<IEnumerable<LpPmoFactor>?> GetPmoFactorListAsync(
        CancellationToken ct)
    {
        try
        {
            // The whole factor table is read with no paging or filtering.
            return await _sphereContext
                .LpPmoFactor
                .AsNoTracking()
                .ToArrayAsync(ct);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Ошибка получения списка факторов");
            return null;
        }
    }

    /// <summary>
    /// Получить список ПМО по id списка
    /// </summary>
    public async Task<IEnumerable<LpPmoView>?> GetPmoFactListAsync(
        int listId,
        CancellationToken ct)
    {
        try
        {
            // Uses the second query builder, not the one used by the card methods above.
            return await _createPmoViewWithEmptyQuery()
                .Where(x => x.ListId == listId)
                .ToArrayAsync(ct);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Ошибка получения ПМО");
            return null;
        }
    }
    #endregion
}
