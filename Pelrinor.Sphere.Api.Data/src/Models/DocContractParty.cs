/*
 * One party to a contract: an organisation reached through OrgUid and OrgU, a free-text Role, and
 * its own contract number and date, kept apart from the matching fields on DocContract.
 */
using System;
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models;

public class DocContractParty
{
    public int Id { get; set; }

    public Guid? Uid { get; set; }

    public Guid ContractUid { get; set; }

    public Guid? OrgUid { get; set; }

    public string Role { get; set; }

    public DateTime? ContractDate { get; set; }

    public string ContractNumber { get; set; }

    public virtual DocContract ContractU { get; set; }

    /// <summary>
    /// These list the contracts that use this party as contractor or as customer. Both start empty
    /// rather than null.
    /// </summary>
    public virtual ICollection<DocContract> DocContractContractorU { get; set; } = new HashSet<DocContract>();

    public virtual ICollection<DocContract> DocContractCustomerU { get; set; } = new HashSet<DocContract>();

    public virtual CrmPartner OrgU { get; set; }
}
