/*
 * Saves production plan data through the shared database context, and reports success as true or
 * false instead of throwing. For a plan, it first makes sure every product code used by the plan
 * and its kit components exists, so later rows can use their Ids. Then it finds or adds the order
 * record, and adds the kits with their components, all inside one transaction. After the commit it
 * runs a stored procedure with the action id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.ProductionPlanning.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public partial class ProductionPlanningRepository
    {
        public async Task<bool> SaveCorrection(PpCorrection corr, CancellationToken ct)
        {
            try
            {
                // The caller's date is overwritten with today's local date, with the time dropped.
                corr.Date = DateOnly.FromDateTime(DateTime.Now);
                _sphereContext.PpCorrection.Add(corr);
                await _sphereContext.SaveChangesAsync(ct);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including cancellation, is logged and returned as false, so callers
                // have to check the result.
                _logger.LogError(ex, "Не удалось сохранить корректировку");
                return false;
            }
        }

        public async Task<bool> SaveProductionPlan(ProdPlan plan, int actionId, CancellationToken ct)
        {
            try
            {
                // If a later step throws before the commit, the transaction is disposed without
                // committing. The products, order and kits written so far are then rolled back
                // together.
                await using var tran = await _sphereContext.Database.BeginTransactionAsync(ct);
                var products = await FindProducts(plan, ct);
                await SaveProductionPlanInfo(plan, products, actionId, ct);
                await SaveProductionPlanKits(plan, products, ct);
                await tran.CommitAsync(ct);

                // This runs after the commit and outside the transaction. If it fails, the method
                // returns false even though the plan is already stored.
                await _sphereContext.Database.ExecuteSqlInterpolatedAsync($"exec p$pp$production-plan$update-products {actionId}", ct);

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Не удалось сохранить производственный план");
                return false;
            }
        }

        /// <summary>
        /// Изделия ПЗ и его компонентов по коду: недостающие в БД добавляются
        /// </summary>
        private async Task<Dictionary<string, PpProduct>> FindProducts(ProdPlan plan, CancellationToken ct)
        {
            // Codes are trimmed, and DistinctBy keeps the first item for each code. If the plan's
            // own code also appears among the components, the component's name is the one used,
            // because the plan entry is appended last.
            var allProds = plan.Components.Concat(plan.Kits.SelectMany(x => x.Components))
                .Select(x => new PpProduct { Name = x.Name, Code = x.Code.Trim() })
                .Append(new PpProduct { Name = plan.Name, Code = plan.Code.Trim() })
                .DistinctBy(x => x.Code)
                .ToArray();
            var products = await _sphereContext.PpProduct
                .Where(x => allProds.Select(p => p.Code).Contains(x.Code))
                .ToDictionaryAsync(x => x.Code, ct);
            // Only missing codes are added. Products that already exist keep their stored names.
            foreach (var prod in allProds.Where(x => !products.ContainsKey(x.Code)))
            {
                _sphereContext.PpProduct.Add(prod);
                products.Add(prod.Code, prod);
            }

            // Saving here gives the new products their Ids before the order and kit rows refer to
            // them.
            await _sphereContext.SaveChangesAsync(ct);
            return products;
        }

        /// <summary>
        /// Заказ ПЗ: найти по номеру заказа и изделию или добавить
        /// </summary>
        private async Task SaveProductionPlanInfo(ProdPlan plan, Dictionary<string, PpProduct> products, int actionId,
            CancellationToken ct)
        {
            // An order that already exists for this order number and product is left as it is,
            // including its KitCount.
            if (await FindProdPlan(plan, products, ct) != null)
                return;
            _sphereContext.PpProdPlan.Add(new PpProdPlan
            {
                OrderNumber = plan.Order,
                ProductId = products[plan.Code.Trim()].Id,
                KitCount = plan.KitCount
            });
            await _sphereContext.SaveChangesAsync(ct);
            _logger.LogInformation("Действие {actionId}: добавлен заказ {order}, ПЗ {plan}", actionId, plan.Order,
                plan.Code);
        }

        /// <summary>
        /// Комплекты ПЗ с компонентами; комплект сверх количества заказа или уже записанный прерывает запись
        /// </summary>
        private async Task SaveProductionPlanKits(ProdPlan plan, Dictionary<string, PpProduct> products,
            CancellationToken ct)
        {
            // The order is looked up again because the step before may have just inserted it. It
            // is always present at this point.
            var prodPlan = await FindProdPlan(plan, products, ct);
            foreach (var kit in plan.Kits)
            {
                // With KitCount 3, kit 4 is rejected, and so is kit 2 if it is already stored.
                // Either case throws, which rolls back the whole plan.
                if (kit.Number > prodPlan.KitCount ||
                    await _sphereContext.PpProdPlanKit.AnyAsync(x => x.ProdPlanId == prodPlan.Id && x.Number == kit.Number, ct))
                    throw new InvalidOperationException(
                        $"Заказ {prodPlan.OrderNumber}, ПЗ {plan.Code}. Комплект {kit.Number} лишний или уже существует");
                _sphereContext.PpProdPlanKit.Add(new PpProdPlanKit
                {
                    Number = kit.Number,
                    ProdPlanId = prodPlan.Id,
                    DateComplete = kit.DateComplete.HasValue ? DateOnly.FromDateTime(kit.DateComplete.Value) : null,
                    PpProdPlanKitComponent = kit.Components.Select(x => new PpProdPlanKitComponent
                    {
                        ProductId = products[x.Code.Trim()].Id,
                        Applicability = x.Node,
                        ManufacturingRoute = x.ProductionRoute,
                        ResponsibleManufacturing = x.RespManufacturing,
                        TypeId = (int)x.TypeId,
                        UnitCount = x.ForFullCount,
                        UnitCountPerNode = x.ForNodeCount
                    }).ToList()
                });
            }

            // All kits and their components are written by this single save.
            await _sphereContext.SaveChangesAsync(ct);
        }

        private Task<PpProdPlan> FindProdPlan(ProdPlan plan, Dictionary<string, PpProduct> products, CancellationToken ct)
        {
            var productId = products[plan.Code.Trim()].Id;
            // ILike matches the order number without regard to case, and the product must match
            // exactly.
            return _sphereContext.PpProdPlan.FirstOrDefaultAsync(
                x => EF.Functions.ILike(x.OrderNumber, plan.Order) && x.ProductId == productId, ct);
        }
    }
}
