/*
 * Counts the current versions of contracts that match a DocContractFilter, limited to a user's
 * domains when a user is given. ContractsSearch builds one EF Core query over DocContractView step
 * by step: each filter field that is set adds a Where clause, and the party and nomenclature views
 * are joined only when a filter needs them. Local flags keep each of those joins to a single
 * application. Joined rows travel in a ContractFilterAggregator, and every join copies all of its
 * fields forward so earlier joins are kept. The finished query is reduced to version ids and
 * counted, and null stands for a missing domain list or a failure.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Domains;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Contracts.Repository;

public partial class ContractsRepository
{
    /// <summary>
    /// Returns the number of matching contracts, 0 or 1 for a numeric DocId lookup, or null when
    /// the user's domains can't be resolved or any exception is thrown. Callers therefore have to
    /// tell null apart from 0.
    /// </summary>
    public async Task<int?> ContractsSearch(Guid? userUid, DocContractFilter filter, 
        CancellationToken ct)
    {
        // Every exception from building or running the query is caught below and turned into a
        // logged null result.
        try
        {
            // Starts from the current version of each contract only (VersId equal to
            // ActualVersionId) and leaves out rows with StateId 16. The aggregator initially holds
            // only the contract row; joins added later fill its other fields.
            var query = _sphereContext.DocContractView.AsNoTracking()
                .Where(docContract => docContract.VersId == docContract.ActualVersionId 
                                      && docContract.StateId != 16)
                .Select(docContract => new ContractFilterAggregator
                {
                    docContract = docContract
                });
            // With no user given, no domain restriction is applied and every contract is counted.
            if (userUid is not null)
            {
                // The domain join fills domainUid, which the Where clause below relies on, so it
                // has to come before that clause.
                query = query.DomainsJoin(_sphereContext.AppObjectDomain);
                var userDomains = await _domainsService.GetDomainsUidsForUser(userUid.Value, 
                    SubstitutionTypes.Documents, ct);
                // A null domain list ends the search with null rather than 0, so "no access
                // information" is distinguishable from "nothing found".
                if (userDomains is null)
                {
                    return null;
                }
                // The domain list is captured into the query and compared with each row's
                // domainUid, keeping only contracts in one of the user's domains.
                query = query.Where(x => userDomains.Contains((Guid)x.domainUid)); 
            }
            // A DocId that parses as an integer makes the method return 1 or 0 immediately, as the
            // contract is found or not, before any other filter is applied. A DocId that doesn't
            // parse is ignored and the rest of the filters apply.
            if (!string.IsNullOrEmpty(filter.DocId) && int.TryParse(filter.DocId, out var docId))
            {
                // The domain restriction above is already on the query, so a contract that exists
                // but lies outside the user's domains still yields 0.
                var contractByDoc = await query.Select(x => x.docContract)
                    .FirstOrDefaultAsync(x => x.Id == docId && x.VersId == x.ActualVersionId, ct);
                return contractByDoc != null ? 1 : 0;
            }
            // Guid.Empty means no project filter. The project join has to be added before
            // ProjectSearch can filter on it.
            if (filter.Project != Guid.Empty)
            {
                query = query.ProjectsJoin(_sphereContext.DocDocumentProject);
                query = query.ProjectSearch(filter.Project);
            }
            // A PurchasePunkt above zero filters on ZakupEPId. It also decides, further down,
            // whether FindText and OkpdCode search the nomenclature view.
            if (filter.PurchasePunkt > 0)
            {
                query = query.Where(x => x.docContract.ZakupEPId == filter.PurchasePunkt);
            }
            // Each period sets only a lower bound on the date part of VersDateBegin, measured from
            // the server's local DateTime.Now. Any other Period value adds no filter, and rows
            // with a null VersDateBegin are dropped whenever a period applies.
            switch (filter.Period)
            {
                case FilterPeriod.СЕГОДНЯ:
                    var date = DateTime.Now.Date;
                    query = query.Where(x => x.docContract.VersDateBegin != null 
                                             && x.docContract.VersDateBegin.Value.Date >= date);
                    break;
                // Because only a lower bound is set, yesterday's filter also keeps contracts that
                // begin today.
                case FilterPeriod.ВЧЕРА:
                    var date_day = DateTime.Now.AddDays(-1).Date;
                    query = query.Where(x => x.docContract.VersDateBegin != null 
                                             && x.docContract.VersDateBegin.Value.Date >= date_day);
                    break;
                case FilterPeriod.ДЕНЬ_7:
                    var date_week = DateTime.Now.AddDays(-7).Date;
                    query = query.Where(x => x.docContract.VersDateBegin != null 
                                             && x.docContract.VersDateBegin.Value.Date >= date_week);
                    break;
                // AddMonths(-1) is a calendar month rather than 30 days: on 31 March it yields 28
                // February (29 in a leap year), so the window follows month lengths.
                case FilterPeriod.ДЕНЬ_30:
                    var date_month = DateTime.Now.AddMonths(-1).Date;
                    query = query.Where(x => x.docContract.VersDateBegin != null 
                                             && x.docContract.VersDateBegin.Value.Date >= date_month);
                    break;
            }
            // PeriodDates filters on DateCreate, not VersDateBegin. Either bound may be null, and
            // both are inclusive on the date part: Start 1 May and End 3 May keep contracts
            // created at any time on 1, 2 or 3 May. A contract with a null DateCreate is excluded
            // as soon as either bound is set.
            if (filter.PeriodDates.Start != null || filter.PeriodDates.End != null)
            {
                query = query.Where(x => (filter.PeriodDates.Start == null ||
                                          x.docContract.DateCreate != null && 
                                          x.docContract.DateCreate.Value.Date >= filter.PeriodDates.Start!.Value.Date) &&
                                         (filter.PeriodDates.End == null ||
                                          x.docContract.DateCreate != null && 
                                          x.docContract.DateCreate.Value.Date <= filter.PeriodDates.End!.Value.Date));
            }
            // These flags let the party and ContractNumber blocks share one join each. Without
            // them, a request with both PartyGuid and ContractNumber would join the same party
            // view twice and duplicate columns in the aggregator.
            var contractorJoined = false;
            var customerJoined = false;
            var nomenclatureJoined = false;
            if (filter.PartyGuid != Guid.Empty)
            {
                if (!contractorJoined)
                {
                    // A left join: GroupJoin followed by SelectMany over DefaultIfEmpty keeps
                    // contracts with no matching contractor row, leaving contractor null.
                    query = query
                        .GroupJoin(_sphereContext.DocContractPartyView.AsNoTracking(),
                            _query => _query.docContract.ContractorUid,
                            contractor => contractor.Uid,
                            (_query, contractors) => new
                            {
                                _query,
                                contractors
                            })
                        .SelectMany(h => h.contractors.DefaultIfEmpty(),
                            (h, contractor) => new ContractFilterAggregator
                            {
                                docContract = h._query.docContract,
                                contractor = contractor,
                                customer = h._query.customer,
                                nomenclature = h._query.nomenclature,
                                domainUid = h._query.domainUid,
                                projUid = h._query.projUid,
                                tagUid = h._query.tagUid
                            });
                    contractorJoined = true;
                }

                // Same left join pattern on CustomerUid, reusing the same party view. Each
                // aggregator field set earlier is carried over unchanged.
                if (!customerJoined)
                {
                    query = query
                        .GroupJoin(_sphereContext.DocContractPartyView.AsNoTracking(),
                            _query => _query.docContract.CustomerUid,
                            customer => customer.Uid,
                            (_query, customers) => new
                            {
                                _query,
                                customers
                            })
                        .SelectMany(h => h.customers.DefaultIfEmpty(),
                            (h, customer) => new ContractFilterAggregator
                            {
                                docContract = h._query.docContract,
                                contractor = h._query.contractor,
                                customer = customer,
                                nomenclature = h._query.nomenclature,
                                domainUid = h._query.domainUid,
                                projUid = h._query.projUid,
                                tagUid = h._query.tagUid
                            });
                    customerJoined = true;
                }

                // A contract matches when either party's OrgUid equals the filter. A side whose
                // join found nothing has a null OrgUid in SQL, so that side simply fails the
                // comparison.
                query = query
                    .Where(x =>
                        x.customer!.OrgUid == filter.PartyGuid
                        || x.contractor!.OrgUid == filter.PartyGuid
                    );
            }
            // Matches a contract where the given employee is either the responsible employee or
            // the author.
            if (filter.ResponsibleEmployeeGuid != Guid.Empty)
            {
                query = query
                    .Where(x =>
                        x.docContract!.ResponsibleEmployeeUid == filter.ResponsibleEmployeeGuid
                        || x.docContract!.AuthorUid == filter.ResponsibleEmployeeGuid
                    );
            }
            // The contract number may sit on the contract itself or on either party row, so both
            // party joins are ensured here. They are skipped when the PartyGuid block already
            // added them.
            if (!string.IsNullOrEmpty(filter.ContractNumber))
            {
                if (!contractorJoined)
                {
                    query = query
                        .GroupJoin(_sphereContext.DocContractPartyView.AsNoTracking(),
                            _query => _query.docContract.ContractorUid,
                            contractor => contractor.Uid,
                            (_query, contractors) => new
                            {
                                _query,
                                contractors
                            })
                        .SelectMany(h => h.contractors.DefaultIfEmpty(),
                            (h, contractor) => new ContractFilterAggregator
                            {
                                docContract = h._query.docContract,
                                contractor = contractor,
                                customer = h._query.customer,
                                nomenclature = h._query.nomenclature,
                                domainUid = h._query.domainUid,
                                projUid = h._query.projUid,
                                tagUid = h._query.tagUid
                            });
                    contractorJoined = true;
                }

                if (!customerJoined)
                {
                    query = query
                        .GroupJoin(_sphereContext.DocContractPartyView.AsNoTracking(),
                            _query => _query.docContract.CustomerUid,
                            customer => customer.Uid,
                            (_query, customers) => new
                            {
                                _query,
                                customers
                            })
                        .SelectMany(h => h.customers.DefaultIfEmpty(),
                            (h, customer) => new ContractFilterAggregator
                            {
                                docContract = h._query.docContract,
                                contractor = h._query.contractor,
                                customer = customer,
                                nomenclature = h._query.nomenclature,
                                domainUid = h._query.domainUid,
                                projUid = h._query.projUid,
                                tagUid = h._query.tagUid
                            });
                    customerJoined = true;
                }
                
                // IsExactly switches between plain equality and a case-insensitive substring match
                // on all three numbers.
                if (filter.IsExactly)
                {
                    query = query
                        .Where(x =>
                            x.docContract!.ContractNumber == filter.ContractNumber
                            || x.customer!.ContractNumber == filter.ContractNumber
                            || x.contractor!.ContractNumber == filter.ContractNumber
                        );
                }
                else
                {
                    // ILike with the text wrapped in % matches anywhere in the value, ignoring
                    // case: "ab-12" finds "AB-1234" as well as "X/ab-12".
                    query = query
                        .Where(x =>
                            EF.Functions.ILike(x.docContract!.ContractNumber!, 
                                string.Format("%{0}%", filter.ContractNumber))
                            || EF.Functions.ILike(x.customer!.ContractNumber!, 
                                string.Format("%{0}%", filter.ContractNumber))
                            || EF.Functions.ILike(x.contractor!.ContractNumber!, 
                                string.Format("%{0}%", filter.ContractNumber))
                        );
                }
            }
            // FindText searches the contract's Name, Comment and VersComment. IsExactly here
            // shares the flag that also governs ContractNumber.
            if (!string.IsNullOrEmpty(filter.FindText))
            {
                if (filter.IsExactly)
                {
                    query = query.Where(x =>
                        x.docContract!.Name == filter.FindText
                        || x.docContract!.Comment == filter.FindText
                        || x.docContract!.VersComment == filter.FindText);
                }
                else
                {
                    if (filter.PurchasePunkt > 0)
                    {
                        if (!nomenclatureJoined)
                        {
                            // This is an inner join, so contracts without nomenclature rows drop
                            // out of the search. A contract with several nomenclature rows appears
                            // once per row, and the final id step collapses those duplicates.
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
                            nomenclatureJoined = true;
                        }

                        // With a purchase point set, the text may also match a nomenclature item
                        // name, in addition to the three contract fields.
                        query = query.Where(x =>
                            EF.Functions.ILike(x.nomenclature!.Name!, 
                                string.Format("%{0}%", filter.FindText))
                            || EF.Functions.ILike(x.docContract!.Name!, 
                                string.Format("%{0}%", filter.FindText))
                            || EF.Functions.ILike(x.docContract!.Comment!, 
                                string.Format("%{0}%", filter.FindText))
                            || EF.Functions.ILike(x.docContract!.VersComment!, 
                                string.Format("%{0}%", filter.FindText)));
                    }
                    else
                    {
                        query = query.Where(x =>
                            EF.Functions.ILike(x.docContract!.Name!, 
                                string.Format("%{0}%", filter.FindText))
                            || EF.Functions.ILike(x.docContract!.Comment!, 
                                string.Format("%{0}%", filter.FindText))
                            || EF.Functions.ILike(x.docContract!.VersComment!, 
                                string.Format("%{0}%", filter.FindText)));    
                    }
                }
            }
            // filter.StatusId is compared with the contract's StateId, while StatusIdList below is
            // compared with StatusId.
            if (filter.StatusId > 0)
            {
                query = query.Where(x => x.docContract!.StateId! == filter.StatusId);
            }
            // An empty or null list adds no filter. Otherwise contracts with a null StatusId are
            // excluded, and the rest must have a StatusId contained in the list.
            if (filter.StatusIdList != null && filter.StatusIdList.Any())
            {
                query = query.Where(x => 
                    x.docContract!.StatusId != null 
                    && (filter.StatusIdList.Contains((int)x.docContract!.StatusId!)));
            }
            // default(DateTime) marks an unset bound. BeginPeriod is compared as given, while the
            // ReportPeriod side is cut to its date.
            if (filter.BeginPeriod != default)
            {
                query = query.Where(x => x.docContract!.ReportPeriod != null 
                                         && x.docContract!.ReportPeriod!.Value.Date >= 
                                         filter.BeginPeriod);
            }
            // Both sides of the end bound are cut to their date, so any ReportPeriod on the end
            // day itself is kept.
            if (filter.EndPeriod != default)
            {
                query = query.Where(x => x.docContract!.ReportPeriod != null 
                                         && x.docContract!.ReportPeriod.Value.Date <= 
                                         filter.EndPeriod.Date);
            }
            // Guid.Empty means no organisational unit filter.
            if (filter.OrgUnit != Guid.Empty)
            {
                query = query.Where(x => x.docContract!.OrgUnitUid! == filter.OrgUnit);
            }
            // The OKPD code filter only applies together with a purchase point. It reuses the
            // nomenclature join if the FindText block already added it, with the same inner join
            // effect of dropping contracts that have no nomenclature.
            if (filter.PurchasePunkt > 0 && !string.IsNullOrEmpty(filter.OkpdCode))
            {
                if (!nomenclatureJoined)
                {
                    query = query.Join(_sphereContext.DocContractNomenclatureView.AsNoTracking(),
                        x => x.docContract.VersUid,
                        nomenclature => nomenclature.ContractUid,
                        (aggr, nomenclature) => new ContractFilterAggregator()
                        {
                            docContract = aggr.docContract,
                            contractor = aggr.contractor,
                            customer = aggr.customer,
                            nomenclature = nomenclature,
                            domainUid = aggr.domainUid,
                            projUid = aggr.projUid,
                            tagUid = aggr.tagUid
                        });
                    nomenclatureJoined = true;
                }

                // A prefix match, ignoring case: "26.20" finds codes such as "26.20.11" but not
                // "01.26.20".
                query = query
                    .Where(x =>
                        EF.Functions.ILike(x.nomenclature!.OkpdCode!, $"{filter.OkpdCode}%")
                    );
            }

            // Price is parsed with the current culture's number format. Text that doesn't parse
            // adds no filter, and parsed values must equal the stored price exactly.
            if (!string.IsNullOrEmpty(filter.Price) && double.TryParse(filter.Price, out var price))
            {
                query = query.Where(x => x.docContract!.Price == price);
            }
            
            // FilterBuilder.Execute turns the filtered query into version ids without paging, and
            // those ids are then loaded again from DocContractView and counted in memory, so
            // duplicate rows produced by the joins above collapse to one row per version here.
            var ids = FilterBuilder.Execute(query, 0, 0);
            // Because the base query keeps only current versions, each distinct version id here
            // stands for one contract, so the count is the number of matching contracts.
            var result = (await _sphereContext.DocContractView.AsNoTracking()
                    .Where(x => ids.Contains(x.VersId))
                    .ToArrayAsync())
                .Count();
            return result; 
        }
        catch (Exception e)
        {
            // The error is logged with its exception, and null is returned in the same way as the
            // missing-domain case above.
            _logger.LogError(e, "Ошибка поиска договоров");
            return null;
        }
    }
}
