/*
 * Lists and counts letters whose current, ready version has an open execution-control action whose
 * responsible uid is in the list the substitution service returns for the user and control
 * substitution type. Both methods build the same query: they fetch that uid list, join the letter
 * view to version actions and apply the ready, open-control and optional period filters. The list
 * method pages the query, resolves actual versions and fills letter data, while the count method
 * only counts it. Any exception is logged and turned into null.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Pelrinor.Sphere.Api.Data.DataExtensions;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository;

/// <summary>
/// Репозиторий Letters
/// </summary>
public partial class LettersRepository
{
    //Получить список писем на контроле для указанного пользователя
    public async Task<IEnumerable<DocLetterView>?> GetControlledLettersAsync(DocLetterFilter filter, Guid userUid, CancellationToken ct)
    {
        try
        {
            // Awaited before the query is built because the query captures the list in Contains,
            // which EF Core translates into an IN test on the responsible uid.
            var withSubs = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Control, ct);

            // Period bounds compare calendar dates only, so when Start is set an action with no
            // DateBegin is dropped, and when End is set an action with no DateEnd is dropped.
            var baseLetters = _sphereContext.DocLetterView.AsNoTracking()
                .Join(_sphereContext.DocDocumentVersionAction.AsNoTracking(),
                    letter => letter.VersId,
                    action => action.DocumentVersionId,
                    (letter, action) => new { letter, action })
                .Where(t =>
                    t.letter.VersId == t.letter.ActualVersionId &&
                    t.letter.IsReady == true &&
                    t.action.ControlTypeId == (int)ControlTypes.ControlExecution &&
                    t.action.IsDone == false &&
                    (filter.PeriodDates.Start == null ||
                     (t.action.DateBegin != null && t.action.DateBegin.Value.Date >= filter.PeriodDates.Start.Value.Date)) &&
                    (filter.PeriodDates.End == null ||
                     (t.action.DateEnd != null && t.action.DateEnd.Value.Date <= filter.PeriodDates.End.Value.Date)) &&
                    (withSubs!.Contains(t.action.ResponsibleUid!.Value))) // фильтр по подстановкам
                .Select(t => t.letter);

            // Limit and Offset are applied to the still-unexecuted query.
            var paginatedLetters = FilterBuilder.Execute(baseLetters, filter.Limit, filter.Offset);

            // The unfiltered letter view is passed alongside the paged query so FilterBuilder can
            // resolve the letters that FillLetterData then formats.
            var letters = await FilterBuilder.GetActualVersionsForLetters(_sphereContext.DocLetterView, paginatedLetters, ct);

            var formattedLetters = await FillLetterData(letters, ct: ct, userUid: userUid);

            return formattedLetters;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения списка писем на контроле для пользователя {userUid}");
            // Callers get null instead of an exception and must treat it as failure.
            return null;
        }
    }

    //Получить общее количество писем на контроле для указанного пользователя
    public async Task<int?> GetControlledLettersTotalCountAsync(DocLetterFilter filter, Guid userUid,
        CancellationToken ct)
    {
        try
        {
            var withSubs = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Control, ct);

            // Must stay identical to the filter in GetControlledLettersAsync, or the total will
            // disagree with the pages it describes.
            var baseLetters = _sphereContext.DocLetterView.AsNoTracking()
                .Join(_sphereContext.DocDocumentVersionAction.AsNoTracking(),
                    letter => letter.VersId,
                    action => action.DocumentVersionId,
                    (letter, action) => new { letter, action })
                .Where(t =>
                    t.letter.VersId == t.letter.ActualVersionId &&
                    t.letter.IsReady == true &&
                    t.action.ControlTypeId == (int)ControlTypes.ControlExecution &&
                    t.action.IsDone == false &&
                    (filter.PeriodDates.Start == null ||
                     (t.action.DateBegin != null && t.action.DateBegin.Value.Date >= filter.PeriodDates.Start.Value.Date)) &&
                    (filter.PeriodDates.End == null ||
                     (t.action.DateEnd != null && t.action.DateEnd.Value.Date <= filter.PeriodDates.End.Value.Date)) &&
                    (withSubs!.Contains(t.action.ResponsibleUid!.Value))) // фильтр по подстановкам
                .Select(t => t.letter);

            // The count covers distinct letters, the same ids that are paged.
            return await FilterBuilder.Execute(baseLetters).CountAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения количества писем на контроле для пользователя {userUid}");
            // Null marks failure, distinct from a genuine count of zero.
            return null;
        }
    }
}
