/*
 * Holds a LastNumber counter together with an org unit, a direction, a start date and an active
 * flag; every column except Id may be null.
 */
using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class DocDocumentNumering
    {
        public int Id { get; set; }
        public int? OrgUnitId { get; set; }
        public int? DirectionId { get; set; }
        public int? LastNumber { get; set; }
        public DateTime? DateBegin { get; set; }
        public bool? IsActive { get; set; }
    }
}
