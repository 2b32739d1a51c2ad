/*
 * Row shape for a version action, together with display names for the responsible, initiator,
 * author and acceptor and a Name. Every value type is nullable here, including the flags and
 * DateSaved that are non-nullable in DocDocumentVersionAction, so code that maps between the two
 * must handle null. Marker, DocVersionUid, ParentActionUid and Postponement from the entity have
 * no counterpart in this shape.
 */
using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class DocDocumentVersionActionView
    {
        public string ResponsibleName { get; set; }
        public string InitiatorName { get; set; }
        public int? Id { get; set; }
        public Guid? ResponsibleUid { get; set; }
        public Guid? InitiatorUid { get; set; }
        public int? TypeId { get; set; }
        /// <summary>
        /// IsRead and IsDone are bool?, so a check written as == true treats null the same as
        /// false.
        /// </summary>
        public bool? IsRead { get; set; }
        public bool? IsDone { get; set; }
        public int? DocumentVersionId { get; set; }
        public DateTime? DateRead { get; set; }
        public DateTime? DateDone { get; set; }
        public DateTime? DateSaved { get; set; }
        public string Name { get; set; }
        public DateTime? DateBegin { get; set; }
        public Guid? AuthorUid { get; set; }
        public string AuthorName { get; set; }
        public string Comment { get; set; }
        public DateTime? DateEnd { get; set; }
        public int? TrackTypeId { get; set; }
        public Guid? AcceptorUid { get; set; }
        public string AcceptorName { get; set; }
        public Guid? Uid { get; set; }
        public bool? IsReady { get; set; }
        public DateTime? DateReady { get; set; }
        public string CommentReady { get; set; }
        public int? ParentActionId { get; set; }
        public int? ControlTypeId { get; set; }
        public int? ResponsibleTypeId { get; set; }
    }
}
