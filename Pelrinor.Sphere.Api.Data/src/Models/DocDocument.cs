/*
 * Document header that owns its versions in the DocDocumentVersion collection and marks one of
 * them as current through ActualVersionId and ActualVersion.
 */
using System;
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models;

public class DocDocument
{
    public int Id { get; set; }

    public Guid Uid { get; set; }

    public int? StateId { get; set; }

    public DateTime? DateCreate { get; set; }

    public string Comment { get; set; }

    public int? ActualVersionId { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// IsReady, TypeId, SubtypeId and KindId are non-nullable, so a new instance starts with false
    /// and 0 until they are set. StateId and RatState may stay null.
    /// </summary>
    public bool IsReady { get; set; }

    public int TypeId { get; set; }

    public Guid? AuthorUid { get; set; }

    public int SubtypeId { get; set; }

    public int KindId { get; set; }

    public int? RatState { get; set; }

    public virtual DocDocumentVersion ActualVersion { get; set; }

    public virtual ICollection<DocDocumentVersion> DocDocumentVersion { get; set; } = new HashSet<DocDocumentVersion>();
}
