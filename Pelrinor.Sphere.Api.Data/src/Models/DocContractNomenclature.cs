/*
 * One named line of a contract, tied to it through a non-nullable ContractUid and ContractU, with
 * an optional Okpd reference, approval and tax type ids, and a double Amount.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class DocContractNomenclature
{
    public int Id { get; set; }

    public Guid? Uid { get; set; }

    /// <summary>
    /// Because this is Guid and not Guid?, a new instance holds Guid.Empty here until it is
    /// assigned.
    /// </summary>
    public Guid ContractUid { get; set; }

    public string Name { get; set; }

    public Guid? OkpdUid { get; set; }

    public int? ApproveId { get; set; }

    public int? TaxTypeId { get; set; }

    public double? Amount { get; set; }

    public string Comment { get; set; }

    public bool? MispOk { get; set; }

    public virtual DocContract ContractU { get; set; }

    public virtual ManOkpd OkpdU { get; set; }
}
