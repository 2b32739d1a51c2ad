/*
 * Delivery row for a document Uid. DateAdd is a TimeSpan?, which holds a span of time rather than
 * a date, while DateSend is a DateTime?.
 */
using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class DocDocumentVersionDelivery
    {
        public int Id { get; set; }
        public Guid? DocUid { get; set; }
        public int? TypeId { get; set; }
        public DateTime? DateSend { get; set; }
        public TimeSpan? DateAdd { get; set; }
        public Guid? UserAddUid { get; set; }
        public string Name { get; set; }
    }
}
