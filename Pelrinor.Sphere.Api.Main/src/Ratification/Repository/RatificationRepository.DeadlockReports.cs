/*
 * Builds a report of processes whose step was closed more than 30 days ago, inside a partial
 * repository class that reads through the shared _sphereContext and logs through _logger. One LINQ
 * query joins processes to their steps, filters by fixed state codes and projects report rows. The
 * rows are then deduplicated in memory by process uid.
 */
using Pelrinor.Sphere.Api.Data;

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
    /// Репозиторий согласований
    /// </summary>
    public partial class RatificationRepository
    {
        /// <summary>
        /// Получение процессов без движения более чем 30 дней.
        /// </summary>
        public async Task<System.Collections.Generic.IEnumerable<RatProcessDeadlockReport>> GetRatProcessDeadlockReportsAsync(CancellationToken ct = default)
        {
            try
            {
                // The inner join yields one row per matching step, so a process with several steps
                // in state 64 appears several times until the DistinctBy below.
                var query = from r in this._sphereContext.RatProcess.AsNoTracking()
                    join s in this._sphereContext.RatProcessStep.AsNoTracking() on r.Uid equals s.ProcUid
                    where r.IsArchive == 0 && s.StateId == 64 && r.StateId == 4
                    select new
                    {
                        RatProcessName = r.Name,
                        RatProcessUid = r.Uid,
                        RatProcessDateAdd = r.DateAdd,
                        RatProcessStepState = s.StateId,
                        RatProcessDateRedo = s.DateClose,
                        RatProcessPrevProcUid = r.PrevProcUid,
                        RatProcessIsArchive = r.IsArchive
                    };

                // The 30 days run from the date the step was returned (its close date), measured
                // against local DateTime.Now. For example, a process returned 40 days ago
                // qualifies, and one returned 29 days ago does not.
                var query2 = from v in query
                    join r in this._sphereContext.RatProcess.AsNoTracking() on v.RatProcessUid equals r.Uid
                    where DateTime.Now - v.RatProcessDateRedo > TimeSpan.FromDays(30)
                    select new RatProcessDeadlockReport
                    {
                        // Nullable date and uid values are unwrapped with .Value, so each matching
                        // row needs them set for the projection to succeed.
                        RatProcessName = v.RatProcessName,
                        RatProcessDateAdd = v.RatProcessDateAdd!.Value,
                        RatProcessDateRedo = v.RatProcessDateRedo!.Value,
                        RatProcessUid = v.RatProcessUid!.Value
                    };

                // The query runs against the database only here, with ct passed through for
                // cancellation.
                var items = await query2.ToArrayAsync(ct);
                // Keeps the first row per process uid in result order; two qualifying steps of one
                // process give one entry.
                items = items.DistinctBy(d => d.RatProcessUid).ToArray();
                return items;
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "Ошибка получения отчета по процессам без движения");
            }

            // Reached only after an exception was caught and logged, so callers get null instead
            // of an exception and must check for it.
            return null;
        }
    }
}
