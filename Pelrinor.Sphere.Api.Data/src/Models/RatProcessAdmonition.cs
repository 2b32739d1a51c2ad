/*
 * Holds one admonition on a RatProcess: its own Uid and the ProcUid, text, add and resolve dates,
 * state and type ids, and the resolver and author as both Guid and text. It also has a comment,
 * ExtProperties, and DocVersUidAdded and DocVersUidResolved. Every property except Id is nullable.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class RatProcessAdmonition
{
    public int Id { get; set; }

    public Guid? Uid { get; set; }

    public Guid? ProcUid { get; set; }

    public string? AdmonitionText { get; set; }

    public DateTime? AdmonitionDateAdd { get; set; }

    public DateTime? AdmonitionDateResolve { get; set; }

    public int? AdmonitionStateId { get; set; }

    public Guid? AdmonitionResolverUid { get; set; }

    public string? AdmonitionResolverTxt { get; set; }

    public Guid? AdmonitionAuthorUid { get; set; }

    public string? AdmonitionAuthorTxt { get; set; }

    public int? AdmonitionTypeId { get; set; }

    public string? AdmonitionComment { get; set; }

    public string? ExtProperties { get; set; }

    public Guid? DocVersUidAdded { get; set; }

    public Guid? DocVersUidResolved { get; set; }

    public virtual RatProcess? ProcU { get; set; }
}
