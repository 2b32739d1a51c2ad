/*
 * Represents a classifier entry with a code, name, comment and a set of optional yes/no flags,
 * referenced from contracts and contract nomenclature rows.
 */
#nullable disable
using System;
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models;

public class ManOkpd
{
    /// <summary>
    /// Both collections start empty rather than null, so a new entry can take contract links at
    /// once.
    /// </summary>
    public ManOkpd()
    {
        DocContract = new HashSet<DocContract>();
        DocContractNomenclature = new HashSet<DocContractNomenclature>();
    }

    public int Id { get; set; }

    public int? CatId { get; set; }

    public string Name { get; set; }

    public string Comment { get; set; }

    public string Code { get; set; }

    /// <summary>
    /// Each of these bool? flags has three states; null is distinct from false, so compare with ==
    /// true.
    /// </summary>
    public bool? IsSelect { get; set; }

    public Guid? Uid { get; set; }

    public bool? IsMisp { get; set; }

    public bool? IsTender { get; set; }

    public bool? IsDeclaration { get; set; }

    public bool? IsCertification { get; set; }

    public bool? IsLicensing { get; set; }

    public bool? IsSro { get; set; }

    public virtual ICollection<DocContract> DocContract { get; set; }

    public virtual ICollection<DocContractNomenclature> DocContractNomenclature { get; set; }
}
