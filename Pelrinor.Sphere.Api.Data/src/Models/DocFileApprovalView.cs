/*
 * File row with the same columns as DocFileView, plus Approver text and an int? Approval value.
 * Every column may be null, including Uid and ObjectUid.
 */
using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class DocFileApprovalView
    {
        public string Name { get; set; }
        public long? FileSize { get; set; }
        public DateTime? DateSaved { get; set; }
        public Guid? Uid { get; set; }
        public string Comment { get; set; }
        public string Approver { get; set; }
        public int? Approval { get; set; }
        public string Displaytxt { get; set; }
        public Guid? ObjectUid { get; set; }
    }
}
