using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public partial class LettersRepository
    {
        /// <summary>
        /// Получить список писем с просроченными поручениями
        /// </summary>
        /// <param name="userUid">Идентификатор пользователя</param>
        /// <param name="directiveType">Вид поручения</param>
        /// <param name="onControl">Только письма на контроле</param>
        /// <param name="limit">Ограничить вывод</param>
        /// <param name="offset">Сдвинуть вывод на n записей</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>?> GetLettersWithOverdueTracks(
            Guid userUid, int? directiveType, bool? onControl, int limit, int offset,
            CancellationToken ct)
        {
            try
            {
                // Users whose viewing rights this user holds by substitution. An action is listed
                // only if its initiator is in this list.
                var withSubs = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Viewing, ct);

                // Only used when onControl is set: true matches control type 1 and false matches
                // 0. When onControl is null, the control filter is skipped.
                int controlType = onControl == true ? 1 : 0;

                // Keeps one row per letter-action pair, so a letter with several overdue actions
                // can appear more than once before paging. Only the current, ready version counts,
                // and an action is overdue when it is not done and its end date is today or
                // earlier.
                var lettersWithOverdueTracksQuery = _sphereContext.DocLetterView.AsNoTracking()
                    .Join(_sphereContext.DocDocumentVersionAction.AsNoTracking(),
                        letter => letter.VersId,
                        action => action.DocumentVersionId,
                        (letter, action) => new { letter, action })
                    .Where(h =>
                        // получить данные по актуальной версии письма
                        h.letter.VersId == h.letter.ActualVersionId
                        && h.letter.IsReady == true
                        // и еще параметры для поиска с закладки фильтры:
                        // только писмоа с указанием вида писма в Направлениях
                        && (directiveType == null || h.action.TrackTypeId == directiveType)
                        // только письма с контрольом
                        && (onControl == null || h.action.ControlTypeId == controlType)
                        // получить только действия не завершенные
                        && h.action.IsDone == false
                        && h.action.DateEnd != null
                        // просрочка считается по дате окончния исполнения
                        && h.action.DateEnd.Value.Date <= DateTime.Now.Date
                        && (withSubs.Contains(h.action.InitiatorUid.Value)))
                      .Select(h => h.letter);

                var paginatedLetters = FilterBuilder.Execute(lettersWithOverdueTracksQuery, limit, offset);
                // Paging is applied first, and the page is then mapped back to the actual letter
                // versions. So limit and offset count the joined rows, not the final letters.
                var actualVersions = await FilterBuilder.GetActualVersionsForLetters(_sphereContext.DocLetterView.AsNoTracking(), paginatedLetters, ct);
                var filledData = await FillLetterData(actualVersions, ct, userUid);

                return filledData;
            }
            catch (Exception e)
            {
                // Every failure, including cancellation, is logged and becomes null. Callers
                // cannot tell an error apart from a normal result.
                _logger.LogError(e, $"Ошибка получения списка писем с просроченными поручениями от пользователя {userUid}");
                return null;
            }
        }
    }
}
