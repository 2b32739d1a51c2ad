/*
 * List row for a document: document fields, one version's fields (prefixed Vers), three action
 * counts, a Displaytxt string, a favourite flag and two rat fields, all nullable. It has no
 * navigation properties, so anything beyond these columns needs a separate lookup by Uid or Id.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class DocDocumentLvView
{
    public int? Id { get; set; }

    public Guid? Uid { get; set; }

    public int? StateId { get; set; }

    public DateTime? DateCreate { get; set; }

    public string Comment { get; set; }

    public Guid? AuthorUid { get; set; }

    public int? ActualVersionId { get; set; }

    public string Name { get; set; }

    public bool? IsReady { get; set; }

    public int? TypeId { get; set; }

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

    public string ExtProperties { get; set; }

    /// <summary>
    /// The counts are long?, so null is distinct from 0 and needs a default before summing or
    /// comparing.
    /// </summary>
    public long? ActionTotal { get; set; }

    public long? ActionRead { get; set; }

    public long? ActionDone { get; set; }

    public int? SubtypeId { get; set; }

    public int? KindId { get; set; }

    public string Displaytxt { get; set; }

    public string VersPublisherTxt { get; set; }

    public Guid? VersPublisherUid { get; set; }

    /// <summary>
    /// Being bool?, IsFavorite has three states, and code that treats it as a plain bool must
    /// choose how null maps.
    /// </summary>
    public bool? IsFavorite { get; set; }

    /// <summary>
    /// HasRat is an int? beside the int? RatState. This class does not tie the two together, so
    /// each must be read on its own.
    /// </summary>
    public int? HasRat { get; set; }

    public int? RatState { get; set; }
}
