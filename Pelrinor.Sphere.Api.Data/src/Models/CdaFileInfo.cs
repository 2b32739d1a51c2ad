/*
 * Links a file Uid to an optional source Uid, with an archived flag and a three-state IsSigned in
 * which null is distinct from false.
 */
using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class CdaFileInfo
    {
        public int Id { get; set; }
        public Guid Uid { get; set; }
        public bool? IsSigned { get; set; }
        public bool IsArchived { get; set; }
        public Guid FileUid { get; set; }
        public Guid? SourceUid { get; set; }
    }
}
