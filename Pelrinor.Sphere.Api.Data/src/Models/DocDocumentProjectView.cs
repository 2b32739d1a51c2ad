/*
 * Same link columns as DocDocumentProject, but with a nullable Id, plus the text Projectname.
 */
using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class DocDocumentProjectView
    {
        public int? Id { get; set; }
        public Guid? DocUid { get; set; }
        public Guid? ProUid { get; set; }
        public string Projectname { get; set; }
    }
}
