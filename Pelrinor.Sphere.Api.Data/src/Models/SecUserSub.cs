/*
 * Links a MainUid to a SubUid with begin and end dates, an active flag, a type and the author who
 * added the link. The NotMapped ids and names are excluded from the ORM mapping and stay empty
 * until other code fills them.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class SecUserSub
    {
        public int Id { get; set; }

        public Guid? MainUid { get; set; }

        public Guid? SubUid { get; set; }

        public DateTime? DateBegin { get; set; }

        public DateTime? DateEnd { get; set; }

        public bool? IsActive { get; set; }

        public int? TypeId { get; set; }

        public DateTime? DateAdded { get; set; }

        public Guid? AuthorAddUid { get; set; }

        public string? Note { get; set; }

        [NotMapped]
        public int? MainId { get; set; }

        [NotMapped]
        public string? MainName { get; set; }

        [NotMapped]
        public int? SubId { get; set; }

        [NotMapped]
        public string? SubName { get; set; }

        [NotMapped]
        public string? AuthorAddName { get; set; }
    }
}
