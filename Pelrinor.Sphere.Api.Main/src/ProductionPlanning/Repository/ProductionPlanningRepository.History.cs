using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.ProductionPlanning;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.ProductionPlanning.Repository
{
    public partial class ProductionPlanningRepository
    {
        /// <summary>
        /// Возвращает историю изменений по заданному компоненту.
        /// </summary>
        /// <param name="ct">Токен отмены операций.</param>
        /// <param name="comp">Компонент для которого необходимо получить историю.</param>
        /// <returns></returns>
        public async Task<IEnumerable<PpChangeHistory>?> GetHistoryByComponentAsync(CancellationToken ct, ProdComponentObject comp)
        {
            // Any exception, including cancellation through ct, is logged and turned into a null
            // result, so callers must treat null as failure, distinct from an empty array meaning
            // no history.
            try
            {
                // AsNoTracking because the records are only read; the filter runs in the database
                // and the array is fully materialized before returning.
                var history = await _sphereContext.PpChangeHistory.AsNoTracking().Where(x => x.KitCompId == comp.Id)
                    .ToArrayAsync(ct);
                return history;
            
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "не удалось получить историю изменений");
                return null;

            }
        }
        
        /// <summary>
        /// Возвращает количество записей истории изменений компонента.
        /// </summary>
        /// <param name="ct">Токен отмены операций.</param>
        /// <param name="comp">Компонент.</param>
        /// <returns></returns>
        public async Task<int?> GetHistoryCountByComponentAsync(CancellationToken ct, ProdComponentObject comp)
        {
            // Null signals failure here, while 0 means the component has no history records.
            try
            {
                // CountAsync counts on the database side without loading the records.
                var count = await _sphereContext.PpChangeHistory.AsNoTracking().Where(x => x.KitCompId == comp.Id).CountAsync(ct);

                return count;
            
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "не удалось получить количество записей истории изменений");
                return null;

            }
        }
    }
}
