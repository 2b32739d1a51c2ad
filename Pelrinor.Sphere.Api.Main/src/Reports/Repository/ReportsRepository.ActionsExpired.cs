/*
 * Builds a report of overdue document actions for one responsible person, within a period and a
 * control type. A single database query joins ready letters to their version actions, removes
 * duplicate rows, and maps each row to a report record. Any exception is logged and turns the
 * result into null.
 */
using System.Linq.Expressions;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports;
using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Main.Services.Reports.Repository
{
    /// <summary>
    /// Репозиторий сервиса отчетов
    /// </summary>
    public partial class ReportsRepository
    {
        /// <summary>
        /// Получение данных отчета о документах-support/310 (Отчет по проекту внедрения СЭД)
        /// </summary>
        /// <param name="controlType">Тип контроля</param>
        /// <param name="period">Период</param>
        /// <param name="responsibleUid">Ответственный</param>
        /// <param name="ct">Токен отмены операции</param>
        /// <returns>Данные отчета или null при ошибке</returns>
        public async Task<IEnumerable<DocActionsExpiredReport>?> GetDocActionsExpiredReport(int controlType, Period period, Guid responsibleUid, CancellationToken ct)
        {
            try
            {
                // When controlType equals this value, DateReady is compared with the deadline; for
                // any other control type, DateDone is compared instead.
                var _type = 2;
                // A row counts as overdue in any of four cases. It was readied after DateEnd
                // (controlType 2 only), or it is not readied and DateEnd has passed. It was done
                // after DateEnd (other types), or it is readied but not done and DateEnd has
                // passed. For example, with controlType 2, DateEnd on the 10th and DateReady on
                // the 12th, the row matches the first case.
                var data = await (from docs in _sphereContext.DocLetterView.AsNoTracking()
                                  join actions in _sphereContext.DocDocumentVersionAction.AsNoTracking() on docs.VersId equals actions.DocumentVersionId
                                  where docs.IsReady == true && actions.TrackTypeId == controlType
                                        && actions.DateBegin >= period.Start && actions.DateBegin <= period.End
                                        && actions.ResponsibleUid == responsibleUid
                                        && ((controlType == _type && actions.DateReady > actions.DateEnd)
                                            || (actions.DateReady == null && actions.DateEnd != null && actions.DateEnd < DateTime.Now)
                                            || (controlType != _type && actions.DateDone > actions.DateEnd)
                                            || (actions.DateDone == null && actions.DateEnd < DateTime.Now && actions.DateReady != null))
                                  select new
                                  {
                                      docs.Id,
                                      docs.Name,
                                      docs.NumberSend,
                                      actions.ResponsibleUid,
                                      actions.InitiatorUid,
                                      actions.DateReady,
                                      actions.DateDone,
                                      actions.DateBegin,
                                      actions.DateEnd
                                  }).Distinct().ToArrayAsync(ct);
                // The .Value calls hold because DateBegin must fall inside the period and every
                // overdue case compares DateEnd, so null dates never pass the filter.
                return data.Select(f => new DocActionsExpiredReport(f.Id, f.Name, f.NumberSend, f.ResponsibleUid, f.InitiatorUid, f.DateReady, f.DateDone, f.DateBegin.Value, f.DateEnd.Value))
                           .ToArray();
            }
            catch (Exception e)
            {
                // Cancellation through ct also lands here, so callers get null rather than an
                // exception.
                _logger.LogError(e, string.Empty);
                return null;
            }
        }
    }
}
