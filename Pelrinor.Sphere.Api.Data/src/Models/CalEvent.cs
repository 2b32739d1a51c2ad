/*
 * Database entity for a calendar event, with explicit casts to and from the CalendarEvent model
 * that move the scalar fields, turn the begin and end pair into a Period, and turn the initiator
 * Guid into an EventMember. The calendar, comment, member and subscriber links are not carried in
 * either direction.
 */
#nullable disable

using Pelrinor.Sphere.Api.Data.CalendarEvents;
using System;
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class CalEvent
    {
        public CalEvent()
        {
            CalEventComment = new HashSet<CalEventComment>();
            CalEventMember = new HashSet<CalEventMember>();
            CalEventSubscriber = new HashSet<CalEventSubscriber>();
        }

        public int Id { get; set; }
        public Guid Uid { get; set; }
        public string Subject { get; set; }
        public string Comment { get; set; }
        public DateTime? DateBegin { get; set; }
        public DateTime? DateEnd { get; set; }
        public int StatusId { get; set; }
        public int? CalendarId { get; set; }
        public Guid InitiatorUid { get; set; }

        public virtual CalCalendar Calendar { get; set; }
        public virtual SecUser InitiatorU { get; set; }
        public virtual ICollection<CalEventComment> CalEventComment { get; set; }
        public virtual ICollection<CalEventMember> CalEventMember { get; set; }
        public virtual ICollection<CalEventSubscriber> CalEventSubscriber { get; set; }

        /// <summary>
        /// Casting DateTime? to DateTimeOffset? keeps null as null; a value of Utc kind gets a zero
        /// offset and any other kind gets the local machine's offset. The initiator member holds
        /// only its UserUid.
        /// </summary>
        public static explicit operator CalendarEvent(CalEvent calendarEvent)
        {
            return new CalendarEvent
            {
                Comment = calendarEvent.Comment,
                Period = new Period((DateTimeOffset?)calendarEvent.DateBegin, (DateTimeOffset?)calendarEvent.DateEnd),
                Id = calendarEvent.Id,
                Initiator = new EventMember { UserUid = calendarEvent.InitiatorUid },
                Subject = calendarEvent.Subject,
                StatusId = calendarEvent.StatusId
            };
        }

        /// <summary>
        /// Period has to be non-null. A missing start or end becomes DateTime.MinValue rather than
        /// null, and .DateTime drops the offset, keeping the clock time as written. A null
        /// Initiator gives Guid.Empty.
        /// </summary>
        public static explicit operator CalEvent(CalendarEvent calendarEvent)
        {
            return new CalEvent
            {
                Comment = calendarEvent.Comment,
                DateBegin = calendarEvent.Period.Start.GetValueOrDefault().DateTime,
                DateEnd = calendarEvent.Period.End.GetValueOrDefault().DateTime,
                Id = calendarEvent.Id,
                InitiatorUid = calendarEvent.Initiator?.UserUid ?? Guid.Empty,
                Subject = calendarEvent.Subject,
                StatusId = calendarEvent.StatusId
            };
        }
    }
}
