/*
 * Holds comment text in Name with a required TypeId, an optional ElemId with its ProTask Elem, and
 * an optional AuthorUid with its SecUser.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class ProTaskComment
{
    public int Id { get; set; }

    public int? ElemId { get; set; }

    public string? Name { get; set; }

    public DateTime? DateSaved { get; set; }

    public Guid? AuthorUid { get; set; }

    public int TypeId { get; set; }

    public virtual SecUser? AuthorU { get; set; }

    public virtual ProTask? Elem { get; set; }
}
