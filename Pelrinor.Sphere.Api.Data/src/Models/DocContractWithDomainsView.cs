/*
 * Flat shape that places a document's own fields, one version's fields (prefixed Vers), three
 * action counts and the contract's scalar columns, named as on DocContract, side by side. It adds
 * display names for the author, both responsible employees and the organisational unit, plus an
 * array of domain Guids. Every scalar is nullable, including Id, so the shape has no required key
 * and any column may come back empty. There are no navigation properties; related names arrive as
 * text.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class DocContractWithDomainsView
{
    /// <summary>
    /// Here Id is int?, while DocContract.Id is int, so code that copies between them must handle a
    /// null Id.
    /// </summary>
    public int? Id { get; set; }

    public Guid? Uid { get; set; }

    public int? StateId { get; set; }

    public DateTime? DateCreate { get; set; }

    public string Comment { get; set; }

    public Guid? AuthorUid { get; set; }

    public string AuthorName { get; set; }

    public int? ActualVersionId { get; set; }

    public string Name { get; set; }

    public bool? IsReady { get; set; }

    public int? TypeId { get; set; }

    public int? SubtypeId { get; set; }

    public int? KindId { get; set; }

    public int? RatState { get; set; }

    public int? VersId { get; set; }

    public Guid? VersUid { get; set; }

    public DateTime? VersDateCreate { get; set; }

    public DateTime? VersDateBegin { get; set; }

    public DateTime? VersDateEnd { get; set; }

    public Guid? VersAuthorUid { get; set; }

    public int? VersStateId { get; set; }

    public string VersComment { get; set; }

    public bool? VersIsReady { get; set; }

    public DateTime? VersDatePublished { get; set; }

    public string VersPublisherTxt { get; set; }

    public Guid? VersPublisherUid { get; set; }

    /// <summary>
    /// The counts are long?, so a missing count is null rather than 0, and sums or comparisons need
    /// an explicit default.
    /// </summary>
    public long? ActionTotal { get; set; }

    public long? ActionRead { get; set; }

    public long? ActionDone { get; set; }

    public string Subject { get; set; }

    public Guid? CustomerUid { get; set; }

    public Guid? ContractorUid { get; set; }

    public string ContractNumber { get; set; }

    public DateTime? SignedDate { get; set; }

    public DateTime? RecieveDate { get; set; }

    public DateTime? ContractDate { get; set; }

    /// <summary>
    /// The day, month and year of the contract date arrive as three strings beside the DateTime?
    /// ContractDate. Nothing in this class keeps them in step with it.
    /// </summary>
    public string ContractDateDay { get; set; }

    public string ContractDateMonth { get; set; }

    public string ContractDateYear { get; set; }

    public bool? IsAllDone { get; set; }

    public bool? IsSmallBusiness { get; set; }

    public bool? IsOpenOrderPlacementProcedure { get; set; }

    public int? OrderPlacementProcedureType { get; set; }

    public int? ContractAdditionalType { get; set; }

    public string OrderPlacementPurchaseDepartmentNumber { get; set; }

    public int? StatusId { get; set; }

    public DateTime? ContractEndDate { get; set; }

    public double? Price { get; set; }

    public int? PriceCurrencyId { get; set; }

    public Guid? CountResponsibleEmployeeUid { get; set; }

    /// <summary>
    /// The Name fields are plain text beside their Guids, so renaming a user or unit through these
    /// properties changes nothing at the source.
    /// </summary>
    public string CountResponsibleEmployeeName { get; set; }

    public Guid? ResponsibleEmployeeUid { get; set; }

    public string ResponsibleEmployeeName { get; set; }

    public Guid? OkpdUid { get; set; }

    /// <summary>
    /// Code is a plain string with no link to OkpdUid inside this class.
    /// </summary>
    public string Code { get; set; }

    public bool? IsOpen { get; set; }

    public Guid? OrgUnitUid { get; set; }

    public string OrgUnitName { get; set; }

    public bool? IsPlanned { get; set; }

    public int? ZakupEPId { get; set; }

    public string RegulationParagraph { get; set; }

    public DateTime? ReportPeriod { get; set; }

    public bool? ProtokolNeeded { get; set; }

    public bool? IsOpenProcedure { get; set; }

    public string ConcernNumber { get; set; }

    public string OneCNumber { get; set; }

    public string OrderNumber { get; set; }

    public int? TaxTypeId { get; set; }

    public double? Tax { get; set; }

    public double? TaxAmount { get; set; }

    /// <summary>
    /// Domains is not initialised, so on a new instance it is null rather than an empty array;
    /// check for null before iterating.
    /// </summary>
    public Guid[] Domains { get; set; }
}
