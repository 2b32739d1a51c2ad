/*
 * Builds a discipline report on document actions for one person over a period, where that person
 * is either the responsible party or the acceptor. A single joined query loads the matching
 * actions into memory, and every count, share and mean in the report is then computed from that
 * one array. Any exception is logged and turns into a null result instead of a report.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports;
using Pelrinor.Sphere.Api.Data.Models;
using DocActionsDisciplineReport = Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports.DocActionsDisciplineReport;
using Period = Pelrinor.Sphere.Api.Data.Models.Period;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Linq.Expressions;

namespace Pelrinor.Sphere.Api.Main.Services.Reports.Repository;

public partial class ReportsRepository
{
    public async Task<DocActionsDisciplineReport?> GetDocActionsDisciplineReportTemplate(Period period, Guid responsibleUid, CancellationToken ct)
    {
        try
        {
            // Each action is joined to its document version so that only actions on ready versions
            // are kept. Rows are projected to the document id rather than the version id, so
            // Distinct merges rows whose document and action fields are all equal.
            var actions = await _sphereContext.DocVersionActionView
                .AsNoTracking()
                .Join(_sphereContext.DocDocumentVersion
                        .AsNoTracking(), 
                    actions => actions.DocVersionId,
                    docVersions => docVersions.Id,
                    (actions, docVersions) => new { actions, docVersions }
                )
                .Where(arg => arg.docVersions.IsReady
                              && arg.actions.DateDone >= period.Start
                              && arg.actions.DateDone <= period.End
                              && (arg.actions.ResponsibleUid == responsibleUid || arg.actions.AcceptorUid == responsibleUid))
                .Select(args => new
                {
                    Id = args.docVersions.DocumentId,
                    args.actions.ResponsibleUid,
                    args.actions.AcceptorUid,
                    args.actions.IsReady,
                    args.actions.IsDone,
                    args.actions.DateReady,
                    args.actions.DateDone,
                    args.actions.DateBegin,
                    args.actions.DateEnd,
                    args.actions.TrackTypeId
                }).Distinct().ToArrayAsync(ct);

            var _trackType = 2;
        
            // All counts come from the same in-memory array, so each later figure is a subset of
            // DocActionsTotal. The "Expired" counts are the actions for which
            // Percision.LessOrEqual holds between DateEnd and period.End.
            var result = new DocActionsDisciplineReport()
            {
                DocActionsTotal = actions.Length,
                DocActionsTotalExpired = actions
                    .Count(x => Percision.LessOrEqual(x.DateEnd, period.End)),
                DocActionsNotDone = actions
                    .Count(x => x.IsDone != true),
                DocActionsNotDoneExpired = actions
                    .Count(x => x.IsDone != true && Percision.LessOrEqual(x.DateEnd, period.End)),
                DocActionsReady = actions
                    .Count(x => x.IsReady == true),
                DocActionsReadyExpired = actions
                    .Count(x => x.IsReady == true && Percision.LessOrEqual(x.DateEnd, period.End)),
                DocActionsDone = actions
                    .Count(x => x.IsDone == true),
                DocActionsDoneExpired = actions
                    .Count(x => x.IsDone == true && Percision.LessOrEqual(x.DateEnd, period.End)),
                DocActionsDoneSelfCount = actions
                    .Count(x => x.IsDone == true && x.DateDone.HasValue && Percision.LessOrEqual(x.DateDone.Value, period.End) && x.ResponsibleUid == responsibleUid),
                DocActionsDoneSubstituteCount = actions
                    .Count(x => x.IsDone == true && x.DateDone.HasValue && Percision.LessOrEqual(x.DateDone.Value, period.End) && x.AcceptorUid == responsibleUid)
            };
            // This is the self share of completed actions. For example, 3 self and 1 substitute
            // gives 0.75 here and 0.25 below. When both counts are zero, the share is 0 instead of
            // a division by zero. An action where the person is both responsible and acceptor
            // counts toward both shares.
            result.DocActionsDoneSelf = result.DocActionsDoneSelfCount + result.DocActionsDoneSubstituteCount > 0
                ? (double)result.DocActionsDoneSelfCount / (double)(
                    result.DocActionsDoneSelfCount +
                    result.DocActionsDoneSubstituteCount)
                : 0;
            result.DocActionsDoneSubstitute = result.DocActionsDoneSelfCount + result.DocActionsDoneSubstituteCount > 0
                ? (double)result.DocActionsDoneSubstituteCount / (double)(
                    result.DocActionsDoneSelfCount +
                    result.DocActionsDoneSubstituteCount)
                : 0;
            // This is the mean of DateDone minus DateBegin in hours, divided by the self count.
            // For example, actions of 4 h and 6 h give 10 / 2 = 5. A missing date yields a null
            // span, which Sum skips. The zero check guards the division.
            result.DocActionsMeanProcessingTimeSelf = result.DocActionsDoneSelfCount > 0
                ? actions
                    .Where(x => x.IsDone == true && Percision.LessOrEqual(x.DateDone, period.End) && x.ResponsibleUid == responsibleUid)
                    .Sum(x => (x.DateDone - x.DateBegin)?.TotalHours).GetValueOrDefault() /
                  result.DocActionsDoneSelfCount
                : 0;
            // The substitute mean follows the same rule as the self mean, using actions where the
            // person is the acceptor.
            result.DocActionsMeanProcessingTimeSubstitute = result.DocActionsDoneSubstituteCount > 0
                ? actions
                    .Where(x => x.IsDone == true && Percision.LessOrEqual(x.DateDone, period.End) && x.AcceptorUid == responsibleUid)
                    .Sum(x => (x.DateDone - x.DateBegin)?.TotalHours).GetValueOrDefault() /
                  result.DocActionsDoneSubstituteCount
                : 0;
        
            return result;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "");
            // Because failures return null rather than throwing, callers must treat null as a
            // failed report.
            return null;
        }
    }
}
