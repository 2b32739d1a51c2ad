/*
 * Searches current contract versions by an optional set of filter fields and returns the matching
 * rows filled with extra data. The search starts from DocContractView rows that are their own
 * actual version and whose state is not 16, each wrapped in a ContractFilterAggregator so that
 * joined contractor, customer, nomenclature, domain, project and tag values travel with the row.
 * Every filter that is set adds a Where, and sometimes a join, to the same query. The query yields
 * version ids through Execute, a second query loads those rows, and FillContractData completes
 * them. Any exception is logged and turned into a null result.
 */
using Microsoft.Extensions.Logging;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using System.Linq.Expressions;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.Contracts.Repository;

public partial class ContractsRepository
{
    /// <summary>
    /// Returns null on any exception or when the user's domain list is null, and an empty array
    /// when a DocId search finds nothing; a null userUid skips the domain restriction entirely.
    /// </summary>
    public async Task<IEnumerable<DocContractView>> SelectDocsByFilter(DocContractFilter filter, CancellationToken ct, Guid? userUid = null)
    {
        try
        {
            // запрос аггрегатор, фильтруем по роли
            var query = _sphereContext.DocContractView.AsNoTracking()
                        .Where(docContract => docContract.VersId == docContract.ActualVersionId && docContract.StateId != 16) // отсекаем неактуальные версии и Удаленные
                        .Select(docContract => new ContractFilterAggregator { docContract = docContract });

            // These flags record which joins are already on the query, so the party filter and the
            // contract number filter share one contractor/customer join, and the text and OKPD
            // filters share one nomenclature join, instead of joining a view twice.
            var contractorChecked = false;
            var customerChecked = false;
            var nomenclatureChecked = false;

            if (userUid != null)
            {
                // добавляем к запросу Org, parent, Personal
                query = query.DomainsJoin(_sphereContext.AppObjectDomain);
                // Domains are looked up for the documents substitution type, and the call receives
                // the same cancellation token as the queries.
                var domains = await _domainsService.GetDomainsUidsForUser(userUid.Value, SubstitutionTypes.Documents, ct);
                // A null domain list ends the search with null, the same value the catch block
                // returns.
                if (domains == null) return null;
                query = query.Where(x => domains.Contains((Guid)x.domainUid));
            }
            // ищем по персональному идентификатору
            if (!string.IsNullOrEmpty(filter.DocId) && int.TryParse(filter.DocId, out var docId))
            {
                // A DocId that parses as an int bypasses every later filter: only the base query
                // and the domain restriction apply, and at most one contract is returned. A DocId
                // such as "abc" fails to parse and the search continues with the other filters.
                var contractRes = await query.Select(x => x.docContract).FirstOrDefaultAsync(x => x.Id == docId && x.VersId == x.ActualVersionId, ct);
                var docContract = await FillContractData(contractRes, ct, userUid);
                // A null from FillContractData, including one caused by no match, becomes an empty
                // array rather than null.
                return docContract != null ? new[] { docContract } : Array.Empty<DocContractView>();
            }

            // Guid.Empty means no project filter.
            if (filter.Project != Guid.Empty)
            {
                query = query.ProjectsJoin(_sphereContext.DocDocumentProject);
                query = query.ProjectSearch(filter.Project);
            }
            // A PurchasePunkt above zero also enables the nomenclature join used by the text and
            // OKPD filters below.
            if (filter.PurchasePunkt > 0)
                query = query.Where(x => x.docContract.ZakupEPId == filter.PurchasePunkt);

            // Период, за который брать договора
            switch (filter.Period)
            {
                // За сегодня
                case FilterPeriod.СЕГОДНЯ:
                    // Each period case sets only a lower bound on VersDateBegin, using local time
                    // from DateTime.Now, so "yesterday" admits contracts begun yesterday and today
                    // alike. ДЕНЬ_30 subtracts a calendar month, so on March 31 the bound falls on
                    // the last day of February. A period value matching no case adds no filter.
                    var currDayMin = DateTime.Now.Date;
                    query = query.Where(x => x.docContract.VersDateBegin != null && x.docContract.VersDateBegin.Value.Date >= currDayMin);
                    break;
                // За вчера
                case FilterPeriod.ВЧЕРА:
                    var prevDayMin = DateTime.Now.AddDays(-1).Date;
                    query = query.Where(x => x.docContract.VersDateBegin != null && x.docContract.VersDateBegin.Value.Date >= prevDayMin);
                    break;
                // За неделю
                case FilterPeriod.ДЕНЬ_7:
                    var weekMin = DateTime.Now.AddDays(-7).Date;
                    query = query.Where(x => x.docContract.VersDateBegin != null && x.docContract.VersDateBegin.Value.Date >= weekMin);
                    break;
                // За месяц
                case FilterPeriod.ДЕНЬ_30:
                    var monthMin = DateTime.Now.AddMonths(-1).Date;
                    query = query.Where(x => x.docContract.VersDateBegin != null && x.docContract.VersDateBegin.Value.Date >= monthMin);
                    break;
            }

            // период дат создания
            if (filter.PeriodDates.Start != null || filter.PeriodDates.End != null)
                query = query.Where(x => (filter.PeriodDates.Start == null || x.docContract.DateCreate != null && x.docContract.DateCreate.Value.Date >= filter.PeriodDates.Start.Value.Date) && (filter.PeriodDates.End == null || x.docContract.DateCreate != null && x.docContract.DateCreate.Value.Date <= filter.PeriodDates.End.Value.Date));

            // поиск по контрагенту
            if (filter.PartyGuid != Guid.Empty)
            {
                if (!contractorChecked)
                {
                    // GroupJoin followed by SelectMany with DefaultIfEmpty is a left join:
                    // contracts without a matching party row are kept with a null contractor.
                    // Every other aggregator field is copied so values from earlier joins are not
                    // lost.
                    query = query.GroupJoin(_sphereContext.DocContractPartyView.AsNoTracking(), _query => _query.docContract.ContractorUid, contractor => contractor.Uid, (_query, contractors) => new { _query, contractors }).SelectMany(h => h.contractors.DefaultIfEmpty(), (h, contractor) => new ContractFilterAggregator { docContract = h._query.docContract, contractor = contractor, customer = h._query.customer, nomenclature = h._query.nomenclature, domainUid = h._query.domainUid, projUid = h._query.projUid, tagUid = h._query.tagUid });
                    contractorChecked = true;
                }
                if (!customerChecked)
                {
                    query = query.GroupJoin(_sphereContext.DocContractPartyView.AsNoTracking(), _query => _query.docContract.CustomerUid, customer => customer.Uid, (_query, customers) => new { _query, customers }).SelectMany(h => h.customers.DefaultIfEmpty(), (h, customer) => new ContractFilterAggregator { docContract = h._query.docContract, contractor = h._query.contractor, customer = customer, nomenclature = h._query.nomenclature, domainUid = h._query.domainUid, projUid = h._query.projUid, tagUid = h._query.tagUid });
                    customerChecked = true;
                }
                // A row passes when either side's organization matches, so a contract whose
                // customer has no party row can still match through its contractor.
                query = query.Where(x => x.customer.OrgUid == filter.PartyGuid || x.contractor.OrgUid == filter.PartyGuid);
            }

            // поиск по ответственному или автору договора
            if (filter.ResponsibleEmployeeGuid != Guid.Empty)
            {
                query = query.Where(x => x.docContract.ResponsibleEmployeeUid == filter.ResponsibleEmployeeGuid || x.docContract.AuthorUid == filter.ResponsibleEmployeeGuid);
            }

            // поиск по номеру договора
            if (!string.IsNullOrEmpty(filter.ContractNumber))
            {
                if (!contractorChecked)
                {
                    query = query.GroupJoin(_sphereContext.DocContractPartyView.AsNoTracking(), _query => _query.docContract.ContractorUid, contractor => contractor.Uid, (_query, contractors) => new { _query, contractors }).SelectMany(h => h.contractors.DefaultIfEmpty(), (h, contractor) => new ContractFilterAggregator { docContract = h._query.docContract, contractor = contractor, customer = h._query.customer, nomenclature = h._query.nomenclature, domainUid = h._query.domainUid, projUid = h._query.projUid, tagUid = h._query.tagUid });
                    contractorChecked = true;
                }
                if (!customerChecked)
                {
                    query = query.GroupJoin(_sphereContext.DocContractPartyView.AsNoTracking(), _query => _query.docContract.CustomerUid, customer => customer.Uid, (_query, customers) => new { _query, customers }).SelectMany(h => h.customers.DefaultIfEmpty(), (h, customer) => new ContractFilterAggregator { docContract = h._query.docContract, contractor = h._query.contractor, customer = customer, nomenclature = h._query.nomenclature, domainUid = h._query.domainUid, projUid = h._query.projUid, tagUid = h._query.tagUid });
                    customerChecked = true;
                }
                // Non-exact search wraps the trimmed text in % on both sides, so "12" becomes
                // "%12%". Exact search uses the trimmed text as the pattern itself; ILike stays
                // case-insensitive either way, and any % or _ typed by the user still acts as a
                // wildcard.
                var number = filter.IsExactly ? filter.ContractNumber.Trim() : $"%{filter.ContractNumber.Trim()}%";
                // The number is looked for on the contract itself and on the customer's and
                // contractor's party rows, which is why both left joins must be present first.
                query = query.Where(x => EF.Functions.ILike(x.docContract.ContractNumber, number) || EF.Functions.ILike(x.customer.ContractNumber, number) || EF.Functions.ILike(x.contractor.ContractNumber, number));
            }

            // Поиск по названию договора или номенклатуре
            if (!string.IsNullOrEmpty(filter.FindText))
            {
                var txt = filter.IsExactly ? filter.FindText.Trim() : $"%{filter.FindText.Trim()}%";
                // Nomenclature names are searched only when PurchasePunkt is set. Join here is an
                // inner join, so contracts without nomenclature rows drop out, and a contract with
                // several rows appears once per row until the final lookup by version id.
                if (filter.PurchasePunkt > 0)
                {
                    if (!nomenclatureChecked)
                    {
                        query = query.Join(_sphereContext.DocContractNomenclatureView.AsNoTracking(), x => x.docContract.VersUid, nomenclature => nomenclature.ContractUid, (aggr, nomenclature) => new ContractFilterAggregator
                        {
                            docContract = aggr.docContract,
                            contractor = aggr.contractor,
                            customer = aggr.customer,
                            nomenclature = nomenclature,
                            domainUid = aggr.domainUid,
                            projUid = aggr.projUid,
                            tagUid = aggr.tagUid
                        });
                        nomenclatureChecked = true;
                    }
                    query = query.Where(x => EF.Functions.ILike(x.nomenclature.Name, txt) || EF.Functions.ILike(x.docContract.Name, txt) || EF.Functions.ILike(x.docContract.Comment, txt) || EF.Functions.ILike(x.docContract.VersComment, txt));
                }
                else
                {
                    query = query.Where(x => EF.Functions.ILike(x.docContract.Name, txt) || EF.Functions.ILike(x.docContract.Comment, txt) || EF.Functions.ILike(x.docContract.VersComment, txt));
                }
            }

            // поиск по статусу
            if (filter.StatusId > 0)
                query = query.Where(x => x.docContract.StateId == filter.StatusId);
            // The single StatusId is compared with the StateId column, while the list is compared
            // with the nullable StatusId column; rows with a null StatusId never pass the list
            // filter.
            if (filter.StatusIdList != null && filter.StatusIdList.Any())
                query = query.Where(x => x.docContract.StatusId != null && filter.StatusIdList.Contains(x.docContract.StatusId.Value));

            // период отчетности
            if (filter.BeginPeriod != default)
                query = query.Where(x => x.docContract.ReportPeriod != null && x.docContract.ReportPeriod.Value.Date >= filter.BeginPeriod);
            // A default DateTime means no bound. The end bound compares dates only, so an
            // EndPeriod carrying a time of day still admits the whole end day.
            if (filter.EndPeriod != default)
            {
                query = query.Where(x => x.docContract.ReportPeriod != null && x.docContract.ReportPeriod.Value.Date <= filter.EndPeriod.Date);
            }

            // организация
            if (filter.OrgUnit != Guid.Empty)
                query = query.Where(x => x.docContract.OrgUnitUid == filter.OrgUnit);

            // окпд
            if (filter.PurchasePunkt > 0 && !string.IsNullOrEmpty(filter.OkpdCode))
            {
                // OKPD filtering applies only together with PurchasePunkt and reuses the
                // nomenclature join if the text filter already added it.
                if (!nomenclatureChecked)
                {
                    query = query.Join(_sphereContext.DocContractNomenclatureView.AsNoTracking(), x => x.docContract.VersUid, nomenclature => nomenclature.ContractUid, (aggr, nomenclature) => new ContractFilterAggregator
                    {
                        docContract = aggr.docContract,
                        contractor = aggr.contractor,
                        customer = aggr.customer,
                        nomenclature = nomenclature,
                        domainUid = aggr.domainUid,
                        projUid = aggr.projUid,
                        tagUid = aggr.tagUid
                    });
                    nomenclatureChecked = true;
                }
                // The code is matched as a prefix, so "26.2" matches "26.20.1" and "26.2" itself.
                query = query.Where(x => EF.Functions.ILike(x.nomenclature.OkpdCode, string.Format("{0}%", filter.OkpdCode)));
            }

            // Поиск по цене
            if (!string.IsNullOrEmpty(filter.Price) && double.TryParse(filter.Price, out var price))
                query = query.Where(x => x.docContract.Price == price);

            // возвращаемые договоры
            var retIds = query.Execute(filter.Limit, filter.Offset);

            // Execute applies filter.Limit and filter.Offset to the built query and yields version
            // ids. Full rows are loaded again by those ids, which also returns each contract
            // version once however many joined rows matched it.
            var retData = await _sphereContext.DocContractView.AsNoTracking().Where(x => retIds.Contains(x.VersId)).ToArrayAsync(ct);
            // The fill step receives userUid as well, so it can apply user-dependent data to the
            // page.
            var result = await FillContractData(retData, ct, userUid);
            return result;
        }
        catch (Exception ex)
        {
            // Cancellation exceptions are caught here as well, so a cancelled search also returns
            // null instead of throwing.
            _logger.LogError(ex, "Ошибка поиска договоров");
            return null;
        }

    }
}
