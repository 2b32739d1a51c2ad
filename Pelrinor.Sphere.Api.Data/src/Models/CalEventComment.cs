/*
 * Database entity for a comment on a calendar event, with explicit casts to and from EventComment
 * that copy the id, author type, text and date and map the author between a Guid and an
 * EventMember.
 */
#nullable disable

using Pelrinor.Sphere.Api.Data.CalendarEvents;
using System;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class CalEventComment
    {
        public int Id { get; set; }
        public string Comment { get; set; }
        public DateTime DateAdd { get; set; }
        public Guid? AuthorUid { get; set; }
        public int AuthorTypeId { get; set; }
        public int EventId { get; set; }

        public virtual SecUser AuthorU { get; set; }
        public virtual CalEvent Event { get; set; }

        /// <summary>
        /// EventId stays 0 and Event stays null here; a missing Author gives a null AuthorUid.
        /// </summary>
        public static explicit operator CalEventComment(EventComment comment)
        {
            return new CalEventComment
            {
                Id = comment.Id,
                AuthorTypeId = comment.AuthorTypeId,
                AuthorUid = comment.Author?.UserUid,
                Comment = comment.Comment,
                DateAdd = comment.DateAdd
            };
        }

        /// <summary>
        /// A null AuthorUid still yields an Author holding Guid.Empty, so a comment with no author
        /// does not come back with a null Author.
        /// </summary>
        public static explicit operator EventComment(CalEventComment comment)
        {
            return new EventComment
            {
                Id = comment.Id,
                AuthorTypeId = comment.AuthorTypeId,
                Author = new EventMember { UserUid = comment.AuthorUid!.GetValueOrDefault() },
                Comment = comment.Comment,
                DateAdd = comment.DateAdd
            };
        }
    }
}
