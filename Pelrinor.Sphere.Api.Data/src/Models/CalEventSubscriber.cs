/*
 * Database entity linking a user to a calendar event as a subscriber, built in one direction only,
 * from an EventMember.
 */
#nullable disable

using Pelrinor.Sphere.Api.Data.CalendarEvents;
using System;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class CalEventSubscriber
    {
        public int Id { get; set; }
        public int EventId { get; set; }
        public Guid UserUid { get; set; }

        public virtual CalEvent Event { get; set; }
        public virtual SecUser UserU { get; set; }

        /// <summary>
        /// Copies only Id and UserUid; EventId stays 0 and both navigations stay null.
        /// </summary>
        public static explicit operator CalEventSubscriber(EventMember subscriber)
        {
            return new CalEventSubscriber
            {
                Id = subscriber.Id,
                UserUid = subscriber.UserUid
            };
        }
    }
}
