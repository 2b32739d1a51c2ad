/*
 * Reads production-planning remains from the raw report table for lazily loaded lists: single
 * rows, sums per code, the number of those per-code groups, and one parser action. Each query runs
 * without change tracking and hands the caller's lazy-load args to LazyLoadAsync or
 * LazyGetCountAsync. The list and action lookups log failures and return null. The count method
 * lets exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.ProductionPlanning;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Threading;

namespace Pelrinor.Sphere.Api.Main.Services.ProductionPlanning.Repository;

public partial class ProductionPlanningRepository
{
    /// <summary>
    /// Each raw row is projected as is, with its date-only value turned into a DateTime at midnight
    /// of the same day.
    /// </summary>
    public async Task<IEnumerable<Data.ProductionPlanning.PpRemain>?> GetRemains(
        LazyLoadArgs args,
        CancellationToken ct)
    {
        try
        {
            return await _sphereContext.PpRawRaport
                .AsNoTracking()
                .Select(x => new Data.ProductionPlanning.PpRemain
                {
                    Id = x.Id, 
                    Code = x.Code, 
                    Count = x.Count,
                    Date = x.Date.ToDateTime(TimeOnly.MinValue)
                })
                .LazyLoadAsync(args, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Не удалось получить записи");
            // Null marks a failed query, unlike an empty sequence, which means no matching rows.
            return null;
        }
    }

    /// <summary>
    /// Counts groups by Code, not raw rows, so rows with codes A, A and B give 2, matching the rows
    /// GetRemainsSum returns.
    /// </summary>
    public async Task<int?> GetRemainsCount(
        LazyLoadArgs args,
        CancellationToken ct)
    {
        var remainsCount = await _sphereContext.PpRawRaport
            .AsNoTracking()
            .GroupBy(x => x.Code)
            .Select(x => new PpRemainsSum
            {
                Code = x.Key,
                Count = x.Sum(x => x.Count)
            })
            .LazyGetCountAsync(args, ct);

        return remainsCount;
    }

    public async Task<IEnumerable<Data.ProductionPlanning.PpRemainsSum>?> GetRemainsSum(
        LazyLoadArgs args,
        CancellationToken ct)
    {
        try
        {
            return await _sphereContext.PpRawRaport
                .AsNoTracking()
                .GroupBy(x => x.Code)
                .Select(x => new Data.ProductionPlanning.PpRemainsSum()
                {
                    Id = x
                        .Select(x => x.Id)
                        .First(),
                    Code = x.Key,
                    Count = x.Sum(x => x.Count)
                })
                .LazyLoadAsync(args, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Не удалось получить записи");
            return null;
        }
    }

    public async Task<PpParserAction?> GetParserAction(
        int actionId,
        CancellationToken ct)
    {
        try
        {
            // An action that is already checked gives null, just as a missing one or a failed
            // query does.
            var result = await _sphereContext.PpParserAction
                .AsNoTracking()
                .Where(x => x.Id == actionId && x.IsChecked == false)
                .FirstOrDefaultAsync(ct);

            return result;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения действия по ID");
            return null;
        }
    }
}
