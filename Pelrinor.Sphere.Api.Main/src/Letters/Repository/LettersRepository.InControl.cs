/*
 * Selects letters whose actual, ready document versions carry an unfinished control action of
 * control type 1 assigned to one of the users the substitution service returns for this user,
 * optionally bounded by a date period. The query is paged by limit and offset, the lazy-load
 * arguments are applied when the actual versions are loaded, and FillLetterData enriches the
 * result; any exception is logged and null is returned.
 */
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;
using static Pelrinor.Sphere.Api.Data.DataExtensions.SubstitutionTypes;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository;

public partial class LettersRepository
{
    /// <summary>
    /// Загружает входящие письма, документы по которым находятся на контроле у пользователя
    /// </summary>
    public async Task<IEnumerable<DocLetterView>> GetInControlDocumentsAsync(
        Guid userUid,
        DocLetterFilter filter,
        LazyLoadArgs? args,
        CancellationToken ct
    ) {
        try {
            // Responsible users resolved for the Control substitution type; only actions whose
            // ResponsibleUid is in this list pass the query below.
            var withSubs = await _substitutionsService.GetForSubUsersList(userUid, Control, ct);
            
            // The period filters compare date parts only, so with Start at 14:00 an action
            // beginning that same day at 09:00 still passes, while an action with a null DateBegin
            // is dropped whenever Start is set.
            var versionsQuery = from letter in _sphereContext.DocLetterView.AsNoTracking()
                                join action in _sphereContext.DocDocumentVersionAction.AsNoTracking() on letter.VersId equals action.DocumentVersionId
                                where letter.VersId == letter.ActualVersionId
                                      && letter.IsReady == true
                                      && action.ControlTypeId == 1
                                      && action.IsDone == false
                                      && (
                                          filter.PeriodDates.Start == null
                                          || (
                                              action.DateBegin != null
                                              && action.DateBegin.Value.Date >= filter.PeriodDates.Start.Value.Date
                                          )
                                      )
                                      && (
                                          filter.PeriodDates.End == null
                                          || (
                                              action.DateEnd != null
                                              && action.DateEnd.Value.Date <= filter.PeriodDates.End.Value.Date
                                          )
                                      )
                                      && (
                                          withSubs.Contains((Guid)action.ResponsibleUid)
                                      )
                                select letter;

            // Lazy-load arguments (filters, sort, page) are applied once, to the actual versions below.
            var versionIds = FilterBuilder.Execute(versionsQuery, filter.Limit, filter.Offset);

            // The paged version ids feed this call, which reloads the letters from DocLetterView
            // and applies the lazy-load arguments.
            var versions = await FilterBuilder.GetActualVersionsForLetters(_sphereContext.DocLetterView, versionIds, args, ct);

            // The user id is passed on so the letter data is filled for this user.
            return await FillLetterData(versions, ct, userUid);
        } catch (Exception e) {
            _logger.LogError(
                e,
                $"Ошибка получения списка писем на контроле для пользователя {userUid}"
            );
            // Callers receive null rather than an exception and must check for it.
            return null;
        }
    }
}
