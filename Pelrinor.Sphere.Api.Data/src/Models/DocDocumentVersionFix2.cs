/*
 * Version row with the same core columns as DocDocumentVersion up to PublisherUid, plus
 * ExtProperties and DocDisplayTxt. It has no letter fields and no references. As in
 * DocDocumentVersion, Uid, DateCreate and IsReady cannot be null.
 */
using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class DocDocumentVersionFix2
    {
        public int Id { get; set; }
        public Guid Uid { get; set; }
        public int? DocumentId { get; set; }
        public DateTime DateCreate { get; set; }
        public DateTime? DateBegin { get; set; }
        public DateTime? DateEnd { get; set; }
        public int? StateId { get; set; }
        public string Comment { get; set; }
        public bool IsReady { get; set; }
        public string ExtProperties { get; set; }
        public DateTime? DatePublished { get; set; }
        public Guid? AuthorUid { get; set; }
        public string PublisherTxt { get; set; }
        public Guid? PublisherUid { get; set; }
        public string DocDisplayTxt { get; set; }
    }
}
