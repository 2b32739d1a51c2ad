/*
 * Row shape of document and version columns with AuthorName given as text and VersIsTemplate
 * added. All value types are nullable. Unlike DocDocumentVersionView, it has no ExtProperties,
 * Displaytxt or HasRat. Document-level fields such as SubtypeId, KindId and RatState come before
 * the version columns.
 */
using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class DocDocumentVersionViewBase
    {
        public int? Id { get; set; }
        public Guid? Uid { get; set; }
        public int? StateId { get; set; }
        public DateTime? DateCreate { get; set; }
        public string Comment { get; set; }
        public Guid? AuthorUid { get; set; }
        /// <summary>
        /// AuthorName sits next to AuthorUid, while VersAuthorUid has no matching name column.
        /// </summary>
        public string AuthorName { get; set; }
        public int? ActualVersionId { get; set; }
        public string Name { get; set; }
        public bool? IsReady { get; set; }
        public int? TypeId { get; set; }
        public int? SubtypeId { get; set; }
        public int? KindId { get; set; }
        public int? RatState { get; set; }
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
        public string VersPublisherTxt { get; set; }
        public Guid? VersPublisherUid { get; set; }
        public long? ActionTotal { get; set; }
        public long? ActionRead { get; set; }
        public long? ActionDone { get; set; }
        /// <summary>
        /// VersIsTemplate is nullable like DocDocumentVersion.IsTemplate, so null stands apart from
        /// both true and false.
        /// </summary>
        public bool? VersIsTemplate { get; set; }
    }
}
