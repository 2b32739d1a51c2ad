/*
 * Document-level row with no version columns: the document fields, AuthorName as text, and
 * RatState. Every value type is nullable, including Id, so code reading this row must allow null
 * in any column.
 */
using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class DocDocumentView
    {
        public int? Id { get; set; }
        public Guid? Uid { get; set; }
        public int? StateId { get; set; }
        public DateTime? DateCreate { get; set; }
        public string Comment { get; set; }
        public Guid? AuthorUid { get; set; }
        public string AuthorName { get; set; }
        public int? ActualVersionId { get; set; }
        public string Name { get; set; }
        public bool? IsReady { get; set; }
        public int? TypeId { get; set; }
        public int? SubtypeId { get; set; }
        public int? KindId { get; set; }
        public int? RatState { get; set; }
    }
}
