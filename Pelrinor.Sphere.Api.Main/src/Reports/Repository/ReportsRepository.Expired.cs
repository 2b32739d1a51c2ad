/*
 * Builds overdue-item reports for one responsible user over a Period whose Start and End bounds
 * are each optional. Each public method runs its own no-tracking EF Core query on the injected
 * context. The query filters by responsible uid, by an expiry test against the current local time
 * and by the period, then either counts the rows or projects them into report models. Any
 * exception, including cancellation through ct, is logged and turned into a null result, so
 * callers must check for null rather than catch. The attribute registers the class as scoped, and
 * calls share nothing beyond the injected context and logger.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports;

#pragma warning disable SYSLIB1045

namespace Pelrinor.Sphere.Api.Main.Services.Reports.Repository
{
    [Pelrinor.Sphere.Api.Data.SphereService(ServiceLifetime.Scoped)]
    public partial class ReportsRepository
    {
        #region Конструктор

        /// <summary>
        /// Every query reads from this injected context; Dispose does not dispose it.
        /// </summary>
        private readonly sphereContext _sphereContext;
        private readonly ILogger<ReportsRepository> _logger;
        /// <summary>
        /// Only Dispose reads and sets this flag.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="sphereContext">Контекст подключения к БД.</param>
        /// <param name="logger">Логгер.</param>
        public ReportsRepository(
            sphereContext sphereContext,
            ILogger<ReportsRepository> logger
            )
        {
            _sphereContext = sphereContext;
            _logger = logger;
            _disposed = false;
        }

        /// <summary>
        /// Освобождение ресурсов.
        /// </summary>
        public void Dispose()
        {
            // A second or later call returns here, and the first call does nothing beyond setting
            // the flag.
            if (_disposed)
                return;

            _disposed = true;
        }
        #endregion Конструктор

        #region Публичные методы
        /// <summary>
        /// Метод получения истекших документов.
        /// </summary>
        /// <param name="responsibleUid">Uid ответственного.</param>
        /// <param name="period">Период поиска (прим: DateAdd или ReceivedDate входит в период).</param>
        /// <param name="ct">Маркер отмены задачи.</param>
        public async Task<int?> GetDocExpiredCount(Guid responsibleUid, Period period, CancellationToken ct)
        {
            try
            {
                // A document matches when its end-execution time is at or before now and either
                // its ReceivedDate or its DateAdd falls inside the period. Both bounds are
                // inclusive, and a null Start or End leaves that side open, so a Period with both
                // null matches every expired document of the user. Example: with Start 1 March and
                // End 31 March, a document received 20 February but added 5 March passes through
                // the DateAdd branch.
                var result = await _sphereContext.Documents
                    .AsNoTracking()
                    .Where(doc =>
                        doc.Document.EndExecDateTime <= DateTime.Now
                        && (doc.Document.ResponsibleUid == responsibleUid)
                        && (((period.Start == null || doc.Document.ReceivedDate >= period.Start.Value) &&
                             (period.End == null || doc.Document.ReceivedDate <= period.End.Value))
                            || ((period.Start == null || doc.Document.DateAdd >= period.Start.Value) &&
                             (period.End == null || doc.Document.DateAdd <= period.End.Value))))
                    .CountAsync(cancellationToken: ct);
                // CountAsync yields an int that becomes int? here, so a count is never null; null
                // comes only from the catch below.
                return result;

            }
            catch (Exception ex)
            {
                // The message template is empty, so the exception object carries all the
                // information in the log entry.
                _logger.LogError(ex, "");
                return null;
            }
        }

        /// <summary>
        /// Метод получения истекших документов.
        /// </summary>
        /// <param name="responsibleUid">Uid ответственного.</param>
        /// <param name="period">Период поиска (прим: DateAdd или ReceivedDate входит в период).</param>
        /// <param name="ct">Маркер отмены задачи.</param>
        public async Task<IEnumerable<DocActionsExpiredReport>> GetDocExpired(Guid responsibleUid, Period period, CancellationToken ct)
        {
            try
            {
                // The filter is the same as in GetDocExpiredCount, so the array length equals that
                // count for the same arguments at the same moment. Actionid is fixed at 0, and the
                // date, name and registration number come from the document itself.
                var result = await _sphereContext.Documents
                    .AsNoTracking()
                    .Where(doc =>
                        doc.Document.EndExecDateTime <= DateTime.Now
                        && (doc.Document.ResponsibleUid == responsibleUid)
                        && (((period.Start == null || doc.Document.ReceivedDate >= period.Start.Value) &&
                             (period.End == null || doc.Document.ReceivedDate <= period.End.Value))
                            || ((period.Start == null || doc.Document.DateAdd >= period.Start.Value) &&
                             (period.End == null || doc.Document.DateAdd <= period.End.Value))))
                    .Select(doc => new DocActionsExpiredReport()
                    {
                        Actionid = 0,
                        DateExpired = doc.Document.EndExecDateTime,
                        DocName = doc.Document.NamePreview,
                        DocRegNumber = doc.Document.RegNumber
                    })
                    .ToArrayAsync(cancellationToken: ct);
                // ToArrayAsync runs the query inside the try, so database errors reach the catch.
                // On success the result is a non-null array, empty when nothing matches.
                return result;

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "");
                return null;
            }
        }

        /// <summary>
        /// Метод получения истекших действий по документам.
        /// </summary>
        /// <param name="responsibleUid">Uid ответственного.</param>
        /// <param name="period">Период поиска (прим: Start входит в период).</param>
        /// <param name="ct">Маркер отмены задачи.</param>
        public async Task<IEnumerable<DocActionsExpiredReport>> GetDocActionsExpiredCount(Guid responsibleUid, Period period, CancellationToken ct)
        {
            try
            {
                // Reads the actions view, where a row is expired once DateExpired is at or before
                // now. The period is tested against either the action's Start or its
                // DateProgressClose, both inclusive and open on a null side. The method returns
                // the matching rows themselves, not a number, and a null DocActionId becomes 0
                // through GetValueOrDefault.
                var result = await _sphereContext.DocActionsView
                    .AsNoTracking()
                    .Where(action =>
                        action.DateExpired <= DateTime.Now
                        && (action.ResponsibleUid == responsibleUid)
                        && (((period.Start == null || action.Start >= period.Start.Value) &&
                             (period.End == null || action.Start <= period.End.Value))
                            || ((period.Start == null || action.DateProgressClose >= period.Start.Value) &&
                             (period.End == null || action.DateProgressClose <= period.End.Value))))
                    .Select(doc => new DocActionsExpiredReport()
                    {
                        Actionid = doc.DocActionId.GetValueOrDefault(),
                        DateExpired = doc.DateExpired,
                        DocName = doc.DocName,
                        DocRegNumber = doc.DocRegNumber
                    })
                    .ToArrayAsync(cancellationToken: ct);
                // The result is a non-null array, possibly empty; null is returned only after a
                // logged exception.
                return result;

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "");
                return null;
            }
        }

        /// <summary>
        /// Метод получения истекших шагов процессов.
        /// </summary>
        /// <param name="responsibleUid">Uid ответственного.</param>
        /// <param name="period">Период поиска (прим: DateStepReceived входит в период).</param>
        /// <param name="ct">Маркер отмены задачи.</param>
        public async Task<IEnumerable<RatProcessStepExpiredReport>> GetRatProcessStepExpired(Guid responsibleUid, Period period, CancellationToken ct)
        {
            try
            {
                // The inner join drops processes that have no steps and yields one row per
                // matching step. DateStepReceived alone must fall in the period. A step counts as
                // expired if it is still open (DateClose null) and DateEnd is strictly before now,
                // or if it closed after DateEnd. Example: with DateEnd 10 May, a close on 12 May
                // is included, a close on 9 May is excluded, and an open step is included once 10
                // May has passed. A null Id or DateAdd on the process becomes the default value.
                var result = await _sphereContext.RatProcView
                    .AsNoTracking()
                    .Join(_sphereContext.RatProcStepView,
                        ratProc => ratProc.Uid,
                        ratProcStep => ratProcStep.ProcUid,
                        (ratProc, ratProcStep) => new { ratProc, ratProcStep })
                    .Where(ratProc => ratProc.ratProcStep.ResponsibleUid == responsibleUid
                        && (period.Start == null || ratProc.ratProcStep.DateStepReceived >= period.Start.Value)
                        && (period.End == null || ratProc.ratProcStep.DateStepReceived <= period.End.Value)

                            &&
                            (
                                (ratProc.ratProcStep.DateClose == null && ratProc.ratProcStep.DateEnd < DateTime.Now)
                                ||
                                (ratProc.ratProcStep.DateClose != null && ratProc.ratProcStep.DateClose > ratProc.ratProcStep.DateEnd)
                            )
                        )
                    .Select(h => new RatProcessStepExpiredReport()
                    {
                        ResponsibleName = h.ratProcStep.ResponsibleName,
                        RatProcessName = h.ratProc.Name,
                        RatProcessAuthor = h.ratProc.AuthorName,
                        RatProcessId = h.ratProc.Id.GetValueOrDefault(),
                        StepAuthor = h.ratProcStep.AuthorName,
                        DateBegin = h.ratProc.DateAdd.GetValueOrDefault(),
                        DateClose = h.ratProcStep.DateClose,
                        DateEnd = h.ratProcStep.DateEnd,
                        DateRead = h.ratProcStep.DateRead,
                        DateReceived = h.ratProcStep.DateStepReceived
                    })
                    .ToArrayAsync(cancellationToken: ct);
                // The array holds one element per qualifying step and can be empty.
                return result;

            }
            catch (Exception ex)
            {
                // The failure is logged and reported as null, which callers must tell apart from
                // an empty array.
                _logger.LogError(ex, "");
                return null;
            }
        }
        #endregion Публичные методы
    }
}
