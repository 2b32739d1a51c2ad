/*
 * Action on a document version, all nullable, with responsible, initiator, author and acceptor
 * Guids, read, done and ready flags each paired with its own date, and an optional parent action.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class ExportTableDocDocumentVersionAction
{
    public int? Id { get; set; }

    public Guid? ResponsibleUid { get; set; }

    public int? TypeId { get; set; }

    /// <summary>
    /// IsRead, IsDone and IsReady are nullable, so null is a third state beside true and false.
    /// </summary>
    public bool? IsRead { get; set; }

    public bool? IsDone { get; set; }

    /// <summary>
    /// The version is referenced twice, by the int DocumentVersionId and by DocVersionUid, and the
    /// parent action likewise by ParentActionId and ParentActionUid; nothing here keeps each pair
    /// in agreement.
    /// </summary>
    public int? DocumentVersionId { get; set; }

    public DateTime? DateRead { get; set; }

    public DateTime? DateDone { get; set; }

    public DateTime? DateSaved { get; set; }

    public Guid? InitiatorUid { get; set; }

    public Guid? AuthorUid { get; set; }

    public DateTime? DateBegin { get; set; }

    public string? Comment { get; set; }

    public DateTime? DateEnd { get; set; }

    public int? TrackTypeId { get; set; }

    public Guid? AcceptorUid { get; set; }

    public Guid? Uid { get; set; }

    public bool? IsReady { get; set; }

    public string? CommentReady { get; set; }

    public DateTime? DateReady { get; set; }

    public int? ParentActionId { get; set; }

    public Guid? DocVersionUid { get; set; }

    public Guid? ParentActionUid { get; set; }

    public int? Postponement { get; set; }

    public int? ControlTypeId { get; set; }

    public int? ResponsibleTypeId { get; set; }
}
