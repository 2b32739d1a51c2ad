/*
 * Reads approval processes through the class's database context with no-tracking queries, so
 * nothing returned is tracked for saving. Both methods catch every exception, log it with the
 * class's logger and return null, so null means the read failed, while an empty result or zero
 * means there was no data.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository
{
    /// <summary>
    /// Репозитория обработки согласований
    /// </summary>
    public partial class RatificationRepository
    {
        /// <summary>
        /// Получение процессов для объекта согласования
        /// </summary>
        /// <param name="objUid">uid объекта согласования</param>
        /// <returns>Процессы согласования</returns>
        public async Task<IEnumerable<RatProcView>?> GetRatificationProcessesAsync(Guid objUid, CancellationToken ct)
        {
            try
            {
                // Each process-to-object link row whose ObjUid matches yields its process, so a
                // process linked twice to that object appears twice.
                var ratProcesses = await _sphereContext.RatProcView
                    .AsNoTracking()
                    .Include(s => s.RatProcessXtResponsiblelist)
                    .Join(_sphereContext.RatProcessObject.AsNoTracking(), 
                    rat => rat.Uid, 
                    obj => obj.ProcUid, 
                    (rat, obj) =>  new { rat, obj })
                    .Where(h => h.obj.ObjUid == objUid)
                    .Select(h => h.rat)
                    .ToArrayAsync(ct);

                // With no matching links this is an empty array, not null.
                return ratProcesses;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения процессов для объекта согласования {objUid}");
                // Cancellation lands here too, because OperationCanceledException derives from
                // Exception.
                return null;
            }
        }

        /// <summary>
        /// Получение кол-ва процессов согласования
        /// </summary>
        /// <returns>Кол-во процессов согласования</returns>
        public async Task<int?> GetRatProcessesCountAsync(CancellationToken ct)
        {
            try
            {
                // Counts every RatProcess row with no filter.
                var ratProcessCount = await _sphereContext.RatProcess.AsNoTracking().CountAsync(ct);

                return ratProcessCount;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка получения кол-ва согласований");
                // Null, unlike zero, tells callers the count could not be read.
                return null;
            }
        }
    }
}
