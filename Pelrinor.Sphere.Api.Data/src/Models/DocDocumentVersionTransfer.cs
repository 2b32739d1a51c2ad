/*
 * Records a transfer under a Name for a version Uid, with UserUid, UserAddUid, DateTransfer and a
 * TransferType code. Every column except Id may be null.
 */
using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class DocDocumentVersionTransfer
    {
        public int Id { get; set; }
        public Guid? Uid { get; set; }
        public string Name { get; set; }
        public Guid? DocVersUid { get; set; }
        public Guid? UserUid { get; set; }
        public DateTime? DateTransfer { get; set; }
        public int? TransferType { get; set; }
        public Guid? UserAddUid { get; set; }
    }
}
