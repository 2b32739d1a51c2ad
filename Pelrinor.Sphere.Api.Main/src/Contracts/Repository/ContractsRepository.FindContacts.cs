/*
 * Searches contract documents by a filter. It builds one EF Core query over current contract
 * versions in DocContractView and narrows it step by step, adding joins only when a filter needs
 * them, then pages the query and loads the matching rows. Each step wraps rows in
 * ContractFilterAggregator, which carries the contract with any joined contractor, customer,
 * nomenclature, domain, project and tag values, so later filters can test joined columns. Three
 * local flags record which joins exist, so filters needing the same view share one join. The
 * loaded contracts go through FillContractData before they are returned.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.Contracts.Repository;

/// <summary> Репозиторий с функциями для получения договоров </summary>
public partial class ContractsRepository
{
    /// <summary> Найти договора по фильтру </summary>
    /// <param name="filter">Фильтр</param>
    /// <param name="args">Аргументы подгрузки</param>
    /// <param name="userUid">Uid пользователя берем доступные домены для поиска</param>
    /// <returns>Договора</returns>
    public async Task<IEnumerable<DocContractView>?> FindContacts(DocContractFilter filter, LazyLoadArgs args, CancellationToken ct, Guid? userUid = null)
    {
        // Any exception while building or running the queries is logged in the catch below and
        // becomes a null result. Callers therefore get null both for a failure and for a user
        // whose domains could not be resolved.
        try
        {
            // These flags are shared by the party, contract-number, free-text and OKPD blocks.
            // Each block joins a view only while its flag is still false, so when several of those
            // filters are set, the contractor, customer and nomenclature views are each joined at
            // most once.
            bool joinCustomerTable = false;
            bool joinContractorTable = false;
            bool joinContractTable = false;

            // The base set keeps only rows whose version is the contract's actual version and
            // excludes state 16. AsNoTracking stops the context from tracking the rows. Every
            // later step adds to this IQueryable, so no SQL runs until a materializing call.
            IQueryable<ContractFilterAggregator> query =
                _sphereContext.DocContractView
                .AsNoTracking()
                .Where(docContract => docContract.VersId == docContract.ActualVersionId && docContract.StateId != 16)
                .Select(docContract => new ContractFilterAggregator
                {
                    docContract = docContract,
                });

            //Если пользователь не админ идет фильтрация по доменам к которым привязан пользователь
            if (userUid != null)
            {
                var _query = (query);
                // The domain join is added only when a user uid is given. For a null userUid the
                // query is not limited by domain at all.
                query = _query.DomainsJoin(_sphereContext.AppObjectDomain);
                // Domains are taken for the Documents substitution type. A null list ends the
                // search with a null result before the contract query is executed.
                var userDomains = await _domainsService.GetDomainsUidsForUser(userUid!.Value, SubstitutionTypes.Documents, ct);
                if (userDomains == null)
                    return null;
                // A row is kept only when its joined domain uid is in the user's list. The list is
                // a local collection, so Contains is translated into an SQL membership test on its
                // values.
                query = query.Where(x => userDomains.Contains(x.domainUid!.Value));
            }

            //запрос по номеру
            if (!string.IsNullOrEmpty(filter.DocId))
                if (int.TryParse(filter.DocId, out var docId))
                {
                    // A DocId that parses as an integer skips every filter below, leaving only the
                    // base conditions and, for a user, the domain restriction. A DocId that is not
                    // a number is ignored, and the search goes on with the other filters.
                    IQueryable<DocContractView?> doc = query.Select(x => x.docContract);
                    DocContractView? contract = await doc.Where(x => x.Id == docId && x.VersId == x.ActualVersionId).FirstOrDefaultAsync(ct);
                    contract = await FillContractData(contract, ct, userUid);
                    // FillContractData may return null, so the check follows it. The result here
                    // is one contract or an empty array, not null.
                    return contract != null ? new[] { contract } : Array.Empty<DocContractView>();
                }

            //фильтр по проекту
            if (filter.Project != Guid.Empty)
            {
                // Both project extensions run only for a non-empty project Guid. Guid.Empty marks
                // the filter as unset, as it does for the other Guid filters below.
                query = query.ProjectsJoin(_sphereContext.DocDocumentProject);
                query = query.ProjectSearch(filter.Project);
            }

            //фильтр по закупке
            if (filter.PurchasePunkt > 0)
                query = query.Where(x => x.docContract.ZakupEPId == filter.PurchasePunkt);

            //фильтр по периоду
            switch (filter.Period)
            {
                // Each period keeps rows whose version begin date, cut to the day, is on or after
                // a cutoff taken from the server's local clock. No upper bound is applied, so
                // later dates also pass. For example, at any hour of day 10 the ДЕНЬ_7 cutoff is
                // the start of day 3, and a contract beginning on day 3 is kept.
                case FilterPeriod.СЕГОДНЯ:
                    DateTime today = DateTime.Now.Date;
                    query = query.Where(x => x.docContract.VersDateBegin != null && x.docContract.VersDateBegin.Value.Date >= today);
                    break;

                case FilterPeriod.ВЧЕРА:
                    DateTime yesterday = DateTime.Now.AddDays(-1).Date;
                    query = query.Where(x => x.docContract.VersDateBegin != null && x.docContract.VersDateBegin.Value.Date >= yesterday);
                    break;

                case FilterPeriod.ДЕНЬ_7:
                    DateTime week = DateTime.Now.AddDays(-7).Date;
                    query = query.Where(x => x.docContract.VersDateBegin != null && x.docContract.VersDateBegin.Value.Date >= week);
                    break;

                case FilterPeriod.ДЕНЬ_30:
                    // AddMonths keeps the calendar day and clamps it to the previous month's
                    // length. So on day 31, when the previous month has 30 days, the cutoff is day
                    // 30 of that month, not a fixed count of days back.
                    DateTime month = DateTime.Now.AddMonths(-1).Date;
                    query = query.Where(x => x.docContract.VersDateBegin != null && x.docContract.VersDateBegin.Value.Date >= month);
                    break;

                // Any other Period value adds no date condition.
                default:
                    break;
            }

            //фильтр по периоду дат создания
            if (filter.PeriodDates.Start != null || filter.PeriodDates.End != null)
            {
                // Either bound may be missing, and a null Start or End drops that side. Both
                // bounds compare dates only, so End includes its whole day. Once any bound is set,
                // contracts with a null creation date are excluded.
                query = query.Where(x => (filter.PeriodDates.Start == null
                    || x.docContract.DateCreate != null && x.docContract.DateCreate.Value.Date >= filter.PeriodDates.Start.Value.Date)
                    && (filter.PeriodDates.End == null
                    || x.docContract.DateCreate != null && x.docContract.DateCreate.Value.Date <= filter.PeriodDates.End.Value.Date));
            }

            //фильтр по контрагенту
            if (filter.PartyGuid != Guid.Empty)
            {
                if (!joinContractorTable)
                {
                    // This left join via DefaultIfEmpty keeps contracts with no matching
                    // contractor row, leaving contractor null, so the OR below can still match on
                    // the customer side.
                    query = from _query in query
                            join contractor in _sphereContext.DocContractPartyView.AsNoTracking()
                            on _query.docContract.ContractorUid equals contractor.Uid into contractors
                            from contractor in contractors.DefaultIfEmpty()
                            select new ContractFilterAggregator
                            {
                                // Every aggregator field is copied forward. Leaving one out would
                                // drop the domain, project or other join results gathered by
                                // earlier steps.
                                docContract = _query.docContract,
                                contractor = contractor,
                                customer = _query.customer,
                                nomenclature = _query.nomenclature,
                                domainUid = _query.domainUid,
                                projUid = _query.projUid,
                                tagUid = _query.tagUid
                            };
                    joinContractorTable = true;
                }
                if (!joinCustomerTable)
                {
                    // The customer join mirrors the contractor one on CustomerUid. It reads
                    // contractor from the previous step so both parties survive.
                    query = from _query in query
                            join customer in _sphereContext.DocContractPartyView.AsNoTracking()
                            on _query.docContract.CustomerUid equals customer.Uid into customers
                            from customer in customers.DefaultIfEmpty()
                            select new ContractFilterAggregator
                            {
                                docContract = _query.docContract,
                                contractor = _query.contractor,
                                customer = customer,
                                nomenclature = _query.nomenclature,
                                domainUid = _query.domainUid,
                                projUid = _query.projUid,
                                tagUid = _query.tagUid
                            };
                    joinCustomerTable = true;
                }
                // A contract matches when either party's organization equals PartyGuid. A missing
                // party row makes its side of the OR false in SQL.
                query = query.Where(x => x.customer.OrgUid == filter.PartyGuid || x.contractor.OrgUid == filter.PartyGuid);
            }

            // This matches a contract where the given employee is either the responsible person or
            // the author.
            if (filter.ResponsibleEmployeeGuid != Guid.Empty)
                query = query.Where(x => x.docContract.ResponsibleEmployeeUid == filter.ResponsibleEmployeeGuid || x.docContract.AuthorUid == filter.ResponsibleEmployeeGuid);

            //Запрос по номеру контракта 
            if (!string.IsNullOrEmpty(filter.ContractNumber))
            {
                // These are the same two left joins as in the party filter. The flags keep them
                // from being added a second time when both filters are set.
                if (!joinContractorTable)
                {
                    query = from _query in query
                            join contractor in _sphereContext.DocContractPartyView.AsNoTracking()
                            on _query.docContract.ContractorUid equals contractor.Uid into contractors
                            from contractor in contractors.DefaultIfEmpty()
                            select new ContractFilterAggregator
                            {
                                docContract = _query.docContract,
                                contractor = contractor,
                                customer = _query.customer,
                                nomenclature = _query.nomenclature,
                                domainUid = _query.domainUid,
                                projUid = _query.projUid,
                                tagUid = _query.tagUid
                            };
                    joinContractorTable = true;
                }
                if (!joinCustomerTable)
                {
                    query = from _query in query
                            join customer in _sphereContext.DocContractPartyView.AsNoTracking()
                            on _query.docContract.CustomerUid equals customer.Uid into customers
                            from customer in customers.DefaultIfEmpty()
                            select new ContractFilterAggregator
                            {
                                docContract = _query.docContract,
                                contractor = _query.contractor,
                                customer = customer,
                                nomenclature = _query.nomenclature,
                                domainUid = _query.domainUid,
                                projUid = _query.projUid,
                                tagUid = _query.tagUid
                            };
                    joinCustomerTable = true;
                }
                // IsExactly switches between equality and a case-insensitive substring match. In
                // both modes the number is searched on the contract and on both party views.
                if (filter.IsExactly)
                {
                    query = query.Where(x => x.docContract.ContractNumber == filter.ContractNumber || x.customer.ContractNumber == filter.ContractNumber || x.contractor.ContractNumber == filter.ContractNumber);
                }
                else
                {
                    // EF.Functions.ILike is the PostgreSQL provider's case-insensitive LIKE.
                    // Wrapping the input as %value% makes it a substring search, so 12 matches
                    // both A-12 and 120.
                    query = query.Where(x => EF.Functions.ILike(x.docContract.ContractNumber!, string.Format("%{0}%", filter.ContractNumber))
                        || EF.Functions.ILike(x.customer.ContractNumber!, string.Format("%{0}%", filter.ContractNumber))
                        || EF.Functions.ILike(x.contractor.ContractNumber!, string.Format("%{0}%", filter.ContractNumber)));
                }
            }

            //фильтр по тексту
            if (!string.IsNullOrEmpty(filter.FindText))
            {
                if (filter.IsExactly)
                {
                    // Exact text search compares whole values of the name, comment and version
                    // comment. No nomenclature join is used in this mode.
                    query = query.Where(x => x.docContract.Name == filter.FindText || x.docContract.Comment == filter.FindText || x.docContract.VersComment == filter.FindText);
                }
                else
                {
                    // Nomenclature names are searched only when a purchase point is also set, the
                    // only case in which this block joins the nomenclature view.
                    if (filter.PurchasePunkt > 0)
                    {
                        if (!joinContractTable)
                        {
                            // This is an inner join on the version uid. Contracts without
                            // nomenclature rows are dropped, and a contract with several
                            // nomenclature rows appears once per row in the query passed to
                            // Execute.
                            query = query.Join(_sphereContext.DocContractNomenclatureView.AsNoTracking(),
                        x => x.docContract.VersUid,
                        nomenclature => nomenclature.ContractUid,
                        (aggr, nomenclature) => new ContractFilterAggregator
                        {
                            docContract = aggr.docContract,
                            contractor = aggr.contractor,
                            customer = aggr.customer,
                            nomenclature = nomenclature,
                            domainUid = aggr.domainUid,
                            projUid = aggr.projUid,
                            tagUid = aggr.tagUid
                        });
                            joinContractTable = true;
                        }

                        query = query.Where(x => EF.Functions.ILike(x.nomenclature!.Name!, string.Format("%{0}%", filter.FindText))
                            || EF.Functions.ILike(x.docContract.Name!, string.Format("%{0}%", filter.FindText))
                            || EF.Functions.ILike(x.docContract.Comment!, string.Format("%{0}%", filter.FindText))
                            || EF.Functions.ILike(x.docContract.VersComment!, string.Format("%{0}%", filter.FindText)));
                    }
                    else
                    {
                        query = query.Where(x => EF.Functions.ILike(x.docContract.Name!, string.Format("%{0}%", filter.FindText))
                            || EF.Functions.ILike(x.docContract.Comment!, string.Format("%{0}%", filter.FindText))
                            || EF.Functions.ILike(x.docContract.VersComment!, string.Format("%{0}%", filter.FindText)));
                    }
                }
            }

            // StatusId is compared with the StateId column, while the list below is compared with
            // the StatusId column. A value of zero or less turns this filter off.
            if (filter.StatusId > 0)
                query = query.Where(x => x.docContract.StateId == filter.StatusId);

            // A null or empty list turns this filter off. Rows with a null StatusId never match
            // it.
            if (filter.StatusIdList != null && filter.StatusIdList.Any())
                query = query.Where(x => x.docContract.StatusId != null && filter.StatusIdList.Contains(x.docContract.StatusId.Value));

            // DateTime.MinValue marks an unset bound. The begin bound is compared as given, time
            // part included, with the report period's date. The end bound is cut to the day, so
            // the whole end day is included.
            if (filter.BeginPeriod != DateTime.MinValue)
                query = query.Where(x => x.docContract.ReportPeriod != null && x.docContract.ReportPeriod.Value.Date >= filter.BeginPeriod);

            if (filter.EndPeriod != DateTime.MinValue)
            {
                query = query.Where(x => x.docContract.ReportPeriod != null && x.docContract.ReportPeriod.Value.Date <= filter.EndPeriod.Date);
            }

            //фильтр по подразделению
            if (filter.OrgUnit != Guid.Empty)
                query = query.Where(x => x.docContract.OrgUnitUid == filter.OrgUnit);

            //фильтр по коду номенклатуры
            if (filter.PurchasePunkt > 0 && !string.IsNullOrEmpty(filter.OkpdCode))
            {
                // OKPD filtering needs the nomenclature join and reuses it if the text search
                // already added it. The pattern has only a trailing %, making it a
                // case-insensitive prefix match: 26 matches 26.20 but not 11.26.
                if (!joinContractTable)
                {
                    query = query.Join(_sphereContext.DocContractNomenclatureView.AsNoTracking(),
                x => x.docContract.VersUid,
                nomenclature => nomenclature.ContractUid,
                (aggr, nomenclature) => new ContractFilterAggregator
                {
                    docContract = aggr.docContract,
                    contractor = aggr.contractor,
                    customer = aggr.customer,
                    nomenclature = nomenclature,
                    domainUid = aggr.domainUid,
                    projUid = aggr.projUid,
                    tagUid = aggr.tagUid
                });
                    joinContractTable = true;
                }
                query = query.Where(x => EF.Functions.ILike(x.nomenclature!.OkpdCode!, string.Format("{0}%", filter.OkpdCode)));
            }

            //фильтр по цене
            if (!string.IsNullOrEmpty(filter.Price) && double.TryParse(filter.Price, out double price))
                query = query.Where(x => x.docContract.Price == price);

            // Execute receives Limit and Offset and turns the filtered rows into an IQueryable of
            // ids. The next query matches these ids against VersId.
            IQueryable<int?> retIds = query.Execute(filter.Limit, filter.Offset);
            // retIds stays a query, so the Contains becomes a subquery in the same database round
            // trip rather than a list of ids sent from memory. The lazy args shape only the found
            // contracts.
            DocContractView[] contracts = await _sphereContext.DocContractView.AsNoTracking().Where(x => retIds.Contains(x.VersId)).HandleLazyArgs(args).ToArrayAsync(ct);
            // The loaded contracts go to FillContractData together with the user uid, and the
            // sequence it returns is passed to the caller unchanged.
            IEnumerable<DocContractView> filteredContracts = await FillContractData(contracts, ct, userUid);

            return filteredContracts;
        }
        catch (Exception e)
        {
            // The exception is logged and null is returned instead of rethrowing, so callers must
            // treat null as a failed search.
            _logger.LogError(e, "Ошибка поиска договоров");
            return null;
        }
    }
}
