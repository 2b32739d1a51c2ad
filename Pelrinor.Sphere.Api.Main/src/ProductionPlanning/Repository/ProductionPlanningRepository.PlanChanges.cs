/*
 * Applies one set of plan changes to a single production-plan kit found by order number, plan
 * product code and kit number. It runs in one database transaction, in this order: create missing
 * products, add new components, soft-delete listed components, then rewrite components matched by
 * their old values. Each added, removed or changed component gets a PpChangeHistory entry. A
 * repeated addition, or a change whose target is not found (with two workshop codes exempt), rolls
 * everything back and saves just a PpRawChange record before returning false. Any exception is
 * logged and also returns false.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.ProductionPlanning;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.ProductionPlanning.Repository
{
    public partial class ProductionPlanningRepository
    {
        /// <summary>
        /// Добавить изменения производственного плана
        /// </summary>
        public async Task<bool> AddProdPlanChangesAsync(PpPlanChange changes, int actionId, CancellationToken ct)
        {
            // The transaction is declared with await using inside the try, so it is disposed
            // before the catch block runs, and uncommitted work is rolled back on disposal.
            try
            {
                // Every SaveChangesAsync below runs inside this transaction, so saved steps stay
                // reversible until the commit at the end.
                await using var transaction = await _sphereContext.Database.BeginTransactionAsync(ct);

                // ILike gives case-insensitive matching of the order number and plan code, while
                // the kit number must match exactly.
                var planKit = await _sphereContext.PpProdPlanKit
                    .FirstOrDefaultAsync(
                        x => EF.Functions.ILike(x.ProdPlan.OrderNumber, changes.OrderNumber) &&
                            EF.Functions.ILike(x.ProdPlan.Product.Code, changes.PlanCode) &&
                            x.Number == changes.Number, ct);

                if (planKit == null)
                {
                    // CancellationToken.None keeps the rollback from being abandoned if ct has
                    // already been cancelled.
                    await transaction.RollbackAsync(CancellationToken.None);
                    //Оставляем сообщение об ошибке
                    await LogParserError(actionId,
                        $"Указанного в ВИЗ комплекта нет в базе. Заказ {changes.OrderNumber}, ПЗ {changes.PlanCode}, комплект {changes.Number}");
                    // Nothing has been written yet, so returning here leaves the database
                    // unchanged apart from whatever LogParserError records.
                    return false;
                }

                #region Добавление отсутствующих изделий

                // Codes are trimmed before de-duplication, so "A1 " and "A1" collapse into one
                // product, and the name of the first entry is kept.
                PpProduct[] allProds = changes.ComponentsAdd.Select(
                        x => new PpProduct()
                        {
                            Name = x.Name,
                            Code = x.Code.Trim()
                        })
                    .DistinctBy(x => x.Code)
                    .ToArray();

                // The IN query over the codes loads existing products untracked and only for
                // reading their Id. ToDictionaryAsync throws if the database holds duplicate
                // codes, which lands in the catch block.
                var existsProducts = await _sphereContext.PpProduct.AsNoTracking()
                    .Where(x => allProds.Select(l => l.Code).Contains(x.Code))
                    .ToDictionaryAsync(x => x.Code, x => x, ct);

                foreach (var prod in allProds)
                {
                    if(!existsProducts.ContainsKey(prod.Code))
                    {
                        _sphereContext.PpProduct.Add(prod);
                        // New products go into the same dictionary, so the component loop below
                        // can look up every added code. These entries are the tracked instances,
                        // so they receive their generated Id when saved.
                        existsProducts.Add(prod.Code, prod);
                    }
                }

                // This save must come before the component loop, because newly created products
                // need their database Id for ProductId.
                await _sphereContext.SaveChangesAsync(ct);

                #endregion

                #region Компоненты для добавления

                foreach (var comp in changes.ComponentsAdd)
                {
                    // The lookup trims the code the same way as above, so it always finds a key.
                    // DateComplete starts empty for every new component.
                    var newComp = new PpProdPlanKitComponent()
                    {
                        KitId = planKit.Id,
                        ProductId = existsProducts[comp.Code.Trim()].Id,
                        Applicability = comp.Node,
                        UnitCount = comp.ForFullCount,
                        UnitCountPerNode = comp.ForNodeCount,
                        ManufacturingRoute = comp.ProductionRoute,
                        TypeId = comp.Tp,
                        ResponsibleManufacturing = comp.RespManufacturing,
                        DateComplete = null
                    };

                    //Проверяем, что нового компонента нет ни в БД, ни каких-либо изменениях
                    var compInBase = await _sphereContext.PpProdPlanKitComponent
                        .AnyAsync(x => x.KitId == newComp.KitId && !x.IsDeleted &&
                                       x.ProductId == newComp.ProductId &&
                                       x.ResponsibleManufacturing == newComp.ResponsibleManufacturing &&
                                       x.Applicability == newComp.Applicability &&
                                       x.ManufacturingRoute == newComp.ManufacturingRoute &&
                                       x.TypeId == newComp.TypeId
                                       , ct);

                    // A match here means an identical, non-deleted component already exists in the
                    // kit, and the whole notice is rejected.
                    if (compInBase)
                    {
                        //Если такой компонент уже был
                        await transaction.RollbackAsync(ct);
                        // Only the raw change is saved: what the notice had added or changed so far is dropped.
                        _sphereContext.ChangeTracker.Clear();
                        // The raw record keeps the values exactly as received, including the
                        // untrimmed code, so the notice can be inspected or reprocessed later.
                        var logItem = new PpRawChange()
                        {
                            Code = comp.Code,
                            Name = comp.Name,
                            Node = comp.Node,
                            ForNodeCount = comp.ForNodeCount,
                            ForFullCount = comp.ForFullCount,
                            Tp = comp.Tp,
                            RespManufacturing = comp.RespManufacturing,
                            ProductionRoute = comp.ProductionRoute,
                            Notice = comp.Notice,
                            OldNode = comp.OldNode,
                            PlanCode = changes.PlanCode,
                            KitNumber = changes.Number,
                            OrderNumber = changes.OrderNumber
                        };

                        _sphereContext.PpRawChange.Add(logItem);
                        
                        // The product code logged is the trimmed one from the dictionary, not the
                        // raw input.
                        _logger.LogWarning("Повторение при попытке добавления компонента из ВИЗ. Заказ {order}, ПЗ {plan}, комплект {kit}. Изделие {comp}, Цех - {manf} ",
                            changes.OrderNumber, changes.PlanCode, changes.Number, existsProducts[comp.Code.Trim()].Code, comp.RespManufacturing);

                        // After the rollback the context no longer has an open transaction, so
                        // this save commits the raw change on its own.
                        await _sphereContext.SaveChangesAsync(ct);
                        // The caller gets false even though a PpRawChange row was stored.
                        return false;
                    }

                    // The component is only tracked here. Its Id comes from the save after the
                    // loop.
                    _sphereContext.PpProdPlanKitComponent.Add(newComp);
                    

                    // History is linked through the KitComp navigation rather than KitCompId,
                    // because the new component has no key yet. EF fills the key in when both are
                    // saved.
                    _sphereContext.PpChangeHistory.Add(new PpChangeHistory()
                    {
                        KitComp = newComp,
                        Field = "Добавление",
                        OldValue = "Компонента не было",
                        NewValue = "Компонент добавлен"
                        
                    });
                }

                // The additions are saved before the removal query, so that query also sees the
                // components this notice just added.
                await _sphereContext.SaveChangesAsync(ct);

                #endregion

                #region Компоненты для удаления

                // The database narrows the rows by the two lists; the pairs of product code and
                // responsible manufacturing are then matched entry by entry. An empty removal list
                // selects nothing.
                var compsForRemove = (await _sphereContext.PpProdPlanKitComponent.Include(x => x.Product).Where(x =>
                        x.KitId == planKit.Id &&
                        changes.ComponentsRemove.Select(z => z.RespManufacturing).Contains(
                            x.ResponsibleManufacturing) &&
                        changes.ComponentsRemove.Select(z => z.Code).Contains(x.Product.Code))
                    .ToArrayAsync(ct))
                    .Where(x => changes.ComponentsRemove.Any(z =>
                        z.Code == x.Product.Code && z.RespManufacturing == x.ResponsibleManufacturing));

                // Removal is a soft delete. The row stays in the kit with IsDeleted set, and the
                // history entry can use the existing Id directly.
                foreach (var pczc in compsForRemove)
                {
                    pczc.IsDeleted = true;
                    _sphereContext.PpChangeHistory.Add(new PpChangeHistory()
                    {
                        KitCompId = pczc.Id,
                        Field = "Удаление",
                        OldValue = "Не был удален",
                        NewValue = "Удален",
                    });
                }

                // Removals are saved before the change loop, which searches the database for its
                // targets.
                await _sphereContext.SaveChangesAsync(ct);

                #endregion

                #region Компоненты для изменения

                // A component is found only if every old value from the notice equals the stored
                // row. For example, a stored UnitCount of 4 with OldForFullCount of 3 gives no
                // match.
                foreach (var comp in changes.ComponentsChange)
                {
                    //Ищем изменяемый компонент в БД по старым значениям
                    var compInBase = await _sphereContext.PpProdPlanKitComponent.FirstOrDefaultAsync(
                        x => x.KitId == planKit.Id &&
                             x.Product.Code == comp.Code.Trim() &&
                             x.ResponsibleManufacturing == comp.RespManufacturing &&
                             x.Applicability == comp.OldNode &&
                             x.ManufacturingRoute == comp.OldProductionRoute &&
                             x.TypeId == comp.OldTp &&
                             x.UnitCount == comp.OldForFullCount &&
                             x.UnitCountPerNode == comp.OldForNodeCount
                        , ct);

                    // If no row has those old values, the change cannot be applied to anything in
                    // this kit.
                    if (compInBase == null)
                    {
                        // For workshop codes "37" and "00" a missing target is skipped silently
                        // with continue. Any other code rejects the whole notice the same way a
                        // repeated addition does.
                        if (comp.RespManufacturing != "37" && comp.RespManufacturing != "00")
                        {
                            await transaction.RollbackAsync(ct);
                            // Only the raw change is saved: what the notice had added or changed so far is dropped.
                            _sphereContext.ChangeTracker.Clear();
                            // Unlike the addition case, the raw record also carries the old
                            // values, so it shows both sides of the requested change.
                            var logItem = new PpRawChange()
                            {
                                Code = comp.Code,
                                Name = comp.Name,
                                Node = comp.Node,
                                ForNodeCount = comp.ForNodeCount,
                                ForFullCount = comp.ForFullCount,
                                Tp = comp.Tp,
                                RespManufacturing = comp.RespManufacturing,
                                ProductionRoute = comp.ProductionRoute,
                                Notice = comp.Notice,
                                OldNode = comp.OldNode,
                                OldForFullCount = comp.OldForFullCount,
                                OldForNodeCount = comp.OldForNodeCount,
                                OldProductionRoute = comp.OldProductionRoute,
                                OldTp = comp.OldTp,
                                PlanCode = changes.PlanCode,
                                KitNumber = changes.Number,
                                OrderNumber = changes.OrderNumber
                            };

                            _sphereContext.PpRawChange.Add(logItem);

                            _logger.LogWarning("Изменение для компонента, которого нет. Заказ {order}, ПЗ {plan}, комплект {kit}. Изделие {comp}, Цех - {manf} ",
                                changes.OrderNumber, changes.PlanCode, changes.Number, comp.Code, comp.RespManufacturing);

                            // As above, this save runs outside the rolled-back transaction and
                            // persists only the raw change.
                            await _sphereContext.SaveChangesAsync(ct);

                            return false;
                        }

                        // A skipped change writes no history and leaves the component untouched.
                        continue;
                    }

                    // The row was matched by OldTp; SetValues below writes the notice's new type.
                    var newPlanKitComp = new PpProdPlanKitComponent
                    {
                        Id = compInBase.Id,
                        TypeId = comp.Tp,
                        KitId = compInBase.KitId,
                        IsDeleted = compInBase.IsDeleted,
                        ProductId = compInBase.ProductId,
                        UnitCount = comp.ForFullCount,
                        Applicability = comp.Node,
                        UnitCountPerNode = comp.ForNodeCount,
                        ManufacturingRoute = comp.ProductionRoute,
                        ResponsibleManufacturing = comp.RespManufacturing,
                        DateComplete = null
                    };

                    // The listed properties go into the history under their titles, a changed type
                    // under its property name. DateComplete is always null
                    // in the new values, so a component that had a completion date gets a "Дата
                    // сдачи" entry and its date cleared.
                    var chages = compInBase.GetChangedValues(newPlanKitComp,

                        new ChangedPropertyInfo<PpProdPlanKitComponent>(x => x.UnitCount, "Количество"),
                        new ChangedPropertyInfo<PpProdPlanKitComponent>(x => x.Applicability, "Применяемость"),
                        new ChangedPropertyInfo<PpProdPlanKitComponent>(x => x.UnitCountPerNode,
                            "Количество на узел"),
                        new ChangedPropertyInfo<PpProdPlanKitComponent>(x => x.ManufacturingRoute, "Маршрут"),
                        new ChangedPropertyInfo<PpProdPlanKitComponent>(x => x.ResponsibleManufacturing,
                            "Ответственный цех"),
                        new ChangedPropertyInfo<PpProdPlanKitComponent>(x => x.DateComplete, "Дата сдачи")
                    );

                    // Each difference becomes its own history row. ToString on a null old or new
                    // value leaves that column null.
                    foreach (var change in chages)
                    {
                        _sphereContext.PpChangeHistory.Add(new PpChangeHistory()
                        {
                            KitCompId = compInBase.Id,
                            Field = change.ValueName,
                            OldValue = change.OldValue?.ToString(),
                            NewValue = change.NewValue?.ToString()

                        });
                    }
                    //Заменяем в базе наш объект сущностью нового
                    _sphereContext.Entry(compInBase).CurrentValues.SetValues(newPlanKitComp);
                }

                // This save writes both the history rows and the values copied by SetValues onto
                // the tracked row.
                await _sphereContext.SaveChangesAsync(ct);

                #endregion

                // Only reaching this point makes the product, addition, removal and change writes
                // permanent together.
                await transaction.CommitAsync(ct);
                return true;
            }
            catch (Exception ex)
            {
                // Cancellation and database errors both end here, and the method reports failure
                // instead of throwing.
                _logger.LogError(ex, "Не удалось записать изменения для заказа {order}, ПЗ {plan}, комплект {kit}", changes.OrderNumber, changes.PlanCode, changes.Number);
                // The exception is passed to LogParserError as well, so the failure is tied to
                // actionId alongside the general log entry.
                await LogParserError(actionId, $"Не удалось записать изменения для заказа {changes.OrderNumber}, ПЗ {changes.PlanCode}, комплект {changes.Number}", ex);
                return false;
            }
        }
    }
}
