/*
 * Returns the ready, current-version letters that have open actions assigned to any of the UIDs
 * the substitutions service returns for the user. Letters that also have an action initiated by
 * someone in the substitution list of those responsible UIDs are left out. Letter ids and
 * initiator UIDs are first gathered per UID into in-memory lists, and these lists then drive two
 * further queries. The remaining ids are loaded and passed to FillLetterData, and any failure is
 * logged and reported as null.
 */
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

// ReSharper disable StringLiteralTypo
#pragma warning disable CS8604 // Possible null reference argument.

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository;

[SphereService(ServiceLifetime.Scoped)]
public partial class LettersRepository
{
    #region Get not assignment letters

    /// <summary>
    /// Получить список неназначенных писем
    /// </summary>
    /// <param name="userUid">UID пользователя</param>
    /// <param name="filter">Фильтр списка</param>
    /// <returns>Список неназначенных писем</returns>
    public async Task<IEnumerable<DocLetterView>?> GetNotAssignment(Guid userUid, DocFilter filter,
        CancellationToken ct)
    {
        try
        {
            //писем, где пользователь указан ответственным
            var docIdsWhereUserResponsible = new List<int?>();
            // For every responsible UID, collects the UIDs the substitutions service returns for
            // it; a letter with any action initiated by one of these is dropped later.
            var withSubs = new List<Guid>();
            //uid для которого делаем выборку
            var usrUids = (await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Letters, ct)) ?? [];
            // A null result from the substitutions service becomes an empty list, so no letters
            // are collected and FillLetterData receives an empty array.
            foreach (var uid in usrUids)
            {
                // An unset period bound (default, i.e. null) disables that side of the filter;
                // when it is set, only the date part is compared, and an action with no begin or
                // end date fails that check.
                var toListLetterWithActions = _sphereContext.DocLetterView.AsNoTracking()
                    .Join(_sphereContext.DocDocumentVersionAction.AsNoTracking(),
                    letter => letter.VersId,
                    action => action.DocumentVersionId,
                    (letter, action) => new { letter, action })
                    .Where(@t => @t.letter.VersId == @t.letter.ActualVersionId && @t.letter.IsReady == true &&
                                @t.action.IsDone == false &&
                                @t.action.IsReady == false &&
                                (filter.PeriodDates.Start == default ||
                                @t.action.DateBegin != null &&
                                @t.action.DateBegin.Value.Date >= filter.PeriodDates.Start!.Value.Date) &&
                                (filter.PeriodDates.End == default ||
                                @t.action.DateEnd != null &&
                                @t.action.DateEnd.Value.Date <= filter.PeriodDates.End!.Value.Date) &&
                                @t.action.ResponsibleUid == uid)
                    .Select(@t => @t.letter);
                // A letter with several matching open actions adds its id more than once; Except
                // later yields distinct values, so the duplicates do not repeat in the result.
                docIdsWhereUserResponsible.AddRange(await FilterBuilder.Execute(toListLetterWithActions)
                    .ToArrayAsync(ct));
                withSubs.AddRange(await _substitutionsService.GetForSubUsersList(uid, SubstitutionTypes.Letters, ct) ?? []);
            }

            var toListLetter = _sphereContext.DocLetterView.AsNoTracking()
                .Join(_sphereContext.DocDocumentVersionAction.AsNoTracking(),
                    letter => letter.VersId,
                    action => action.DocumentVersionId,
                    (letter, action) => new { letter, action })
                .Where(@t => docIdsWhereUserResponsible.Contains(@t.letter.Id) && withSubs.Contains((Guid)@t.action.InitiatorUid))
                .Select(@t => @t.letter);
            // Keeps distinct collected ids that are absent from the excluded set, e.g. collected
            // [5, 7, 7] and excluded [7] gives [5].
            var retIds = docIdsWhereUserResponsible.Except(await FilterBuilder.Execute(toListLetter).ToArrayAsync(ct));
            // Runs synchronously inside the async method and keeps only rows whose version is the
            // actual one.
            var docs = _sphereContext.DocLetterView.AsNoTracking().Where(x => retIds.Contains(x.Id) && x.VersId == x.ActualVersionId).ToArray();
            var toRetVal = await FillLetterData(docs, ct, userUid);
            return toRetVal;
        }
        catch (Exception ex)
        {
            // Any exception, cancellation through ct included, is caught here, so callers get null
            // instead of an exception and must handle it.
            _logger.LogError(ex, $"Ошибка получения списка неназначенных писем для пользователя {userUid}");
            return null;
        }
    }
    #endregion
}
