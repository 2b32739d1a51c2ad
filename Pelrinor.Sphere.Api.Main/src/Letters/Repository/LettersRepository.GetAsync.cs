/*
 * Provides two reads over letters: a total count and one page of letter views. Both build the same
 * query through the same filter chain: direction, dates, the caller's substitution scope, number,
 * BSO number and text. The count path runs the query unpaged and counts actual versions. The page
 * path applies limit and offset, resolves actual versions with the lazy-load arguments, then fills
 * in letter data for the user. Any exception in either path is logged and turned into a null
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public partial class LettersRepository
    {
        /// <summary>
        /// A null result means an error was logged, not that there are no letters, so callers must
        /// tell null apart from zero.
        /// </summary>
        public async Task<int?> GetCountAsync(DocLetterFilter filter, Guid userUid, CancellationToken ct)
        {
            try
            {
                //для фильтров
                var query = CreateLettersQuery();

                query = FilterBuilder.DirectionSearch(query, filter.Direction, filter.SearchOrders, filter.SearchDirectives);
                query = FilterBuilder.DateSearch(query, filter.Direction, filter.PeriodDates);
                var subs = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Letters, ct);
                // The user list comes from the substitution service for the caller and the letter
                // substitution type. Because && binds tighter than ||, the RoleTypeId == 1 check
                // applies only to the participant clause; a match on preparer or author is enough
                // by itself.
                query = query.Where(x => subs.Contains((Guid)x.docLetter.PreparerUserUid) || subs.Contains((Guid)x.docLetter.AuthorUid)
                || x.participant.RoleTypeId == 1 && subs.Contains((Guid)x.participant.EmployeeUid));
                query = FilterBuilder.NumberSearch(query, filter.LetterNum, filter.IsExactly);
                query = FilterBuilder.BSOSearch(query, filter.BSONum, filter.IsExactly);
                query = FilterBuilder.TextSearch(query, filter.FindText, filter.IsExactly);

                // All matching letters are counted: no paging here.
                var sequence = FilterBuilder.Execute(query);
                // The count is taken from the unpaged sequence against DocLetterView rather than
                // from the raw rows.
                var actualVersions = await FilterBuilder.GetActualVersionsForLettersCount(_sphereContext.DocLetterView, sequence, ct);

                return actualVersions;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка получения списка писем");
                return null;
            }
        }

        /// <summary>
        /// The filter steps repeat GetCountAsync's, so both methods must change together or the
        /// total and the pages will disagree.
        /// </summary>
        public async Task<IEnumerable<DocLetterView>> GetAsync(LazyLoadArgs args, DocLetterFilter filter, Guid userUid, CancellationToken ct)
        {
            try
            {
                //для фильтров
                var query = CreateLettersQueryLazy(args);
                query = FilterBuilder.DirectionSearch(query, filter.Direction, filter.SearchOrders, filter.SearchDirectives);
                query = FilterBuilder.DateSearch(query, filter.Direction, filter.PeriodDates);
                var subs = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Letters, ct);
                query = query.Where(x => subs.Contains((Guid)x.docLetter.PreparerUserUid) || subs.Contains((Guid)x.docLetter.AuthorUid)
                    || x.participant.RoleTypeId == 1 && subs.Contains((Guid)x.participant.EmployeeUid));
                query = FilterBuilder.NumberSearch(query, filter.LetterNum, filter.IsExactly);
                query = FilterBuilder.BSOSearch(query, filter.BSONum, filter.IsExactly);
                query = FilterBuilder.TextSearch(query, filter.FindText, filter.IsExactly);

                // Limit and Offset are applied after every filter, so a page holds only rows that
                // passed the filters.
                var sequence = FilterBuilder.Execute(query, filter.Limit, filter.Offset);
                var actualVersions = await FilterBuilder.GetActualVersionsForLetters(_sphereContext.DocLetterView, sequence, args, ct);

                // FillLetterData adds data for userUid to the letters of this page only.
                return await FillLetterData(actualVersions, ct, userUid);
            }
            catch (Exception e)
            {
                // On failure this returns null, not an empty sequence.
                _logger.LogError(e, "Ошибка получения списка писем");
                return null;
            }
        }
    }
}
