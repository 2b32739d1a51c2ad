/*
 * Search-oriented flat shape joining a document's fields, its version fields (prefixed Vers),
 * three action counts, and one action's fields, including reader, doer, responsible person,
 * initiator and acceptor. Several action fields carry an Action suffix so they stay apart from
 * document fields of the same meaning. All values are nullable and there is no key, so a document
 * with several actions needs one object per action.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class DocDocumentLvActionViewSearch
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

    public long? ActionTotal { get; set; }

    public long? ActionRead { get; set; }

    public long? ActionDone { get; set; }

    /// <summary>
    /// Id1 is a second int? id, distinct from Id, and the two must be kept apart when mapping.
    /// </summary>
    public int? Id1 { get; set; }

    public bool? IsRead { get; set; }

    public Guid? ResponsibleUid { get; set; }

    public string ResponsibleName { get; set; }

    public string InitiatorName { get; set; }

    public Guid? InitiatorUid { get; set; }

    public bool? IsDone { get; set; }

    /// <summary>
    /// DocumentVersionId and VersId are separate int? fields, and nothing in this class requires
    /// them to hold the same value.
    /// </summary>
    public int? DocumentVersionId { get; set; }

    public DateTime? DateRead { get; set; }

    public DateTime? DateDone { get; set; }

    /// <summary>
    /// AuthorUidAction is kept apart from AuthorUid and VersAuthorUid, so one object can name three
    /// different authors.
    /// </summary>
    public Guid? AuthorUidAction { get; set; }

    public string ActionName { get; set; }

    public DateTime? DateBegin { get; set; }

    /// <summary>
    /// AcceptorUid and AcceptorName come as a Guid and text pair, with no check here that they
    /// describe the same person.
    /// </summary>
    public Guid? AcceptorUid { get; set; }

    public string AcceptorName { get; set; }

    public string CommentAction { get; set; }

    public DateTime? DateEnd { get; set; }

    public int? TrackTypeId { get; set; }

    public Guid? UidAction { get; set; }

    public bool? IsReadyAction { get; set; }

    public DateTime? DateReady { get; set; }

    public string CommentReady { get; set; }

    /// <summary>
    /// Holds the parent action's int id as a plain value, with no navigation to that action.
    /// </summary>
    public int? ParentActionId { get; set; }

    public int? KindId { get; set; }

    public string VersPublisherTxt { get; set; }

    public Guid? VersPublisherUid { get; set; }

    public int? ControlTypeId { get; set; }
}
