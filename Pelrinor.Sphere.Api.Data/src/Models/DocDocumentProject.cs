/*
 * Link row that pairs a document Uid with a ProUid; both Guids may be null.
 */
using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class DocDocumentProject
    {
        public int Id { get; set; }
        public Guid? DocUid { get; set; }
        public Guid? ProUid { get; set; }
    }
}
