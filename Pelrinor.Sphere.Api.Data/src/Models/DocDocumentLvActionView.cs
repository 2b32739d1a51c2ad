/*
 * Flat shape that carries a document's fields, its version fields (prefixed Vers), three action
 * counts, and the fields of one action, all nullable. It has no navigation properties and no
 * required key. One object therefore describes a document together with at most one action, and
 * several actions need several objects.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class DocDocumentLvActionView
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
    /// The counts are long?, so null is distinct from 0 and must be given a default before
    /// arithmetic.
    /// </summary>
    public long? ActionTotal { get; set; }

    public long? ActionRead { get; set; }

    public long? ActionDone { get; set; }

    public int? ResponsibleName { get; set; }

    public bool? ResponsibleUid { get; set; }

    public Guid? InitiatorName { get; set; }

    public bool? InitiatorUid { get; set; }

    public int? ActionTypeId { get; set; }

    public DateTime? IsRead { get; set; }

    public DateTime? IsDone { get; set; }

    public string DateRead { get; set; }

    public Guid? DateDone { get; set; }

    public Guid? DateSaved { get; set; }

    public string ActionName { get; set; }

    public DateTime? DateBegin { get; set; }

    public string ActionAuthorUid { get; set; }

    public DateTime? ActionAuthorName { get; set; }

    public int? ActionTrackTypeId { get; set; }

    /// <summary>
    /// ActionUid is a separate Guid from Uid and VersUid, so the three must not be swapped when
    /// mapping.
    /// </summary>
    public Guid? ActionUid { get; set; }

    public bool? ActionIsReady { get; set; }

    public DateTime? ActionDateReady { get; set; }

    public string ActionCommentReady { get; set; }

    /// <summary>
    /// Holds another action's int id as a plain value, with no navigation to that action.
    /// </summary>
    public int? ActionParentActionId { get; set; }

    public int? KindId { get; set; }

    public string VersPublisherTxt { get; set; }

    public Guid? VersPublisherUid { get; set; }

    public int? ControlTypeId { get; set; }
}
