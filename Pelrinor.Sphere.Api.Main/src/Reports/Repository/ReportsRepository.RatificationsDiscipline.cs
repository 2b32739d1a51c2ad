/*
 * Builds a discipline report on the ratification process steps assigned to one responsible person
 * within a period. The matching steps are loaded once, and every figure is then counted in memory.
 * A step whose BlockTypeId is 4 counts as done once it has a DateRead; any other step counts as
 * done once it has a DateClose. Any exception is logged and turns into a null result.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DocumentTemplates;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Extensions;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using System.Net.Http;
using Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports;

namespace Pelrinor.Sphere.Api.Main.Services.Reports.Repository
{
    public partial class ReportsRepository
    {
        public async Task<RatificationsDisciplineReport> GetRatificationsDisciplineReport(Guid responsibleUid,
            Period period, CancellationToken ct)
        {
            try
            {
                // A null Start or End leaves that side of the period open, and steps with
                // OrderFlow 100 are left out. Distinct runs over the six projected fields, so two
                // steps that match on all six are counted once.
                var query = _sphereContext.RatProcessStep.AsNoTracking()
                    .Where(ratsSteps => ratsSteps.ResponsibleUid == responsibleUid 
                                        && ratsSteps.OrderFlow != 100 &&
                                        (period.Start == null || ratsSteps.DateAdd >= period.Start) &&
                                        (period.End == null || ratsSteps.DateAdd <= period.End))
                    .Select(ratsSteps => new
                        { ratsSteps.StateId, ratsSteps.BlockTypeId, ratsSteps.DateAdd, ratsSteps.DateClose, ratsSteps.DateRead, ratsSteps.DateEnd})
                    .Distinct().ToArrayAsync(ct);
                // The database query runs here, and cancellation through ct applies only to this
                // call.
                var result = await query;
                // Holds the same count as RatProcessesDone and is the divisor for the mean time.
                var processedCount = result.Count(x => x.BlockTypeId == 4 && x.DateRead != null || x.BlockTypeId != 4 && x.DateClose != null);
                // A step is expired when it was done after DateEnd, or is not done and DateEnd has
                // passed local DateTime.Now. Comparisons with a null DateEnd are false, so such a
                // step is never expired. The mean is the minutes from DateAdd to completion over
                // done steps: 30 and 90 give 60, and it is 0 when no step is done.
                var report = new RatificationsDisciplineReport()
                {
                    RatProcessesTotal = result.Length,
                    RatProcessesTotalExpired = result.Count(x =>
                        x.BlockTypeId == 4 && (x.DateRead > x.DateEnd ||
                                               (x.DateRead == null && x.DateEnd < DateTime.Now)) ||
                        x.BlockTypeId != 4 && (x.DateClose > x.DateEnd ||
                                               (x.DateClose == null && x.DateEnd <DateTime.Now))),
                    RatProcessesNotDone = result.Count(x => x.BlockTypeId == 4 && x.DateRead == null || x.BlockTypeId != 4 && x.DateClose == null),
                    RatProcessesNotDoneExpired = result.Count(x => x.DateEnd < DateTime.Now &&
                                                                   (x.BlockTypeId == 4 && x.DateRead == null || x.BlockTypeId != 4 && x.DateClose == null)),
                    RatProcessesDone = result.Count(x => x.BlockTypeId == 4 && x.DateRead != null || x.BlockTypeId != 4 && x.DateClose != null),
                    RatProcessesDoneExpired = result.Count(x => x.BlockTypeId == 4 && (x.DateRead > x.DateEnd) ||
                                                                x.BlockTypeId != 4 && (x.DateClose > x.DateEnd)),
                    RatProcessesMeanProcessingTime =  processedCount>0 ? (result.Where(x => x.BlockTypeId != 4 && x.DateClose != null)
                                                                         .Sum(x => (x.DateClose - x.DateAdd)?.TotalMinutes ?? 0) +
                                                                          result.Where(x => x.BlockTypeId == 4 && x.DateRead != null)
                                                                         .Sum(x => (x.DateRead - x.DateAdd)?.TotalMinutes ?? 0)) / processedCount : 0
                };
                return report;
            }
            catch (Exception e)
            {
                // Callers get null here, including when the query is cancelled, and must check for
                // it.
                _logger.LogError(e, "");
                return null;
            }
        }
    }
}
