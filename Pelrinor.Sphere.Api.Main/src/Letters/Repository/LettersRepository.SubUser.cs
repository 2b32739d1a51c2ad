/*
 * Lists and counts letter views that have an open control action whose responsible user is in the
 * set of user ids returned by the substitutions service for the given user and the
 * MyCorrespondence substitution type. Both methods build the same deferred query: letter views
 * joined to version actions, narrowed to ready actual versions, control type 1, not-done actions
 * and the requested period, then passed through FilterLettersListByMyTasks and ApplyFilter. The
 * list method pages the result through FilterBuilder.Execute, while the count method hands it to
 * FilterBuilder.GetActualVersionsForLettersCount. Failures are logged rather than thrown.
 */
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository;

public partial class LettersRepository
{
    public async Task<IEnumerable<DocLetterView>> GetLettersListForSubUser(DocLetterFilter filter, Guid userUid,
        LazyLoadArgs? args = null,
        CancellationToken ct = default)
    {
        args = args ?? LazyLoadArgs.Empty;
        try
        {
            // The awaited id collection is used in the Contains test below, so only actions whose
            // responsible user is in it survive.
            var withSubs = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.MyCorrespondence,
                ct);
            var letters = _sphereContext.DocLetterView.AsNoTracking();
            var actions = _sphereContext.DocDocumentVersionAction.AsNoTracking();
            // The join yields one row per matching action, so a letter whose version has two open
            // actions appears twice before the later filters run.
            var joined = letters.Join(actions, letter => letter.VersId,
                action => action.DocumentVersionId,
                (letter, action) => new
                {
                    letter,
                    action
                });
            // Only the date part is compared, so an action beginning late in the day on the start
            // date still passes. A null bound drops that side of the check, but a set bound also
            // excludes actions whose matching date is null.
            var query = (from groupedLetterActions in joined
                where groupedLetterActions.letter.VersId ==
                      groupedLetterActions.letter.ActualVersionId &&
                      groupedLetterActions.letter.IsReady == true &&
                      groupedLetterActions.action.ControlTypeId == 1 &&
                      groupedLetterActions.action.IsDone == false &&
                      (filter.PeriodDates.Start == null
                       || (groupedLetterActions.action.DateBegin != null &&
                           groupedLetterActions.action.DateBegin.Value.Date >= filter.PeriodDates.Start.Value.Date)) &&
                      (filter.PeriodDates.End == null
                       || (groupedLetterActions.action.DateEnd != null &&
                           groupedLetterActions.action.DateEnd.Value.Date <= filter.PeriodDates.End.Value.Date)) &&
                      withSubs.Contains((Guid)groupedLetterActions.action.ResponsibleUid)
                select groupedLetterActions.letter).FilterLettersListByMyTasks(filter, _sphereContext.DocLetterView,
                actions);
            var queryWithFilter = query.ApplyFilter(filter);


            // Nothing has run against the database until here; Limit and Offset select the page.
            var lettersInList = await FilterBuilder.Execute(queryWithFilter, filter.Limit, filter.Offset);
            return lettersInList.ToList();
        }
        catch (Exception ex)
        {
            // On any failure the caller receives an empty list, the same result as when nothing
            // matches.
            _logger.LogError(ex, $"Ошибка получения списка писем на контроле для пользователя {userUid}");
            return Array.Empty<DocLetterView>();
        }
    }

    public async Task<int?> GetLettersListForSubUserCount(DocLetterFilter filter, Guid userUid,
        LazyLoadArgs? args = null, CancellationToken ct = default)
    {
        try
        {
            var withSubs = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.MyCorrespondence,
                ct);
            var letters = _sphereContext.DocLetterView.AsNoTracking();
            var actions = _sphereContext.DocDocumentVersionAction.AsNoTracking();
            var joined = letters.Join(actions, letter => letter.VersId,
                action => action.DocumentVersionId,
                (letter, action) => new
                {
                    letter,
                    action
                });
            // This query must stay identical to the one in GetLettersListForSubUser, or the count
            // will not match the pages that method returns.
            var query = (from groupedLetterActions in joined
                where groupedLetterActions.letter.VersId ==
                      groupedLetterActions.letter.ActualVersionId &&
                      groupedLetterActions.letter.IsReady == true &&
                      groupedLetterActions.action.ControlTypeId == 1 &&
                      groupedLetterActions.action.IsDone == false &&
                      (filter.PeriodDates.Start == null
                       || (groupedLetterActions.action.DateBegin != null &&
                           groupedLetterActions.action.DateBegin.Value.Date >= filter.PeriodDates.Start.Value.Date)) &&
                      (filter.PeriodDates.End == null
                       || (groupedLetterActions.action.DateEnd != null &&
                           groupedLetterActions.action.DateEnd.Value.Date <= filter.PeriodDates.End.Value.Date)) &&
                      withSubs.Contains((Guid)groupedLetterActions.action.ResponsibleUid)
                select groupedLetterActions.letter).FilterLettersListByMyTasks(filter, _sphereContext.DocLetterView,
                actions);
            var queryWithFilter = query.ApplyFilter(filter);


            // Counting uses the letter view set as well as the filtered query, not a plain Count
            // on the query.
            var count =
                await FilterBuilder.GetActualVersionsForLettersCount(_sphereContext.DocLetterView, queryWithFilter, ct);
            return count;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения списка писем на контроле для пользователя {userUid}");
            // For int? this is null, which lets callers tell a failure apart from a real count of
            // zero.
            return default;
        }
    } 
}
