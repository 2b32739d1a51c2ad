/*
 * Row shape with the document and version columns of DocDocumentVersionView up to
 * VersPublisherUid, with the document number added as text in DocumentNumberFromJson. All value
 * types are nullable. It lacks HasRat and RatState.
 */
using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class DocDocumentVersionViewWithDocumentNumber
    {
        public int? Id { get; set; }
        /// <summary>
        /// DocumentNumberFromJson is a string that may be null, and with nullable checks disabled
        /// the compiler gives no warning when it is dereferenced, so check for null before use.
        /// </summary>
        public string DocumentNumberFromJson { get; set; }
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
        public int? SubtypeId { get; set; }
        public int? KindId { get; set; }
        public string Displaytxt { get; set; }
        public string VersPublisherTxt { get; set; }
        public Guid? VersPublisherUid { get; set; }
    }
}
