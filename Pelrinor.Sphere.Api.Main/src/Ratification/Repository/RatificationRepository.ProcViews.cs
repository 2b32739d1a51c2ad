/*
 * Read-only queries over the RatProcView table that find a user's ratification processes. The
 * overloads differ in extra filters (archive flag, DateAdd window, strict cutoff date) and in how
 * rows are loaded. All but the first overload ask the substitutions service for the users linked
 * to userUid (Execution or Prepare type). They then build a deferred subquery of the org units
 * those users belong to, so both feed one EF Core statement. Responsible-style queries match the
 * process's responsible list and fall back to the responsible unit when that list is empty. The D
 * variants match the author or the responsible unit instead. Every method logs any exception and
 * returns null.
 */
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Extensions.Models;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Constructor.C2Classes;
using Pelrinor.Sphere.Api.Main.Services.Constructor.C2Models;
using Pelrinor.Sphere.Api.Main.Services.Constructor.DataLoaders;
using Pelrinor.Sphere.Api.Main.Services.Constructor.Repositories;
using Pelrinor.Sphere.Api.Main.Services.Constructor.Services;
using Pelrinor.Sphere.Api.Main.Services.Ratification.OrgUnits.Dto;
using Pelrinor.Sphere.Api.Main.Services.Ratification.OrgUnits.Models;
using Pelrinor.Sphere.Api.Main.Services.Ratification.Process.Dto;
using Pelrinor.Sphere.Api.Main.Services.Ratification.Process.Models;
using Pelrinor.Sphere.Api.Main.Services.Ratification.Service.Dto;
using Pelrinor.Sphere.Api.Main.Services.Ratification.Service.Models;
using Pelrinor.Sphere.Api.Main.Services.Ratification.Services;
using Pelrinor.Sphere.Api.Main.Services.Repository.Data.DataDictionary.Repository;
using Pelrinor.Sphere.Api.Main.Services.Repository.Data.DataDictionary.Service;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository
{
    public partial class RatificationRepository
    {
        /// <summary>
        /// Получить список процессов для проекта (без проверки подстановок и без ограничения State.Id)
        /// </summary>
        public async Task<IEnumerable<RatProcView>> GetRatProcOutsourceInProgressView(Guid userUid, int? isArchive, CancellationToken ct)
        {
            // Awaiting the query happens inside the try as well, so translation, database and
            // cancellation errors all end in the catch below.
            try
            {
                // No substitutions are consulted here. A row matches when userUid is the stored
                // responsible user, or when the process has no responsible-list entries and
                // userUid is its author. A null isArchive skips the archive test, while 0 or 1
                // must match exactly. The step's StateOperTask must equal 1.
                var query = _sphereContext.RatProcView.AsNoTracking()
                    .Where(r =>
                        (!isArchive.HasValue || (r.IsArchive == isArchive)) &&
                        (r.ResponsibleUserUid == userUid || (r.RatProcessXtResponsiblelist.Count == 0 && r.Author == userUid)) &&
                        r.ProcessStep.RatProcessStepView.StateOperTask == 1);

                // The query has not run yet. TryLazyLoad receives it together with the Id
                // selectors, the DateAdd selector, false and 0, and its result is returned
                // unchanged.
                var result = await TryLazyLoad(query, new LazyLoadArgs(
                        s => s.Id,
                        p => p.Id,
                        p => p.DateAdd,
                        false,
                        0));

                return result;
            }
            catch (Exception ex)
            {
                // The exception object goes to the logger, so its stack trace is kept. The message
                // text is fixed and carries no user id.
                _logger.LogError(ex, $"Ошибка получения процессов на согласование");
                // Callers get null on failure, which is distinct from an empty sequence meaning no
                // matching rows. A cancelled token also lands here and yields null instead of
                // propagating.
                return null;
            }
        }

        /// <summary>
        /// Метод выбирает процессы, в которых текущий пользователь выбран Ответственным за текущий этап
        /// </summary>
        public async Task<IEnumerable<RatProcView>> GetRatProcOutsourceInProgressView(Guid userUid, int? isArchive, int stepState, CancellationToken ct)
        {
            try
            {
                // The Execution-type substitution list is awaited once and embedded in the query
                // as a set of values. Changes to substitutions after this call are not seen by
                // this query.
                var subst = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Execution, ct);
                // Nothing executes here. Because orgsubst stays an IQueryable, EF Core inlines it
                // as a subquery wherever Contains uses it below, yielding the units whose members
                // appear in subst.
                var orgsubst = _sphereContext.OrgUnitUser.AsNoTracking().Where(o => subst.Contains(o.UserUid.Value)).Select(o => o.UnitUid);

                // With no responsible-list entries, a row qualifies when its ResponsibleUnitId is
                // among the orgsubst units. Otherwise it qualifies when any entry's ResponsibleUid
                // is in subst or in orgsubst, so an entry may hold either a user id or a unit id.
                // If subst is empty, both branches fail and the result is empty.
                var query = _sphereContext.RatProcView.AsNoTracking()
                    .Where(r =>
                        (!isArchive.HasValue || (r.IsArchive == isArchive)) &&
                        ((r.RatProcessXtResponsiblelist.Count == 0 && orgsubst.Contains(r.ResponsibleUnitId)) ||
                        r.RatProcessXtResponsiblelist.Any(x => subst.Contains(x.ResponsibleUid.Value) || orgsubst.Contains(x.ResponsibleUid.Value))) &&
                        r.ProcessStep.RatProcessStepView.StateOperTask == 1);

                // The task is stored and awaited below, still inside the try.
                var result = TryLazyLoad(query, new LazyLoadArgs(
                    s => s.Id,
                    p => p.Id,
                    p => p.DateAdd,
                    false,
                    0));

                // Awaiting within the try keeps any failure raised by TryLazyLoad inside this
                // method's catch and its logging.
                return await result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения процессов на согласование");
                return null;
            }
        }

        /// <summary>
        /// Метод выбирает процессы, в которых текущий пользователь выбран Ответственным за текущий этап
        /// </summary>
        public async Task<IEnumerable<RatProcView>> GetRatProcOutsourceInProgressView(Guid userUid, int? isArchive, int stepState, int searchLimit, CancellationToken ct)
        {
            try
            {
                // This is the same substitution lookup and unit subquery as the overload above;
                // only the loading of results differs.
                var subst = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Execution, ct);
                var orgsubst = _sphereContext.OrgUnitUser.AsNoTracking().Where(o => subst.Contains(o.UserUid.Value)).Select(o => o.UnitUid);

                // The filter is identical to the previous overload, but rows are loaded directly
                // instead of through TryLazyLoad.
                var query = _sphereContext.RatProcView.AsNoTracking()

                    .Where(r =>
                        (!isArchive.HasValue || (r.IsArchive == isArchive)) &&
                        ((r.RatProcessXtResponsiblelist.Count == 0 && orgsubst.Contains(r.ResponsibleUnitId)) ||
                        r.RatProcessXtResponsiblelist.Any(x => subst.Contains(x.ResponsibleUid.Value) || orgsubst.Contains(x.ResponsibleUid.Value))) &&
                        r.ProcessStep.RatProcessStepView.StateOperTask == 1);

                // searchLimit works as a row cap. With 20, the 20 newest rows by DateAdd come
                // back; with 0 or a negative value, every matching row comes back.
                if (searchLimit > 0)
                {
                    // Ordering before Take makes the cap keep the newest rows. Equal DateAdd
                    // values have no further tiebreaker, so which of them fall inside the cap is
                    // left to the database.
                    return await query.OrderByDescending(r => r.DateAdd).Take(searchLimit).ToArrayAsync(ct);
                }
                // Without a cap no ordering is applied, so row order is whatever the database
                // returns.
                return await query.ToArrayAsync(ct);
            }
            catch (Exception ex)
            {
                // The user id is interpolated into the message text rather than passed as a
                // structured log parameter.
                _logger.LogError(ex, $"Ошибка получения процессов Я-работник для пользователя {userUid}");
                return null;
            }
        }

        /// <summary>
        /// Метод выбирает подписанные процессы, в которых текущий пользователь является Ответственным за текущий этап
        /// </summary>
        public async Task<IEnumerable<RatProcView>> GetRatProcOutsourceInProgressViewSigned(Guid userUid, int? isArchive, int searchLimit, CancellationToken ct)
        {
            try
            {
                // Execution-type substitutes for userUid, used for the same responsible matching
                // as the overloads above.
                var subst = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Execution, ct);
                var orgsubst = _sphereContext.OrgUnitUser.AsNoTracking().Where(o => subst.Contains(o.UserUid.Value)).Select(o => o.UnitUid);

                // Include loads each process's responsible list into the returned entities.
                // Archived rows are excluded outright through IsArchive == 0. There is no
                // StateOperTask condition here, so only the status filter narrows the step side.
                var query = _sphereContext.RatProcView.AsNoTracking()
                    .Include(s => s.RatProcessXtResponsiblelist)
                    .Where(r =>
                        r.IsArchive == 0 &&
                        ((r.RatProcessXtResponsiblelist.Any(x => subst.Contains(x.ResponsibleUid.Value) || orgsubst.Contains(x.ResponsibleUid.Value))) ||
                         (r.RatProcessXtResponsiblelist.Count == 0 && orgsubst.Contains(r.ResponsibleUnitId)))) // В подписанных процессах нет ответственных
                    .Where(r => r.StatusId == 5) // Только для подписанных процессов
                    .OrderByDescending(r => r.DateAdd);
                // The ordering is already part of the query, so the array arrives newest first
                // with no row cap.
                return await query.ToArrayAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения процессов Я-ответственный для пользователя {userUid}");
                return null;
            }
        }

        /// <summary>
        /// Метод выбирает процессы, в которых текущий пользователь выбран Ответственным за текущий этап
        /// </summary>
        /// <param name="userUid">Идентификатор пользователя</param>
        /// <param name="isArchive">Флаг, указывает, включить архивные процессов (1), не включать (0), ожидать и те и другие (null)</param>
        /// <param name="begin">Начало периода формирования процесса</param>
        /// <param name="end">Конец периода формирования процесса</param>
        public async Task<IEnumerable<RatProcView>> GetRatProcOutsourceInProgressView(Guid userUid, int? isArchive, DateTime begin, DateTime end, int stepState, int searchLimit, CancellationToken ct)
        {
            try
            {
                var subst = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Execution, ct);
                // The org-unit subquery stays deferred and runs inside the main statement.
                var orgsubst = _sphereContext.OrgUnitUser.AsNoTracking().Where(o => subst.Contains(o.UserUid.Value)).Select(o => o.UnitUid);

                // Responsible matching is the same as above, plus an inclusive DateAdd window.
                // Because end is compared as a full timestamp, an end at midnight drops rows added
                // later that same day.
                var query = _sphereContext.RatProcView.AsNoTracking()
                    .Where(r =>
                        (!isArchive.HasValue || (r.IsArchive == isArchive)) &&
                        (r.DateAdd >= begin && r.DateAdd <= end) &&
                        ((r.RatProcessXtResponsiblelist.Count == 0 && orgsubst.Contains(r.ResponsibleUnitId)) ||
                        r.RatProcessXtResponsiblelist.Any(x => subst.Contains(x.ResponsibleUid.Value) || orgsubst.Contains(x.ResponsibleUid.Value))) &&
                        r.ProcessStep.RatProcessStepView.StateOperTask == 1);


                // The cap is applied after the date window, so it picks the newest rows inside the
                // window.
                if (searchLimit > 0)
                {
                    return await query.OrderByDescending(r => r.DateAdd).Take(searchLimit).ToArrayAsync(ct);
                }
                return await query.ToArrayAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения процессов Я-ответственный для пользователя {userUid}");
                return null;
            }
        }

        /// <summary>
        /// Метод выбирает процессы, в которых текущий пользователь назначен Исполнителем
        /// </summary>
        public async Task<IEnumerable<RatProcView>> GetRatProcOutsourceInProgressViewD(Guid userUid, int? isArchive, int stepState, CancellationToken ct)
        {
            try
            {
                // Execution-type substitutes, checked here against the author rather than the
                // responsible list.
                var subst = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Execution, ct);
                var orgsubst = _sphereContext.OrgUnitUser.AsNoTracking().Where(o => subst.Contains(o.UserUid.Value)).Select(o => o.UnitUid);

                // A row qualifies when its author is userUid or one of the substitutes, or when
                // its ResponsibleUnitId is a substitute's unit. The responsible list is not
                // consulted. Inside the SQL translation, .Value reads the column, so a null author
                // fails the test instead of throwing.
                var query = _sphereContext.RatProcView.AsNoTracking()
                    .Where(r =>
                        (!isArchive.HasValue || (r.IsArchive == isArchive)) &&
                        ((r.Author == userUid || subst.Contains(r.Author.Value)) ||
                         ((orgsubst.Contains(r.ResponsibleUnitId)))) &&
                        r.ProcessStep.RatProcessStepView.StateOperTask == 1);

                // The same TryLazyLoad arguments as the other lazy-loaded overloads in this group.
                var result = TryLazyLoad(query, new LazyLoadArgs(
                    s => s.Id,
                    p => p.Id,
                    p => p.DateAdd,
                    false,
                    0));

                return await result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения процессов на согласование");
                return null;
            }
        }

        /// <summary>
        /// Метод выбирает процессы, в которых текущий пользователь назначен Исполнителем
        /// </summary>
        public async Task<IEnumerable<RatProcView>> GetRatProcOutsourceInProgressViewD(Guid userUid, int? isArchive, int stepState, int searchLimit, CancellationToken ct)
        {
            try
            {
                // These are the same substitutes and unit subquery as the D overload above.
                var subst = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Execution, ct);
                var orgsubst = _sphereContext.OrgUnitUser.AsNoTracking().Where(o => subst.Contains(o.UserUid.Value)).Select(o => o.UnitUid);

                // The condition matches the lazy-loaded D overload with its terms reordered, which
                // does not change which rows match.
                var query = _sphereContext.RatProcView.AsNoTracking()
                    .Where(r =>
                        ((r.Author == userUid || subst.Contains(r.Author.Value)) ||
                        ((orgsubst.Contains(r.ResponsibleUnitId)))) &&
                        (!isArchive.HasValue || (r.IsArchive == isArchive)) &&
                        r.ProcessStep.RatProcessStepView.StateOperTask == 1);

                // A positive cap returns the newest rows first; otherwise all matching rows come
                // back in database order.
                if (searchLimit > 0)
                {
                    return await query.OrderByDescending(r => r.DateAdd).Take(searchLimit).ToArrayAsync(ct);
                }
                return await query.ToArrayAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения процессов Я-работник для пользователя {userUid}");
                return null;
            }
        }

        /// <summary>
        /// Метод выбирает процессы, в которых текущий пользователь назначен Исполнителем
        /// </summary>
        public async Task<IEnumerable<RatProcView>> GetRatProcOutsourceInProgressViewD(Guid userUid, int? isArchive, DateTime begin, DateTime end, int stepState, int searchLimit, CancellationToken ct)
        {
            try
            {
                // Execution-type substitutes for author matching within a date window.
                var subst = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Execution, ct);
                var orgsubst = _sphereContext.OrgUnitUser.AsNoTracking().Where(o => subst.Contains(o.UserUid.Value)).Select(o => o.UnitUid);

                // The author/substitute/unit match is combined with the inclusive begin–end window
                // on DateAdd.
                var query = _sphereContext.RatProcView.AsNoTracking()
                    .Where(r =>
                        (!isArchive.HasValue || (r.IsArchive == isArchive)) &&
                        (r.DateAdd >= begin && r.DateAdd <= end) &&
                        ((r.Author == userUid || subst.Contains(r.Author.Value)) ||
                        ((orgsubst.Contains(r.ResponsibleUnitId)))) &&
                        r.ProcessStep.RatProcessStepView.StateOperTask == 1);

                if (searchLimit > 0)
                {
                    return await query.OrderByDescending(r => r.DateAdd).Take(searchLimit).ToArrayAsync(ct);
                }
                return await query.ToArrayAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения процессов Я-работник для пользователя {userUid}");
                return null;
            }
        }

        /// <summary>
        /// Метод выбирает процессы, в которых текущий пользователь назначен Исполнителем
        /// </summary>
        public async Task<IEnumerable<RatProcView>> GetRatProcOutsourceInProgressViewD(Guid userUid, int? isArchive, DateTime begin, DateTime end, int stepState, CancellationToken ct)
        {
            try
            {
                var subst = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Execution, ct);
                var orgsubst = _sphereContext.OrgUnitUser.AsNoTracking().Where(o => subst.Contains(o.UserUid.Value)).Select(o => o.UnitUid);

                // The filter is identical to the capped dated overload above, but results go
                // through TryLazyLoad.
                var query = _sphereContext.RatProcView.AsNoTracking()
                    .Where(r =>
                        (!isArchive.HasValue || (r.IsArchive == isArchive)) &&
                        (r.DateAdd >= begin && r.DateAdd <= end) &&
                        ((r.Author == userUid || subst.Contains(r.Author.Value)) ||
                        ((orgsubst.Contains(r.ResponsibleUnitId)))) &&
                        r.ProcessStep.RatProcessStepView.StateOperTask == 1);

                // The TryLazyLoad result is awaited at the return below, inside the try.
                var result = TryLazyLoad(query, new LazyLoadArgs(
                    s => s.Id,
                    p => p.Id,
                    p => p.DateAdd,
                    false,
                    0));

                return await result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения процессов на согласование");
                return null;
            }
        }

        /// <summary>
        /// Метод выбирает подписанные процессы, в которых текущий пользователь назначен Исполнителем
        /// </summary>
        public async Task<IEnumerable<RatProcView>> GetRatProcOutsourceInProgressViewDSigned(Guid userUid, int? isArchive, int searchLimit, CancellationToken ct)
        {
            try
            {
                // Execution-type substitutes for the signed author-side query.
                var subst = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Execution, ct);
                var orgsubst = _sphereContext.OrgUnitUser.AsNoTracking().Where(o => subst.Contains(o.UserUid.Value)).Select(o => o.UnitUid);

                // The author/substitute/unit match is the same as the other D queries. This signed
                // variant applies the isArchive test as given, has no StateOperTask condition and
                // no Include, and keeps only status 5 rows.
                var query = _sphereContext.RatProcView.AsNoTracking()
                    .Where(r =>
                        ((r.Author == userUid || subst.Contains(r.Author.Value)) ||
                        (orgsubst.Contains(r.ResponsibleUnitId))) &&
                        (!isArchive.HasValue || (r.IsArchive == isArchive)))
                    .Where(r => r.StatusId == 5)
                    .OrderByDescending(r => r.DateAdd);
                // The rows come back newest first with no cap.
                return await query.ToArrayAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения процессов Я-работник для пользователя {userUid}");
                return null;
            }
        }

        /// <summary>
        /// Метод выбирает процессы, в которых текущий пользователь назначен Исполнителем
        /// </summary>
        /// <param name="userUid">Идентификатор пользователя</param>
        /// <param name="isArchive">Флаг, указывает, включить архивные процессов (1), не включать (0), ожидать и те и другие (null)</param>
        /// <param name="begin">Начало периода формирования процесса</param>
        /// <param name="end">Конец периода формирования процесса</param>
        public async Task<IEnumerable<RatProcView>> GetRatProcOutsourceInProgressViewDD(Guid userUid, int? isArchive, DateTime begin, DateTime end, int stepState, int searchLimit, CancellationToken ct)
        {
            try
            {
                // Execution-type substitutes, the same lookup as the other D variants.
                var subst = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Execution, ct);
                var orgsubst = _sphereContext.OrgUnitUser.AsNoTracking().Where(o => subst.Contains(o.UserUid.Value)).Select(o => o.UnitUid);

                // The filter matches the dated, capped D overload, with only the order of the &&
                // terms changed.
                var query = _sphereContext.RatProcView.AsNoTracking()
                    .Where(r =>
                        ((r.Author == userUid || subst.Contains(r.Author.Value)) ||
                        ((orgsubst.Contains(r.ResponsibleUnitId)))) &&
                        (!isArchive.HasValue || (r.IsArchive == isArchive)) &&
                        (r.DateAdd >= begin && r.DateAdd <= end) &&
                        r.ProcessStep.RatProcessStepView.StateOperTask == 1);

                // A positive cap returns the newest rows inside the window; otherwise all rows
                // come back, unordered.
                if (searchLimit > 0)
                {
                    return await query.OrderByDescending(r => r.DateAdd).Take(searchLimit).ToArrayAsync(ct);
                }
                return await query.ToArrayAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения процессов Я-работник для пользователя {userUid}");
                return null;
            }
        }

        /// <summary>
        /// Для бэка нотификаций. Для пользователя из левого меню вызывать "GetRatView"
        /// </summary>
        public async Task<IEnumerable<RatProcView>> GetRatProcViewIsCoordination(Guid userUid, CancellationToken ct)
        {
            try
            {
                // This uses the Prepare substitution type, unlike the Execution type of the
                // responsible and D queries, so a different set of substitutes may count here.
                var subst = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Prepare, ct);
                // These are units of the Prepare-type substitutes, inlined as a subquery.
                var orgsubst = _sphereContext.OrgUnitUser.AsNoTracking().Where(o => subst.Contains(o.UserUid.Value)).Select(o => o.UnitUid);


                // Rows are matched by author, substitute or unit, as in the D queries. The current
                // step's OrderId must be lower than the OrderId of the workflow state on the
                // process object; for example, step 2 against state 5 passes, but 5 against 5 does
                // not. StateAddEl or StateAddProc must also equal 1. No archive filter applies.
                var query = _sphereContext.RatProcView.AsNoTracking()
                    .Where(r =>
                    ((r.Author == userUid || subst.Contains(r.Author.Value)) ||
                    ((orgsubst.Contains(r.ResponsibleUnitId)))) &&
                    (r.ProcessStep.OrderId < r.RatProcessObject.WorkflowStateProcessObject.OrderId) &&
                    (r.ProcessStep.RatProcessStepView.StateAddEl == 1 ||
                    r.ProcessStep.RatProcessStepView.StateAddProc == 1));

                // The lazy load is awaited inside the try, so its failures are logged below.
                return await TryLazyLoad(query, new LazyLoadArgs(
                    s => s.Id,
                    p => p.Id,
                    p => p.DateAdd,
                    false,
                    0));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    $"Ошибка получения процессов на согласовании для пользователя {userUid}");

                return null;
            }
        }

        /// <summary>
        /// Для бэка нотификаций. Для пользователя из левого меню вызывать "GetRatView"
        /// </summary>
        public async Task<IEnumerable<RatProcView>> GetRatProcViewIsCoordination(Guid userUid, int searchLimit, CancellationToken ct)
        {
            try
            {
                var subst = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Prepare, ct);
                var orgsubst = _sphereContext.OrgUnitUser.AsNoTracking().Where(o => subst.Contains(o.UserUid.Value)).Select(o => o.UnitUid);

                // The filter is the same as the uncapped coordination overload.
                var query = _sphereContext.RatProcView.AsNoTracking()
                    .Where(r =>
                        ((r.Author == userUid || subst.Contains(r.Author.Value)) ||
                        ((orgsubst.Contains(r.ResponsibleUnitId)))) &&
                        (r.ProcessStep.OrderId < r.RatProcessObject.WorkflowStateProcessObject.OrderId) &&
                        (r.ProcessStep.RatProcessStepView.StateAddEl == 1 ||
                        r.ProcessStep.RatProcessStepView.StateAddProc == 1));

                if (searchLimit > 0)
                {
                    // The newest rows come first under a positive cap.
                    return await query.OrderByDescending(r => r.DateAdd).Take(searchLimit).ToArrayAsync(ct);
                }

                return await query.ToArrayAsync(ct);
            }
            catch (Exception ex)
            {
                // The message here carries no user id, unlike the sibling overloads.
                _logger.LogError(ex,
                        $"Ошибка получения процессов на согласовании");
                return null;
            }
        }

        /// <summary>
        /// Для бэка нотификаций. Для пользователя из левого меню вызывать "GetRatView"
        /// </summary>
        public async Task<IEnumerable<RatProcView>> GetRatProcViewIsCoordination(Guid userUid, DateTime date, int searchLimit, CancellationToken ct)
        {
            try
            {
                // Prepare-type substitutes, as in the other coordination overloads.
                var subst = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Prepare, ct);
                var orgsubst = _sphereContext.OrgUnitUser.AsNoTracking().Where(o => subst.Contains(o.UserUid.Value)).Select(o => o.UnitUid);

                // This adds a strict cutoff, so a row whose DateAdd equals date is excluded.
                // Passing the oldest DateAdd of an earlier result returns only older rows, and any
                // rows sharing that exact timestamp are skipped.
                var query = _sphereContext.RatProcView.AsNoTracking()
                    .Where(r =>
                        ((r.Author == userUid || subst.Contains(r.Author.Value)) ||
                        ((orgsubst.Contains(r.ResponsibleUnitId)))) &&
                        (r.ProcessStep.OrderId < r.RatProcessObject.WorkflowStateProcessObject.OrderId) &&
                        (r.ProcessStep.RatProcessStepView.StateAddEl == 1 ||
                        r.ProcessStep.RatProcessStepView.StateAddProc == 1) &&
                        (r.DateAdd < date));

                // The cap is applied after the cutoff, so it takes the newest rows older than
                // date.
                if (searchLimit > 0)
                {
                    return await query.OrderByDescending(r => r.DateAdd).Take(searchLimit).ToArrayAsync(ct);
                }

                return await query.ToArrayAsync(ct);

            }
            catch (Exception ex)
            {
                _logger.LogError(ex,

                        $"Ошибка получения процессов на согласовании для пользователя {userUid}");
                return null;
            }
        }

        /// <summary>
        /// В Ответственных за этап
        /// </summary>
        public async Task<IEnumerable<RatProcView>> GetRatProcViewIsResponsible(Guid userUid, CancellationToken ct)
        {
            try
            {
                // Execution-type substitutes, matching the responsible logic of the earlier
                // queries.
                var subst = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Execution, ct);
                var orgsubst = _sphereContext.OrgUnitUser.AsNoTracking().Where(o => subst.Contains(o.UserUid.Value)).Select(o => o.UnitUid);


                // This uses the same step-order comparison as the coordination queries, but
                // requires StateAddEl and StateAddProc both to be 0. A row returned here therefore
                // cannot pass the step-flag test of GetRatProcViewIsCoordination. Archived rows
                // are excluded and the responsible list is loaded with Include.
                var query = _sphereContext.RatProcView.AsNoTracking()
                    .Include(s => s.RatProcessXtResponsiblelist)
                        .Where(r =>
                                r.IsArchive == 0 &&
                                (
                                (r.RatProcessXtResponsiblelist.Count == 0 && orgsubst.Contains(r.ResponsibleUnitId)) ||
                                r.RatProcessXtResponsiblelist.Any(x => x.ResponsibleUid.HasValue && subst.Contains(x.ResponsibleUid.Value) || orgsubst.Contains(x.ResponsibleUid.Value))
                                ) &&
                                (r.ProcessStep.OrderId < r.RatProcessObject.WorkflowStateProcessObject.OrderId) &&
                                (r.ProcessStep.RatProcessStepView.StateAddEl == 0 &&
                                r.ProcessStep.RatProcessStepView.StateAddProc == 0));

                // The whole set comes back with no ordering or cap.
                return await query.ToArrayAsync(ct);

            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                        $"Ошибка получения процессов Я-ответственный для пользователя {userUid}");
                return null;
            }
        }

        /// <summary>
        /// В Ответственных за этап
        /// </summary>
        public async Task<IEnumerable<RatProcView>> GetRatProcViewIsResponsible(Guid userUid, int searchLimit, CancellationToken ct)
        {
            try
            {
                // Execution-type substitutes, the same lookup as the uncapped overload above.
                var subst = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Execution, ct);
                var orgsubst = _sphereContext.OrgUnitUser.AsNoTracking().Where(o => subst.Contains(o.UserUid.Value)).Select(o => o.UnitUid);

                // Responsible matching, the archive exclusion and the step tests follow the
                // overload above. Include still loads each process's full responsible list, even
                // when the cap below trims the set of processes.
                var query = _sphereContext.RatProcView.AsNoTracking()
                    .Include(s=>s.RatProcessXtResponsiblelist)
                    .Where(r =>
                        r.IsArchive == 0 &&
                        (
                         (r.RatProcessXtResponsiblelist.Any(x => subst.Contains(x.ResponsibleUid.Value) || orgsubst.Contains(x.ResponsibleUid.Value))) ||
                         (r.RatProcessXtResponsiblelist.Count == 0 && orgsubst.Contains(r.ResponsibleUnitId)) // В подписанных процессах нет ответственных
                        ) &&
                        (r.ProcessStep.OrderId < r.RatProcessObject.WorkflowStateProcessObject.OrderId) &&
                        (r.ProcessStep.RatProcessStepView.StateAddEl == 0 &&
                        r.ProcessStep.RatProcessStepView.StateAddProc == 0));


                // A positive cap keeps the newest rows by DateAdd; zero or a negative value
                // returns all of them, unordered.
                if (searchLimit > 0)
                {
                    return await query.OrderByDescending(r => r.DateAdd).Take(searchLimit).ToArrayAsync(ct);
                }
                return await query.ToArrayAsync(ct);

            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                        $"Ошибка получения процессов Я-ответственный для пользователя {userUid}");
                // Failure returns null after logging, consistent with every other query in this
                // group.
                return null;
            }
        }
    }
}
