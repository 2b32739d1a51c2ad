/*
 * Holds one contract: its subject, numbers, dates, price and tax, and procurement flags, with Guid
 * keys that each sit beside a virtual navigation property of the matching type. Customer and
 * contractor are DocContractParty objects. DocContractParty in turn holds a non-null ContractUid
 * and its own collections of contracts, so a party and a contract can reference each other in both
 * directions. Nomenclature lines and parties hang off the contract as collections.
 */
using System;
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models;

public class DocContract
{
    /// <summary>
    /// Id is a non-nullable int while Uid is Guid?, so a new instance has Id 0 and Uid null until
    /// they are set.
    /// </summary>
    public int Id { get; set; }

    public Guid? Uid { get; set; }

    public string Subject { get; set; }

    /// <summary>
    /// CustomerUid and ContractorUid pair with CustomerU and ContractorU, both of type
    /// DocContractParty, so the same party type fills either role.
    /// </summary>
    public Guid? CustomerUid { get; set; }

    public Guid? ContractorUid { get; set; }

    public string ContractNumber { get; set; }

    public DateTime? SignedDate { get; set; }

    public DateTime? RecieveDate { get; set; }

    public DateTime? ContractDate { get; set; }

    public bool? IsAllDone { get; set; }

    public bool? IsSmallBusiness { get; set; }

    public bool? IsOpenOrderPlacementProcedure { get; set; }

    public int? OrderPlacementProcedureType { get; set; }

    public int? ContractAdditionalType { get; set; }

    public string OrderPlacementPurchaseDepartmentNumber { get; set; }

    public int? StatusId { get; set; }

    public DateTime? ContractEndDate { get; set; }

    /// <summary>
    /// Price is a double, so decimal amounts such as 0.1 are held only approximately, and totals
    /// built from it can show small rounding differences.
    /// </summary>
    public double? Price { get; set; }

    public int? PriceCurrencyId { get; set; }

    public Guid? CountResponsibleEmployeeUid { get; set; }

    public Guid? ResponsibleEmployeeUid { get; set; }

    public Guid? OkpdUid { get; set; }

    public bool? IsOpen { get; set; }

    public Guid? OrgUnitUid { get; set; }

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

    /// <summary>
    /// Tax and TaxAmount are stored apart from Price, and nothing in this class computes one from
    /// the others, so changing Price leaves TaxAmount as it was.
    /// </summary>
    public double? Tax { get; set; }

    public double? TaxAmount { get; set; }

    public virtual DocContractParty ContractorU { get; set; }

    /// <summary>
    /// CountResponsibleEmployeeU and ResponsibleEmployeeU are two separate SecUser references, each
    /// matching its own Guid field; they may point to the same user or to different ones.
    /// </summary>
    public virtual SecUser CountResponsibleEmployeeU { get; set; }

    public virtual DocContractParty CustomerU { get; set; }

    /// <summary>
    /// Both collections start as empty HashSets, so they are never null on a new instance. Because
    /// no Equals override is shown, adding the same object twice keeps a single entry.
    /// </summary>
    public virtual ICollection<DocContractNomenclature> DocContractNomenclature { get; set; } = new HashSet<DocContractNomenclature>();

    public virtual ICollection<DocContractParty> DocContractParty { get; set; } = new HashSet<DocContractParty>();

    /// <summary>
    /// IdNavigation and UidNavigation are two independent DocDocumentVersion references, and this
    /// class does not require them to be the same object.
    /// </summary>
    public virtual DocDocumentVersion IdNavigation { get; set; }

    public virtual ManOkpd OkpdU { get; set; }

    public virtual OrgUnit OrgUnitU { get; set; }

    public virtual SecUser ResponsibleEmployeeU { get; set; }

    public virtual DocDocumentVersion UidNavigation { get; set; }
}
