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
        /// <summary>
        /// Returns false instead of throwing. Cancellation is caught as well and also yields false.
        /// </summary>
        public async Task<bool> SaveCorrection(PpCorrection corr, CancellationToken ct)
        {
            try
            {
                // The date comes from the server's local clock, so any date the caller set is
                // overwritten.
                corr.Date = DateOnly.FromDateTime(DateTime.Now);
                _sphereContext.PpCorrection.Add(corr);
                await _sphereContext.SaveChangesAsync(ct);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Не удалось сохранить корректировку");
                return false;
            }
        }

        public async Task<bool> SaveProductionPlan(ProdPlan plan, int actionId, CancellationToken ct)
        {
            try
            {
                // The plan info and kits writes run in this transaction. An exception before the
                // commit leaves it uncommitted, and disposal then rolls both back.
                await using var tran = await _sphereContext.Database.BeginTransactionAsync(ct);
                var products = await FindProducts(plan, ct);
                await SaveProductionPlanInfo(plan, products, actionId, ct);
                await SaveProductionPlanKits(plan, products, ct);
                await tran.CommitAsync(ct);

                // Runs only after the commit, outside the transaction. If this call throws, the
                // plan and kits stay saved, yet the method still logs an error and returns false.
                await _sphereContext.Database.ExecuteSqlInterpolatedAsync($"exec p$pp$production-plan$update-products {actionId}", ct);

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Не удалось сохранить производственный план");
                return false;
            }
        }
    }
}
