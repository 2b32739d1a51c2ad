/*
 * Audit row for an action on a file: the user fields, the file, document and version Guids and
 * names, a FileActionType code, SystemInfo text, UserNotValid and DateSaved. All columns are
 * nullable.
 */
using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class DocFileAuditView
    {
        public string AuthorName { get; set; }
        public Guid? UserUid { get; set; }
        public string UserName { get; set; }
        public Guid? FileUid { get; set; }
        public Guid? DocUid { get; set; }
        public Guid? DocVersUid { get; set; }
        public string FileName { get; set; }
        public string DocName { get; set; }
        public string SystemInfo { get; set; }
        public bool? UserNotValid { get; set; }
        public DateTime? DateSaved { get; set; }
        public int? FileActionType { get; set; }
    }
}
