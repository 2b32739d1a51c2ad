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
            // Any failure, including cancellation through ct, is logged and ends in a null return,
            // so callers must handle null rather than catch an exception.
            try
            {
                // The filters keep only non-archived processes in state 4 that have at least one
                // step in state 64. The queries are read-only, so change tracking is turned off.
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

                // The 30 days run from the process's DateAdd, not from the step's close date, and
                // are measured against local DateTime.Now. For example, a process added 40 days
                // ago qualifies, and one added 29 days ago does not.
                var query2 = from v in query
                    join r in this._sphereContext.RatProcess.AsNoTracking() on v.RatProcessUid equals r.Uid
                    where DateTime.Now - v.RatProcessDateAdd > TimeSpan.FromDays(30)
                    select new RatProcessDeadlockReport
                    {
                        RatProcessName = v.RatProcessName,
                        RatProcessDateAdd = v.RatProcessDateAdd!.Value,
                        RatProcessDateRedo = v.RatProcessDateRedo!.Value,
                        RatProcessUid = v.RatProcessUid!.Value
                    };

                var items = await query2.ToArrayAsync(ct);
                // One row comes back per matching step, so a process with several such steps
                // repeats. The duplicates are dropped here in memory, after the fetch, keeping the
                // first row for each process.
                items = items.DistinctBy(d => d.RatProcessUid).ToArray();
                return items;
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "Ошибка получения отчета по процессам без движения");
            }

            return null;
        }

        /// <summary>
        /// Поиск процессов по фильтру и признакам избранного.
        /// </summary>
        /// <param name="favType">Тип избранного</param>
        public async Task<IEnumerable<RatProcView>> SearchAsync(Guid userUid, int favType, int searchLimit, CancellationToken ct = default)
        {
            // As with the report above, errors are logged and null is returned instead of an
            // exception.
            try
            {
                // This is a left join on a composite anonymous key, so member names and types must
                // match on both sides. Only favourite rows for this user, this favType and an
                // ElementaryTypeJournal of 0 match. A card with several such rows appears once per
                // row.
                var query = from rp in _sphereContext.RatSplitView
                    join pf in _sphereContext.Set<RatProcessFavorite>().AsNoTracking()
                        on new { p = rp.Uid, t = favType, u = userUid, e = 0 } equals
                        new { p = pf.ProcUid, t = pf.FavType, u = pf.UserUid, e = pf.ElementaryTypeJournal } into gj
                    from rp_pf in gj.DefaultIfEmpty()
        
                    select new
                    {
                        // HasUserFlag comes from whether a favourite row was found for the card.
                        RatProcess = rp,
                        RatProcessFavorite = rp_pf
                    };
        
                var ts_sql = query.ToQueryString();
                Console.WriteLine(ts_sql);
                // Sorting comes before Take so that the limit keeps the newest cards by
                // ViewDateAdd. A searchLimit of 0 yields an empty result.
                var res = await query
                    .OrderByDescending(x => x.RatProcess.ViewDateAdd)
                    .Take(searchLimit)
                    .Select(x => new RatProcView()
                    {
                        Uid = x.RatProcess.Uid,
                        Name = x.RatProcess.Name,
                        ArchDocUid = x.RatProcess.ArchDocUid,
                        LogProcUid = x.RatProcess.LogProcUid,
                        DateAdd = x.RatProcess.DateAdd,
                        Number = x.RatProcess.Number,
                        DateDoc = x.RatProcess.DateDoc,
                        DateClose = x.RatProcess.DateClose,
                        IsPaused = x.RatProcess.IsPaused,
                        IsArchive = x.RatProcess.IsArchive,
                        IsUseTimer = x.RatProcess.IsUseTimer,
                        TimerDateStart = x.RatProcess.TimerDateStart,
                        PrevProcUid = x.RatProcess.PrevProcUid,
                        StateId = x.RatProcess.StateId,
                        RatDocName = x.RatProcess.RatDocName,
                        RatDocHref = x.RatProcess.RatDocHref,
                        RatDocMimeType = x.RatProcess.RatDocMimeType,
                        CreatorUid = x.RatProcess.CreatorUid,
                        CreatorName = x.RatProcess.CreatorName,
                        CreatorAccount = x.RatProcess.CreatorAccount,
                        Params = x.RatProcess.Params,
                        UserFavoritesCount = x.RatProcess.UserFavoritesCount,
                        UserSubscribersCount = x.RatProcess.UserSubscribersCount,
                        DocsCount = x.RatProcess.DocsCount,
                        StepDepth = x.RatProcess.StepDepth,
                        DocIndex = x.RatProcess.DocIndex,
                        FinishTranslationFlag = x.RatProcess.FinishTranslationFlag,
                        LogProcUid2 = x.RatProcess.LogProcUid2,
                        LogProcUid3 = x.RatProcess.LogProcUid3,
                        HasUserFlag = x.RatProcessFavorite != null,
                        FooterState = x.RatProcess.FooterState,
                        ShortName = x.RatProcess.ShortName,
                        ViewDateAdd2 = x.RatProcess.ViewDateAdd,
                        HumanDeadline = x.RatProcess.HumanDeadline,
                        StateName = x.RatProcess.StateName
                    })
                    .ToArrayAsync(ct);

                return res;
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "Ошибка поиска карточек");
            }

            return null;
        }
    }
}
