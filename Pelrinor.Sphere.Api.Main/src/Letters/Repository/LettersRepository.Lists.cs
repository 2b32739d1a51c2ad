/*
 * Builds letter queries for three uses: a filtered letter list, a list of incoming letters for a
 * user, and a count of that same incoming set. Each method starts from CreateLettersQuery and
 * narrows it with filter extension methods. The lists then use Execute to page the query into
 * letter ids, GetActualVersionsForLetters to turn those ids into the actual versions, and
 * FillLetterData to enrich the results. All three methods catch any exception, log it and return
 * null, so null means failure, while an empty sequence or zero is a valid answer.
 */
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public partial class LettersRepository
    {
        /// <summary>
        /// Получить список писем с учетом фильтра
        /// </summary>
        /// <param name="userUid">Id пользователя, если задан, то возвращаются только письма из доменов, доступных пользователю.</param>
        /// <param name="filter">Фильтр</param>
        /// <param name="ct">Токен отмены задачи</param>
        /// <returns>Список писем</returns>
        public async Task<IEnumerable<DocLetterView>?> GetList(DocLetterFilter filter, CancellationToken ct, Guid? userUid = null)
        {
            try
            {
                var _query = CreateLettersQuery();

                if (userUid is Guid userUidValue)
                {
                    // The domains join comes before the Where below, which reads x.domainUid from
                    // the joined rows.
                    _query = _query.DomainsJoin(_sphereContext.AppObjectDomain);
                    var userDomains = await _domainsService.GetDomainsUidsForUser(userUidValue, SubstitutionTypes.LetterRead, ct);
                    // A null domain list ends the call with null, just as an error does, while an
                    // empty list keeps the call going and matches no letters.
                    if (userDomains == null)
                    {
                        return null;
                    }
                    _query = _query.Where(x => userDomains.Contains((Guid)x.domainUid));
                }

                // A numeric DocId skips every other criterion and paging, and gives the actual
                // version. Only the user's domain restriction still applies. A non-numeric DocId,
                // such as "A12", is ignored and the full filter runs.
                if (!string.IsNullOrEmpty(filter.DocId) && int.TryParse(filter.DocId, out var docId))
                {
                    // The row is kept only if its Id matches and it is the actual version.
                    // Otherwise an empty array still goes through FillLetterData, so the caller
                    // gets an empty sequence rather than null.
                    var docLetter = _query.Select(x => x.docLetter).FirstOrDefault(x => x.Id == docId && x.VersId == x.ActualVersionId);
                    return await FillLetterData((docLetter == null) ? Array.Empty<DocLetterView>() : new[] { docLetter }, ct, userUid: userUid);
                }

                // Guid.Empty means no project was chosen, so the project join is added only when
                // ProjectSearch has a project to filter on.
                if (filter.Project != Guid.Empty)
                    _query = _query.ProjectsJoin(_sphereContext.DocDocumentProject);

                // The tags join is added only when at least one tag is given.
                if (filter.Tags.Any())
                    _query = _query.TagsJoin(_sphereContext.AppObjectTag);

                // Every criterion is composed onto the same IQueryable, so all of them combine
                // before the paging step below.
                _query = _query
                            .ActivitySearch(filter.IsActive)
                            .TypesSearch(filter.Types, filter.Subtypes, filter.Kindes)
                            .ProjectSearch(filter.Project)
                            .DateSearch(filter.Direction, filter.PeriodDates)
                            .PartnerSearch(filter.Partner)
                            .PreparerSearch(filter.Preparer, filter.LetterPreparer)
                            .AuthorSearch(filter.AuthorPersonUid)
                            .NumberSearch(filter.LetterNum, filter.IsExactly)
                            .BSOSearch(filter.BSONum, filter.IsExactly)
                            .TextSearch(filter.FindText, filter.IsExactly)
                            .TagsSearch(filter.Tags);

                // Direction is tested as a bit flag, so sender and receiver criteria apply
                // whenever the Forward bit is set, even if other bits are set too.
                if ((filter.Direction & DocLetterDirection.Forward) > 0)
                {
                    _query = _query
                            .ParticipantSearch(ParticipantRoleType.Sender, filter.SenderOrgUnitUid, filter.SenderPersonUid, _sphereContext)
                            .ParticipantSearch(ParticipantRoleType.Receiver, filter.RecieverOrgUnitUid, filter.RecieverPersonUid, _sphereContext);
                }
                
                // This is an equality test: only a Direction of exactly Incoming with a sender
                // person set adds the sender criterion, and the receiver fields are ignored.
                if (filter.Direction == DocLetterDirection.Incoming && filter.SenderPersonUid != Guid.Empty)
                {
                    _query = _query
                        .ParticipantSearch(ParticipantRoleType.Sender, filter.SenderOrgUnitUid, filter.SenderPersonUid, _sphereContext);
                }

                // Limit and Offset are applied to the letter ids, before any version rows are
                // loaded.
                IQueryable<int?> s = _query!.Execute(filter.Limit, filter.Offset);

                IEnumerable<DocLetterView> _ = await _sphereContext.DocLetterView.GetActualVersionsForLetters(s, ct);
                IEnumerable<DocLetterView>? _list = await FillLetterData(_, ct, userUid);
                return _list;
            }
            catch (Exception _ex)
            {
                // The error is logged and null is returned, which callers cannot tell apart from
                // the null returned for a user without domains.
                _logger.LogError(_ex, $"Ошибка получения списка писем");
                return null;
            }
        }

        /// <summary>
        /// Список входящих писем
        /// </summary>
        /// <param name="filter">Фильтр</param>
        /// <param name="userUid">Id пользователя, возвращаются письма, где он или замещаемые им пользователи - подготовивший, автор или адресат</param>
        /// <param name="ct">Токен отмены задачи</param>
        /// <returns>Список входящих писем</returns>
        public async Task<IEnumerable<DocLetterView>?> GetListIncoming(DocLetterFilter filter, Guid userUid, CancellationToken ct)
        {
            try
            {
                var _query = CreateLettersQuery();
                // Unlike GetList, this method applies no domain restriction; access comes only
                // from the user list below.
                _query = _query.DirectionSearch(filter.Direction, filter.SearchOrders, filter.SearchDirectives);
                _query = _query.DateSearch(filter.Direction, filter.PeriodDates);

                // The list holds the user uids that the given user may read letters for, under the
                // LetterRead substitution type.
                var subs = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.LetterRead, ct);

                // && binds tighter than ||, so RoleTypeId == 1 limits only the participant branch.
                // A letter also matches whenever its preparer or author is in the list, whatever
                // the participant's role.
                _query = _query.Where(x => subs.Contains((Guid)x.docLetter.PreparerUserUid) || subs.Contains((Guid)x.docLetter.AuthorUid) || x.participant.RoleTypeId == 1 && subs.Contains((Guid)x.participant.EmployeeUid));
                _query = _query.NumberSearch(filter.LetterNum, filter.IsExactly).BSOSearch(filter.BSONum, filter.IsExactly).TextSearch(filter.FindText, filter.IsExactly);

                // Paging happens here, on letter ids, after every criterion has been applied.
                var _ = _query!.Execute(filter.Limit, filter.Offset);

                IEnumerable<DocLetterView> _list = await _sphereContext.DocLetterView.GetActualVersionsForLetters(_, ct);

                IEnumerable<DocLetterView>? _letters = await FillLetterData(_list, ct, userUid);
                return _letters;
            }
            catch (Exception _ex)
            {
                _logger.LogError(_ex, $"Ошибка получения списка писем");
                return null;
            }
        }

        /// <summary>
        /// Количество писем, ожидающих реакции
        /// </summary>
        /// <param name="filter">Фильтр</param>
        /// <param name="userUid">Id пользователя</param>
        /// <param name="ct">Токен отмены задачи</param>
        /// <returns>Кол-во писем, ожидающих реакции</returns>
        public async Task<int?> GetCountWaiterLetter(DocLetterFilter filter, Guid userUid, CancellationToken ct)
        {
            try
            {
                // These steps repeat GetListIncoming up to the paging step, so the count matches
                // that list's total; a change to one filter chain needs the same change here.
                var _query = CreateLettersQuery();

                _query = _query.DirectionSearch(filter.Direction, filter.SearchOrders, filter.SearchDirectives);
                _query = _query.DateSearch(filter.Direction, filter.PeriodDates);
                var subs = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.LetterRead, ct);
                _query = _query.Where(x => subs.Contains((Guid)x.docLetter.PreparerUserUid) || subs.Contains((Guid)x.docLetter.AuthorUid) || x.participant.RoleTypeId == 1 && subs.Contains((Guid)x.participant.EmployeeUid));
                _query = _query.NumberSearch(filter.LetterNum, filter.IsExactly).BSOSearch(filter.BSONum, filter.IsExactly).TextSearch(filter.FindText, filter.IsExactly);

                // The count is taken over all matching letters, without Limit and Offset.
                IQueryable<int?>? _ = _query.Execute();

                // The rows of the id query are counted, not the letters returned after
                // FillLetterData.
                return await _.CountAsync(ct);
            }
            catch (Exception _ex)
            {
                // On error this returns null, which stays distinct from a real count of zero.
                _logger.LogError(_ex, $"Ошибка получения списка писем");
                return null;
            }
        }
    }
}
