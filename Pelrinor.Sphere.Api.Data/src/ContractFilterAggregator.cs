using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Data;

/// <summary>
/// Строка поиска договоров: версия договора и то, что к ней присоединили фильтры (стороны,
/// номенклатура, домен, проект)
/// </summary>
public class ContractFilterAggregator
{
    public DocContractView docContract { get; set; }
    public DocContractPartyView contractor { get; set; }
    public DocContractPartyView customer { get; set; }
    public DocContractNomenclatureView nomenclature { get; set; }
    public Guid? domainUid { get; set; }
    public Guid? projUid { get; set; }
    public Guid? tagUid { get; set; }
}

/// <summary>
/// Построение запросов поиска договоров
/// </summary>
public static class FilterBuilder
{
    /// <summary>
    /// Домены договора: строка на каждый домен, к которому привязан договор
    /// </summary>
    public static IQueryable<ContractFilterAggregator> DomainsJoin(this IQueryable<ContractFilterAggregator> query,
        IQueryable<AppObjectDomain> domains)
        => query.Join(domains, x => x.docContract.Uid, domain => domain.ObjectUid, (x, domain) => new ContractFilterAggregator
        {
            docContract = x.docContract, contractor = x.contractor, customer = x.customer, nomenclature = x.nomenclature,
            domainUid = domain.DomainUid, projUid = x.projUid, tagUid = x.tagUid
        });

    /// <summary>
    /// Проекты договора: строка на каждый проект, к которому привязан договор
    /// </summary>
    public static IQueryable<ContractFilterAggregator> ProjectsJoin(this IQueryable<ContractFilterAggregator> query,
        IQueryable<DocDocumentProject> projects)
        => query.Join(projects, x => x.docContract.Uid, project => project.DocUid, (x, project) => new ContractFilterAggregator
        {
            docContract = x.docContract, contractor = x.contractor, customer = x.customer, nomenclature = x.nomenclature,
            domainUid = x.domainUid, projUid = project.ProUid, tagUid = x.tagUid
        });

    public static IQueryable<ContractFilterAggregator> ProjectSearch(this IQueryable<ContractFilterAggregator> query, Guid project)
        => query.Where(x => x.projUid == project);

    /// <summary>
    /// Id версий найденных договоров, новые первыми; limit 0 - без ограничения
    /// </summary>
    public static IQueryable<int?> Execute(this IQueryable<ContractFilterAggregator> query, int limit, int offset)
    {
        var ids = query.Select(x => x.docContract.VersId).Distinct().OrderByDescending(x => x).Skip(offset);
        return limit > 0 ? ids.Take(limit) : ids;
    }

    /// <summary>
    /// Условие, которое применяется только при condition
    /// </summary>
    public static IQueryable<T> If<T>(this IQueryable<T> query, bool condition, Expression<Func<T, bool>> predicate)
        => condition ? query.Where(predicate) : query;
}
