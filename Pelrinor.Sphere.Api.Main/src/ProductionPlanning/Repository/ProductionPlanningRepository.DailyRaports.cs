/*
 * Reads daily arrival records for production planning components from the shared `_sphereContext`,
 * in three read-only queries. Two of them filter by one component's `Id`, returning its arrival
 * history or a count of its records. The third joins each record to its order number and product
 * code, then applies paging or filter arguments. Each method logs any exception and returns null,
 * so callers can tell a failure from an empty result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.ProductionPlanning;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.ProductionPlanning.Repository;

public partial class ProductionPlanningRepository
{
    /// <summary>
    ///     Асинхронное получение истории прихода компонента
    /// </summary>
    /// <param name="comp">Компонент</param>
    /// <returns>История прихода компонента</returns>
    public async Task<IEnumerable<PlanComponentLog>?> GetDailyRaportsByKitComp(ProdComponentObject comp,
        CancellationToken ct)
    {
        try
        {
            // Only `Count` and `Date` are projected, so the query selects just those columns; with
            // no matching records the result is an empty array, not null.
            return await _sphereContext.PpDailyRaport
                .AsNoTracking()
                .Where(Rap => Rap.KitCompId == comp.Id)
                .Select(Rap => new PlanComponentLog { Count = Rap.Count, Date = Rap.Date })
                .ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError("не удалось получить историю поступлений", e);
        }

        // Reached only after an exception; a successful query never returns null.
        return null;
    }

    /// <summary>
    ///     Асинхронное получение количества записей прихода компонента
    /// </summary>
    /// <param name="comp">Компонент</param>
    /// <returns>Количество записей прихода компонента</returns>
    public async Task<int?> GetCountDailyRaportsByKitComp(ProdComponentObject comp, CancellationToken ct)
    {
        try
        {
            // The count runs in the database rather than loading rows, and gives 0 when the
            // component has no records.
            return await _sphereContext.PpDailyRaport
                .AsNoTracking()
                .Where(x => x.KitCompId == comp.Id)
                .CountAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError("не удалось получить количество записей поступлений", e);
        }

        return null;
    }

    /// <summary>
    ///     Асинхронное получения записей ежедневных отчетов по фильтрам
    /// </summary>
    /// <param name="args">Параметры выгрузки</param>
    /// <returns>Записи ежедневных отчетов</returns>
    public async Task<IEnumerable<PpReceipt>?> GetReceiptsRaportsAsync(LazyLoadArgs args,
        CancellationToken ct)
    {
        try
        {
            // `LazyLoadAsync` runs after the projection, so `args` work on `PpReceipt` fields.
            // Each `Date` becomes that day at 00:00.
            var result = await _sphereContext.PpDailyRaport
                .AsNoTracking()
                .Select(x => new PpReceipt
                {
                    Id = x.Id,
                    Order = x.KitComp.Kit.ProdPlan.OrderNumber,
                    Code = x.KitComp.Product.Code,
                    Count = x.Count,
                    Date = x.Date.ToDateTime(TimeOnly.MinValue),
                    Transit = x.Transit
                })
                .LazyLoadAsync(args, ct);

            return result;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Не удалось получить записи");
        }

        // Null here means the query failed, unlike an empty page of results.
        return null;
    }
}
