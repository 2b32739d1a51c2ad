/*
 * Builds a filtered letter query, then returns the matching letters' actual versions after passing
 * them through FillLetterData. The query starts from CreateLettersQuery and may be limited to the
 * user's domains. It then either stops early on a numeric document id or runs through a fixed
 * chain of search steps. When both sender and receiver criteria are set, two participant queries
 * are run separately and intersected, and paging is applied afterwards. Otherwise one query is run
 * with the filter's limit and offset. Exceptions are logged and turned into null.
 */
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository
{
    /// <summary>
    /// Репозиторий для работы с письмами
    /// </summary>
    public partial class LettersRepository
    {
        /// <summary>
        /// Возвращает письма согласно фильтру
        /// </summary>
        /// <param name="userUid">Идентификатор пользователя</param>
        /// <param name="filter">Фильтр</param>
        /// <param name="ct">Токен отмены операции</param>
        /// <returns>Список писем</returns>
        public async Task<IEnumerable<DocLetterView>?> GetLetters(Guid? userUid, DocLetterFilter filter, CancellationToken ct = default)
        {
            try
            {
                var fAggregator = CreateLettersQuery();

                if (userUid != null)
                {
                    // The domain join has to come before the Where below, because that Where reads
                    // domainUid from the joined rows.
                    fAggregator = fAggregator.DomainsJoin(_sphereContext.AppObjectDomain);

                    var userDomains =
                        await _domainsService.GetDomainsUidsForUser(userUid.Value, SubstitutionTypes.OnlyAsDelegate, ct);
                    
                    // A null domain list gives the same null result as an error, not an empty
                    // list.
                    if (userDomains == null)
                        return null;
                    
                    // Domain filtering applies only when userUid is given; with no user, no domain
                    // restriction is added.
                    fAggregator = fAggregator.Where(x => userDomains.Contains((Guid)x.domainUid));
                }

                //Если номер есть, то сразу его возвращаем
                if (!string.IsNullOrEmpty(filter.DocId) && int.TryParse(filter.DocId, out var docId))
                {
                    // The id lookup ignores every other filter field and matches only the row
                    // whose VersId equals ActualVersionId, so DocId "42" yields at most one
                    // letter. A DocId that does not parse as an int falls through to the full
                    // search.
                    var letter = fAggregator.Select(x => x.docLetter).FirstOrDefault(x => x.Id == docId && x.VersId == x.ActualVersionId);
                    return await FillLetterData(letter == null ? Array.Empty<DocLetterView>() : new[] { letter }, ct, userUid);
                }

                //Делаем join-ы по нужным нам таблицам (кроме BSO)
                if (filter.Project != Guid.Empty) fAggregator = fAggregator.ProjectsJoin(_sphereContext.DocDocumentProject);
                // Joins are added only when their filter is set, and before the search steps that
                // may read the joined rows.
                if (filter.Tags.Any()) fAggregator = fAggregator.TagsJoin(_sphereContext.AppObjectTag);
                
                fAggregator = fAggregator.ActivitySearch(filter.IsActive);
                fAggregator = fAggregator.ProjectSearch(filter.Project);
                fAggregator = fAggregator.DirectionSearch(filter.Direction, filter.SearchOrders, filter.SearchDirectives);
                fAggregator = fAggregator.DateSearch(filter.Direction, filter.PeriodDates);
                fAggregator = fAggregator.PartnerSearch(filter.Partner);
                fAggregator = fAggregator.PreparerSearch(filter.Preparer, filter.LetterPreparer);
                fAggregator = fAggregator.AuthorSearch(filter.AuthorPersonUid);
                fAggregator = fAggregator.NumberSearch(filter.LetterNum, filter.IsExactly);
                fAggregator = fAggregator.BSOSearch(filter.BSONum, filter.IsExactly);
                fAggregator = fAggregator.TextSearch(filter.FindText, filter.IsExactly);
                fAggregator = fAggregator.TagsSearch(filter.Tags);
                
                //Вхлдящие и исходящие письма
                if ((filter.Direction & DocLetterDirection.IncomingOutgoing) > 0)
                {
                    // A sender or receiver value counts as set only when it is neither null nor
                    // Guid.Empty.
                    var isPersonFilter = filter.SenderOrgUnitUid != null && filter.SenderOrgUnitUid != Guid.Empty
                                         || filter.SenderPersonUid != null && filter.SenderPersonUid != Guid.Empty;
                    
                    var isOuFilter = filter.RecieverOrgUnitUid != null && filter.RecieverOrgUnitUid != Guid.Empty
                                     || filter.RecieverPersonUid != null && filter.RecieverPersonUid != Guid.Empty;
                    
                    //Если и там и там что-то определено, то нужно делать join-ы для отправителя и получателя вложенных запросов для RoleType отправителя и получателя
                    if (isPersonFilter && isOuFilter)
                    {
                        // Both participant queries branch from the same aggregator, so each keeps
                        // every filter applied so far.
                        var senderQuery = fAggregator.ParticipantSearch(ParticipantRoleType.Sender,
                            filter.SenderOrgUnitUid,
                            filter.SenderPersonUid, _sphereContext);
                        
                        var recieverQuery = fAggregator.ParticipantSearch(ParticipantRoleType.Reciever,
                            filter.RecieverOrgUnitUid,
                            filter.RecieverPersonUid, _sphereContext);
                        
                        // Paging is applied after the intersection rather than inside each query,
                        // so pages come from the letters common to both.
                        var sqlSender = senderQuery.Execute(0, 0);
                        var sqlReciever = recieverQuery.Execute(0, 0);
                        var sqlCommon = sqlSender.Intersect(sqlReciever);
                        
                        if (filter.Limit > 0)
                        {
                            // With Limit 20 and Offset 40, rows 41–60 of the intersection are
                            // taken. With Limit 0, no paging is applied and Offset is ignored.
                            sqlCommon = filter.Offset > 0
                                ? sqlCommon.Skip(filter.Offset).Take(filter.Limit)
                                : sqlCommon.Take(filter.Limit);
                        }

                        return await FillLetterData(
                            await _sphereContext.DocLetterView.GetActualVersionsForLetters(sqlCommon, ct), ct, userUid);
                    }
                    
                    //иначе только если 1 вариант из 2х то только в одно место фильтруем
                    if (isPersonFilter)
                    {
                        // Reached only when at most one side is set; if neither is set, no
                        // participant filter is added.
                        fAggregator = fAggregator.ParticipantSearch(ParticipantRoleType.Sender,
                            filter.SenderOrgUnitUid,
                            filter.SenderPersonUid, _sphereContext);
                    }
                    else if (isOuFilter)
                    {
                        fAggregator = fAggregator.ParticipantSearch(ParticipantRoleType.Reciever,
                            filter.RecieverOrgUnitUid,
                            filter.RecieverPersonUid, _sphereContext);
                    }
                }
                
                // In this path paging is passed into Execute, unlike the intersection path above.
                var sql = fAggregator.Execute(filter.Limit, filter.Offset);
                return await FillLetterData(
                    await _sphereContext.DocLetterView.AsNoTracking().GetActualVersionsForLetters(sql, ct), ct, userUid);
            }
            catch (Exception ex)
            {
                // Every exception, including one from cancellation through ct, is logged here and
                // the caller receives null.
                _logger.LogError(ex, "Ошибка получения списка писем");
                return null;
            }
        }
    }
}
