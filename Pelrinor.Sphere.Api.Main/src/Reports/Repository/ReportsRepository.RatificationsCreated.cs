/*
 * Counts the ratification processes a given responsible person is listed on, optionally limited to
 * those added within a period, as one part of the reports repository; any failure is logged and
 * returned as null.
 */
using System.Linq.Expressions;

using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports;
using Pelrinor.Sphere.Api.Data.Models;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Reports.Repository;

/// <summary>
/// Представляет репозиторий для получения отчетов.
/// </summary>
public partial class ReportsRepository {
    public async Task<int?> GetRatificationsCreatedCountAsync(
        Guid responsibleUid,
        Period period,
        CancellationToken ct) {
        try {
            // The join can yield one row per responsible-list entry, so Distinct on the process Id
            // counts each process once; a null period bound leaves that side of the range open.
            var ratsQuery = _sphereContext
                .RatProcess
                .AsNoTracking()
                .Join(_sphereContext.RatProcessXtResponsiblelist,
                    rats => rats.Uid,
                    responsibles => responsibles.ProcUid,
                    (rats, responsibles) => new {
                        rats,
                        responsibles
                    })
                .Where(h => h.responsibles.ResponsibleUid == responsibleUid &&
                            (period.Start == null || h.rats.DateAdd >= (DateTimeOffset)period.Start) &&
                            (period.End == null || h.rats.DateAdd <= (DateTimeOffset)period.End))
                .Select(h => h.rats.Id)
                .Distinct()
                .CountAsync(ct);

            return await ratsQuery;
        } catch (Exception ex) {
            _logger.LogError(ex, "");
            // For int? the default is null, so callers can tell a failed query from a real zero
            // count.
            return default;
        }
    }
}
