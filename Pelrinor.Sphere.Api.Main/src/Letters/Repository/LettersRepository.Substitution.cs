/*
 * Builds a page of incoming letters that carry overdue, unfinished actions assigned to users the
 * caller substitutes for, then loads their full data. The substitution list is fetched first and
 * then used inside the database filter. The joined query goes with limit and offset to
 * FilterBuilder.Execute, its result is resolved to version ids, and FillLetterData builds the
 * returned views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository
{
    /// <summary>
    /// Репозиторий для работы с входящими письмами
    /// </summary>
    public partial class LettersRepository
    {
        /// <summary>
        /// Получение данных из Sphere.Data
        /// </summary>
        /// <param name="userUid">Id пользователя</param>
        /// <param name="ct">Токен отмены</param>
        /// <param name="limit">Лимит</param>
        /// <param name="offset">Смещение</param>
        /// <returns>Список ВХОДЯЩИХ писем с просроченными поручениями с учетом замещений</returns>
        public async Task<IEnumerable<DocLetterView>> GetListForSubstitution(
            Guid userUid,
            CancellationToken ct,
            int limit = 6,
            int offset = 0)
        {
            try
            {
                // Fetched before the query is built because the Where clause tests each action's
                // responsible user against this list through Contains.
                var withSubs = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Letters, ct);
                // An action qualifies when it is not done and its end date falls on or before
                // today's local date, so one due today is already included; the join yields one
                // letter row per qualifying action.
                var actualLetters = FilterBuilder.Execute(
                    _sphereContext.DocLetterView.AsNoTracking()
                        .Join(
                            _sphereContext.DocDocumentVersionAction.AsNoTracking(),
                            letter => letter.VersId,
                            action => action.DocumentVersionId,
                            (letter, action) => new { letter, action })
                        .Where(
                            pair => pair.letter.VersId == pair.letter.ActualVersionId && pair.letter.IsReady == (bool?)true && pair.action.IsDone == false && pair.action.DateEnd != null && pair.action.DateEnd.Value.Date <= DateTime.Now.Date && withSubs.Contains((Guid)pair.action.ResponsibleUid))
                        .Select(pair => pair.letter),
                    limit,
                    offset);

                var letterIds = await FilterBuilder.GetActualVersionsForLetters(_sphereContext.DocLetterView, actualLetters, ct);
                return await FillLetterData(letterIds, ct, userUid);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения списка писем с просроченными поручениями для пользователя {userUid}");
                // Any exception, cancellation included, is logged and becomes null rather than an
                // empty list.
                return null;
            }
        }
    }
}
