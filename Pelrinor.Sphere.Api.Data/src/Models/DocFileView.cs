/*
 * File row with a name, a long FileSize, a save date, a Uid, a comment, Displaytxt and ObjectUid;
 * every column may be null.
 */
using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class DocFileView
    {
        public string Name { get; set; }
        public long? FileSize { get; set; }
        public DateTime? DateSaved { get; set; }
        public Guid? Uid { get; set; }
        public string Comment { get; set; }
        public string Displaytxt { get; set; }
        public Guid? ObjectUid { get; set; }
    }
}
