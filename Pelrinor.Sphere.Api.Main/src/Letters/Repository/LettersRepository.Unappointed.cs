/*
 * Builds a page of review letters for a user from the substitution lists of the LetterReview type.
 * First the ids of letters whose open actions are assigned to each listed user are gathered. Then
 * any whose action was started by a user on that user's own substitution list are dropped. The
 * remaining letters are read once more in their actual version, paged by the lazy args, and passed
 * through FillLetterData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository;

using Data.DataExtensions;
using Data.Extensions;
using Data.Models;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Репозиторий писем
/// </summary>
public partial class LettersRepository
{
    /// <summary>
    /// Неназначенные письма
    /// </summary>
    public async Task<IEnumerable<DocLetterView>> GetUnappointedLetters(LazyLoadArgs args, DocFilter filter, Guid userUid, CancellationToken ct)
    {
        // Any failure in the queries or in the substitutions service is logged and turned into a
        // null result rather than thrown.
        try
        {
            // Each Guid returned here is used below as the responsible user of an action; with an
            // empty list the loop is skipped and an empty id set reaches the final query.
            var substitutions = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.LetterReview, ct);
            var docIdsWhereUserResponsible = new List<int?>();
            var withSubs = new List<Guid>();

            // One database query and one service call run per listed user, one after another.
            foreach (var uid in substitutions)
            {
                // Keeps only actions that are neither done nor ready on ready letters in their
                // actual version. Both period bounds are optional, inclusive and compared by date
                // only: with a start of 5 March, an action beginning on 5 March at 18:00 passes.
                // An action with no DateBegin is dropped whenever a start is set.
                var resolutions = await _sphereContext.DocLetterView.AsNoTracking()
                                                .Join(_sphereContext.DocDocumentVersionAction.AsNoTracking(),
                                                      letter => letter.VersId,
                                                      action => action.DocumentVersionId,
                                                      (letter, action) => new
                                                      {
                                                          letter,
                                                          action
                                                      })
                                                .Where(x =>
                                                           x.letter.VersId == x.letter.ActualVersionId
                                                           && x.letter.IsReady == true
                                                           && x.action.IsDone == false
                                                           && x.action.IsReady == false
                                                           && (filter.PeriodDates.Start == default
                                                               || (x.action.DateBegin != default
                                                                   && x.action.DateBegin.Value.Date >= filter.PeriodDates.Start.Value.Date))
                                                           && (filter.PeriodDates.End == default
                                                               || (x.action.DateEnd != default
                                                                   && x.action.DateEnd.Value.Date <= filter.PeriodDates.End.Value.Date))
                                                           && x.action.ResponsibleUid == uid)
                                                .Select(x => x.letter)
                                                .Execute()
                                                .ToArrayAsync(ct);

                // The same id can be added more than once, once per matching action or listed
                // user.
                docIdsWhereUserResponsible.AddRange(resolutions);

                // Collects the substitution lists of the listed users, used below to recognise
                // letters whose action they initiated.
                withSubs.AddRange(await _substitutionsService.GetForSubUsersList(uid, SubstitutionTypes.LetterReview, ct));
            }
            // Matches the gathered ids against every action of the letter's version, not only the
            // open actions found above.
            var wit = _sphereContext.DocLetterView.AsNoTracking()
                                            .Join(_sphereContext.DocDocumentVersionAction.AsNoTracking(),
                                                  letter => letter.VersId,
                                                  action => action.DocumentVersionId,
                                                  (letter, action) => new
                                                  {
                                                      letter,
                                                      action
                                                  })
                                            .Where(x => docIdsWhereUserResponsible.Contains(x.letter.Id)
                                                        && withSubs.Contains((Guid)x.action.InitiatorUid))
                                            .Select(x => x.letter);

            var ret = await wit.Execute().ToArrayAsync(ct);
            // Except also removes repeats: gathered [3, 3, 7, 9] minus [7] gives {3, 9}.
            var retIds = docIdsWhereUserResponsible.Except(ret);
            // Read again without the action join, so each letter comes back once instead of once
            // per action, and only in its actual version; the lazy args page this result only.
            var servedLetters = await _sphereContext.DocLetterView.AsNoTracking()
                    .Where(x => retIds.Contains(x.Id)
                                && x.VersId == x.ActualVersionId).HandleLazyArgs(args).ToArrayAsync(ct);
            
            // The requesting user's id is passed on so the filled data is built for that user.
            var result = await FillLetterData(servedLetters, ct, userUid);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения списка неназначенных писем для пользователя {userUid}");
            // Callers get null here, which differs from the empty collection returned when nothing
            // matches.
            return null;
        }
    }
}
