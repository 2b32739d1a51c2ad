/*
 * Writes a parsed production plan to the database inside one transaction, returning true when it
 * commits and false on any rejection or exception. It first makes sure a product row exists for
 * every code the plan refers to, then finds or creates the plan row for the order and the plan's
 * own product, and then adds each kit with its components. Several SaveChanges calls run inside
 * the transaction so that generated Ids can be used by later rows, and nothing becomes permanent
 * until the final commit. On a rejected kit or an exception, the transaction is rolled back and
 * the message is logged and also passed to LogParserError under actionId.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.ProductionPlanning.Repository;

/// <summary>
/// Репозиторий ПЗ
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public partial class ProductionPlanningRepository
{
    /// <summary>
    /// Добавить новый или изменить существующий ПЗ
    /// </summary>
    /// <param name="plan">ПЗ для записи</param>
    /// <param name="actionId">Идентификатор действия</param>
    /// <param name="ct">Токен отмены</param>
    public async Task<bool> AddProductionPlanAsync(ProdPlan plan, int actionId, CancellationToken ct)
    {
        // Every SaveChanges below writes inside this transaction, so a later rollback also
        // discards products, plans and kits saved earlier in this call.
        await using var transaction = await _sphereContext.Database.BeginTransactionAsync(ct);
        try
        {
            // Products are gathered from the plan's components, all kit components and the plan's
            // own product, keyed by trimmed code. The first entry met for a code keeps its name.
            var allProds = plan.Components
                .Select(x => new PpProduct
                {
                    Name = x.Name,
                    Code = x.Code.Trim()
                }).Union(
                    plan.Kits
                        .SelectMany(x => x.Components)
                        .Select(x => new PpProduct
                        {
                            Name = x.Name,
                            Code = x.Code.Trim()
                        }))
                .Append(new PpProduct { Name = plan.Name, Code = plan.Code.Trim() })
                .DistinctBy(x => x.Code).ToArray();

            // Fetches the already stored products whose code is among the gathered codes, keyed by
            // code, so that only missing ones get inserted.
            var existsProds = await _sphereContext.PpProduct.AsNoTracking()
                .Where(x => allProds.Select(x => x.Code).Contains(x.Code))
                .ToDictionaryAsync(x => x.Code, x => x, ct);
            // New products go into both the context and the dictionary, so after the next save the
            // dictionary maps every gathered code to a row with a usable Id.
            foreach (var item in allProds)
            {
                if (!existsProds.ContainsKey(item.Code))
                {
                    _sphereContext.PpProduct.Add(item);
                    existsProds.Add(item.Code, item);
                }
            }

            await _sphereContext.SaveChangesAsync(ct);

            // This lookup cannot miss, because the plan's own trimmed code was appended to the
            // gathered products.
            var product = existsProds[plan.Code.Trim()];
            // The order number is matched with a case-insensitive LIKE together with the product;
            // when a plan already exists, its stored KitCount is kept and the incoming one is
            // ignored.
            var prodPlan = await _sphereContext.PpProdPlan.AsNoTracking()
                .FirstOrDefaultAsync(
                    x => EF.Functions.ILike(x.OrderNumber, plan.Order) && x.ProductId == product.Id,
                    ct);
            if (prodPlan == null)
            {
                prodPlan = new PpProdPlan
                {
                    OrderNumber = plan.Order,
                    ProductId = product.Id,
                    KitCount = plan.KitCount
                };
                _sphereContext.PpProdPlan.Add(prodPlan);

                // Saved at once so that prodPlan.Id is filled before kits refer to it.
                await _sphereContext.SaveChangesAsync(ct);
            }

            foreach (var kit in plan.Kits)
            {
                // For example, with KitCount 3 a kit numbered 4 rejects the whole plan, including
                // kits already added by earlier iterations.
                if (kit.Number > prodPlan.KitCount)
                {
                    _logger.LogError("Превышение кол-ва комплектов для заказа {order}, ПЗ {plan}", prodPlan.OrderNumber,
                        plan.Code);
                    await transaction.RollbackAsync();
                    await LogParserError(actionId,
                        $"Превышение кол-ва комплектов для заказа {prodPlan.OrderNumber}, ПЗ {plan.Code}");
                    return false;
                }

                // A kit number already stored for this plan also rejects the whole plan instead of
                // merging into it.
                var exists = await _sphereContext.PpProdPlanKit.AnyAsync(
                    x => x.ProdPlanId == prodPlan.Id && x.Number == kit.Number, ct);
                if (exists)
                {
                    _logger.LogError("Заказ {order}, ПЗ {plan}. Комплект уже существует {kitNumber}",
                        prodPlan.OrderNumber, plan.Code, kit.Number);
                    await transaction.RollbackAsync();
                    await LogParserError(actionId,
                        $"Заказ {prodPlan.OrderNumber}, ПЗ {plan.Code}. Комплект уже существует {kit.Number}");
                    return false;
                }

                var newKit = new PpProdPlanKit
                {
                    Number = kit.Number,
                    ProdPlanId = prodPlan.Id,
                    DateComplete = kit.DateComplete.HasValue
                        ? DateOnly.FromDateTime(kit.DateComplete.Value)
                        : null,
                };
                _sphereContext.PpProdPlanKit.Add(newKit);

                // Saved at once so that newKit.Id is available as the KitId of its components.
                await _sphereContext.SaveChangesAsync(ct);

                // Two kit components with the same product, node, type and responsibility make
                // ToDictionary throw, which lands in the catch below and returns false.
                var dictProdCopm = kit.Components.ToDictionary(x =>
                    new ProdPlanComponentKey(
                        existsProds[x.Code].Id,
                        x.Node,
                        (int)x.TypeId,
                        x.RespManufacturing));
                // The kit's own components are added, and plan-level ones only when the kit does not
                // already list one with the same key.
                foreach (var item in kit.Components.Concat(plan.Components))
                {
                    // The lookup falls back to the item itself, so the comparison holds for a kit
                    // component or for a plan component whose key the kit does not contain; a plan
                    // component whose key is in the kit gets the kit's entry back and is skipped.
                    if (dictProdCopm.GetValueOrDefault(new ProdPlanComponentKey(
                            existsProds[item.Code].Id,
                            item.Node,
                            (int)item.TypeId,
                            item.RespManufacturing), item) == item)
                    {
                        // The component's node is stored as Applicability, and both the full and
                        // per-node unit counts are copied.
                        var kitComponent = new PpProdPlanKitComponent
                        {
                            KitId = newKit.Id,
                            Applicability = item.Node,
                            ManufacturingRoute = item.ProductionRoute,
                            ProductId = existsProds[item.Code].Id,
                            ResponsibleManufacturing = item.RespManufacturing,
                            TypeId = (int)item.TypeId,
                            UnitCount = item.ForFullCount,
                            UnitCountPerNode = item.ForNodeCount
                        };
                        _sphereContext.PpProdPlanKitComponent.Add(kitComponent);
                    }
                }

                await _sphereContext.SaveChangesAsync(ct);
            }

            await _sphereContext.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);

            return true;
        }
        catch (Exception e)
        {
            // The uncommitted work is rolled back first, so the error comment below is kept.
            _logger.LogError(e,
                "Ошибка записи ПЗ. Заказ {order} ПЗ {plan}", plan.Order, plan.Code);
            await transaction.RollbackAsync();
            await LogParserError(actionId, $"Ошибка записи ПЗ. Заказ {plan.Order} ПЗ {plan.Code}", e);
            // A cancelled token also ends here, since its exception is caught along with any other
            // and reported as a write error.
            return false;
        }
    }
}
