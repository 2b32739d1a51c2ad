/*
 * Chat message record whose fields are all nullable except Id; AuthorName is NotMapped, so it is
 * never read from or written to the database and stays null unless code fills it.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class ChatMessage
    {
        public int Id { get; set; }
        public Guid? ParentUid { get; set; }
        public string MessageText { get; set; }
        public DateTimeOffset? PostDate { get; set; }
        public Guid? AuthorUid { get; set; }
        public int? TypeId { get; set; }
        public DateTimeOffset? EditDate { get; set; }
        public bool? IsDeleted { get; set; }

        [NotMapped]
        public string AuthorName { get; set; }
    }
}
