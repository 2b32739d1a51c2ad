/*
 * Two read-only queries for ratification views: a user's favourite processes of one type, and one
 * responsible person's closed step rows in a date range for report cards. Both run without change
 * tracking. On any exception they log it and return null, so callers must tell null (failure) from
 * an empty array (no matches).
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository;

/// <summary>
/// Репозиторий согласования
/// </summary>
public partial class RatificationRepository
{
    /// <summary>
    /// Получение избранных процессов
    /// </summary>
    public async Task<IEnumerable<RatProcView>?> GetFavoriteProcesses(Guid userUid, int favType, int searchLimit, CancellationToken ct = default)
    {
        try
        {
            // A process appears when it is in the user's favourites of this type. Several
            // matching favourite rows would repeat the process.
            var query = _sphereContext.RatProcView.AsNoTracking()
                .Include(s => s.RatProcessXtResponsiblelist)
                .Join(_sphereContext.Favourites.AsNoTracking(), rat => rat.Uid, fav => fav.ObjUid, (rat, fav) => new {rat, fav})
                .Where(h =>
                    h.fav.UserUid == userUid &&
                    h.fav.ObjType == favType)
                .Select(h => h.rat);

            // A positive limit keeps the newest matches by descending Id (limit 10 gives the ten
            // highest Ids). Zero or a negative limit returns every match with no explicit order.
            return searchLimit > 0
                ? await query
                    .OrderByDescending(r => r.Id).Take(searchLimit).ToArrayAsync(ct)
                : await query
                    .ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения избранных процессов пользователя {userUid}");
            // Null signals failure, unlike an empty array.
            return null;
        }
    }

    /// <summary>
    /// Получение данных карточки процесса для формирования отчета
    /// </summary>
    public async Task<IEnumerable<RatProcStepView>?> GetProcCardDataReportCards(Guid responsibleUid, Period period, CancellationToken ct = default)
    {
        try
        {
            // Only steps with a close date count, and block type 4 is left out. Both period bounds
            // are inclusive and a null bound leaves that side open, so a null Start with an End
            // set returns every step added up to End.
            return await _sphereContext.RatProcStepView.AsNoTracking()
                .Where(x =>
                    x.ResponsibleUid == responsibleUid &&
                    x.BlockTypeId != 4 &&
                    x.DateClose != null &&
                    (period.Start == null || x.DateAdd >= period.Start.Value) &&
                    (period.End == null || x.DateAdd <= period.End.Value)).ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "");
            // As above, null on failure.
            return null;
        }
    }
}
