/*
 * Entity for one action on a document version: read, done and ready flags with their dates,
 * participant Guids and a link to a parent action. The flags are plain bools while their dates are
 * nullable, so a flag can be true with no date. DocumentVersion is the only reference to another
 * entity.
 */
using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class DocDocumentVersionAction
    {
        public int Id { get; set; }
        public Guid? ResponsibleUid { get; set; }
        public int? TypeId { get; set; }
        public bool IsRead { get; set; }
        public bool IsDone { get; set; }
        public int? DocumentVersionId { get; set; }
        public DateTime? DateRead { get; set; }
        public DateTime? DateDone { get; set; }
        /// <summary>
        /// DateSaved, TrackTypeId and ResponsibleTypeId are non-nullable, so when they are never
        /// set they hold DateTime.MinValue and 0.
        /// </summary>
        public DateTime DateSaved { get; set; }
        public Guid? InitiatorUid { get; set; }
        public Guid? AuthorUid { get; set; }
        public DateTime? DateBegin { get; set; }
        public string Comment { get; set; }
        public DateTime? DateEnd { get; set; }
        public int TrackTypeId { get; set; }
        public Guid? AcceptorUid { get; set; }
        public Guid? Uid { get; set; }
        public bool IsReady { get; set; }
        public string CommentReady { get; set; }
        public DateTime? DateReady { get; set; }
        public int? ParentActionId { get; set; }
        public Guid? DocVersionUid { get; set; }
        public Guid? ParentActionUid { get; set; }
        public int? Postponement { get; set; }
        public int? ControlTypeId { get; set; }
        public int ResponsibleTypeId { get; set; }
        public string Marker { get; set; }

        public virtual DocDocumentVersion DocumentVersion { get; set; }
    }
}
