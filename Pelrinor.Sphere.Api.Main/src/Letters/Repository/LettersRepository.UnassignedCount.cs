/*
 * Counts the letters still waiting to be assigned, on behalf of a user who substitutes for others.
 * The method first collects the open, ready actions on the current version of each letter whose
 * responsible user is one of those substituted users. It then drops the letters whose actions were
 * initiated by users those substituted users themselves substitute for. Whatever remains is
 * counted.
 */
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository;

public partial class LettersRepository
{
    /// <summary>
    /// Returns the count, or null when any step throws, so callers can tell a failure apart from
    /// zero.
    /// </summary>
    public async Task<int?> GetUnassignedCount(Guid userUid, DocFilter filter, CancellationToken ct)
    {
        try
        {
            // The users that userUid substitutes for in letters; when the list is empty, the count
            // is zero.
            var substitutions = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Letters, ct);

            var docIdsWhereUserResponsible = new List<int?>();
            var withSubs = new List<Guid>();
            
            foreach (var uid in substitutions)
            {
                // Date bounds compare calendar days only, so an action that begins late on the
                // start day still passes, and an action without a begin or end date fails
                // whichever bound is set.
                var idsWhereUserResponsible = await _sphereContext.DocLetterView
                    .AsNoTracking()
                    .Join(_sphereContext.DocDocumentVersionAction.AsNoTracking(),
                       letter => letter.VersId, action => action.DocumentVersionId,
                       (letter, action) => new { letter, action })
                    .Where(x => x.letter.VersId == x.letter.ActualVersionId
                                && x.letter.IsReady == true
                                && x.action.IsDone == false
                                && x.action.IsReady == false
                                && (filter.PeriodDates.Start == null ||(
                                    x.action.DateBegin != null &&
                                    x.action.DateBegin.Value.Date >= filter.PeriodDates.Start.Value.Date)
                                   )
                                && (filter.PeriodDates.End == null || (
                                    x.action.DateEnd != null &&
                                    x.action.DateEnd.Value.Date <= filter.PeriodDates.End.Value.Date
                                )) &&
                                x.action.ResponsibleUid == uid)
                    .Select(x => x.letter)
                    .Execute()
                    .ToArrayAsync(ct);
                
                docIdsWhereUserResponsible.AddRange(idsWhereUserResponsible);

                // Gathers one level deeper: the users that each substituted user in turn
                // substitutes for.
                withSubs.AddRange(await _substitutionsService.GetForSubUsersList(uid, SubstitutionTypes.Letters, ct));
            }

            // Finds the collected letters that have an action initiated by one of those deeper
            // users, so they can be excluded.
            var ids = await _sphereContext.DocLetterView
                .AsNoTracking()
                .Join(_sphereContext.DocDocumentVersionAction.AsNoTracking(),
                    letter => letter.VersId, action => action.DocumentVersionId,
                    (letter, action) => new { letter, action })
                .Where(x => docIdsWhereUserResponsible.Contains(x.letter.Id) &&
                            withSubs.Contains((Guid)x.action.InitiatorUid))
                .Select(x => x.letter)
                .Execute()
                .ToArrayAsync(ct);

            // Except also removes duplicates, so a letter found for two substituted users counts
            // once.
            var retIds = docIdsWhereUserResponsible.Except(ids);

            // Only the current version of each remaining letter is counted.
            return _sphereContext.DocLetterView
                .AsNoTracking()
                .Count(x => retIds.Contains(x.Id) && x.VersId == x.ActualVersionId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения списка неназначенных писем для пользователя {userUid}");
            return null;
        }
    }
}
