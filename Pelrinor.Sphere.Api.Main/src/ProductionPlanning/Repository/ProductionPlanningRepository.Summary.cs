/*
 * Builds a production plan summary with one row per responsible manufacturing unit. A single
 * filtered query loads the non-deleted kit components along with each one's yearly need,
 * correction total and daily report total. The first loop folds those into per-unit rows, and the
 * second pass derives the remaining amount. Any exception is logged and returns null.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.ProductionPlanning;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.ProductionPlanning.Repository;

public partial class ProductionPlanningRepository
{
    public async Task<ProdPlanSummary?> GetProdPlanSummaryAsync(LazyLoadArgs args,
        CancellationToken ct)
    {
        try
        {
            // Corrections and daily reports are summed as correlated subqueries inside this one
            // query, and LazyFilter applies to the projected object's properties.
            var comps = await _sphereContext.PpProdPlanKitComponent.AsNoTracking()
                .Where(item => !item.IsDeleted)
                .Select(item => new ProdComponentObject
                {
                    Id = item.Id,
                    MainProductCode = item.Kit.ProdPlan.Product.Code,
                    Code = item.Product.Code,
                    OrderNumber = item.Kit.ProdPlan.OrderNumber + "_К" + item.Kit.Number,
                    Name = item.Product.Name,
                    ManufacturingRoute = item.ManufacturingRoute,
                    Usefull = item.UnitCount,
                    Complects = item.UnitCountPerNode,
                    ResponsibleManufacturing = item.ResponsibleManufacturing,
                    ParentName = item.Applicability,
                    YearNeedest = item.UnitCount * item.UnitCountPerNode,
                    Corr = _sphereContext.PpCorrection
                        .Where(x => x.KitCompId == item.Id)
                        .Sum(x => x.Count),
                    DateComplete = item.DateComplete,
                    ChangeBack = _sphereContext.PpDailyRaport.Where(x => x.KitCompId == item.Id)
                        .Sum(x => x.Count),
                    CalculatedUO = 0,
                    ReallyUO = 0
                }).LazyFilter(args.Filters).ToArrayAsync(ct);

            var res = new ProdPlanSummary();
            foreach (var comp in comps)
            {
                // Grouping is done in memory by linear search on ResponsibleManufacturing, so the
                // cost grows with the number of distinct units.
                if (res.Components.Any(x => x.RespManf == comp.ResponsibleManufacturing))
                {
                    var component =
                        res.Components.Where(x => x.RespManf == comp.ResponsibleManufacturing)
                            .First();
                    // ReallyUO is always 0 from the projection, so this adds need minus
                    // corrections; for example, need 100 with corrections 10 adds 90.
                    component.Preset =
                        component.Preset + ((comp.YearNeedest - (comp.ReallyUO + comp.Corr)));
                    component.Dones += comp.ChangeBack;
                }
                else
                {
                    res.Components.Add(new ProdPlanSummaryComponent
                    {
                        Preset = comp.YearNeedest - (comp.ReallyUO + comp.Corr),
                        Dones = comp.ChangeBack,
                        RespManf = comp.ResponsibleManufacturing
                    });
                }
            }

            // LeftComplete is set only after every component has been folded in; for example,
            // Preset 90 and Dones 30 gives 60.
            foreach (var item in res.Components)
            {
                item.LeftComplete = item.Preset - item.Dones;
            }

            return res;
        }
        catch(Exception e)
        {
            _logger.LogError(e, "Не удалось получить сводную информацию");
            // Cancellation also lands here, because OperationCanceledException is an Exception, so
            // callers cannot tell it from other failures.
            return null;
        }
    }
}
