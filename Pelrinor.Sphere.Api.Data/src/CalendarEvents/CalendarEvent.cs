/*
 * Plain data carriers for a calendar event, the people taking part in or following it, and
 * comments on it; they hold no logic. The initiator, the members and the subscribers of an event
 * share one member shape, and a comment names its author in that same shape.
 */
using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Data.CalendarEvents
{
    /// <summary>
    /// Событие календаря
    /// </summary>
    public class CalendarEvent
    {
        public int Id { get; set; }
        public Guid Uid { get; set; }
        public string Subject { get; set; }
        public string Comment { get; set; }
        public Period Period { get; set; }
        public EventMember Initiator { get; set; }
        public int StatusId { get; set; }
        public IEnumerable<EventMember> Members { get; set; }
        public IEnumerable<EventMember> Subscribers { get; set; }
    }

    /// <summary>
    /// Участник события
    /// </summary>
    public class EventMember
    {
        public int Id { get; set; }
        /// <summary>
        /// The Id of the event this member belongs to.
        /// </summary>
        public int EventId { get; set; }
        public Guid UserUid { get; set; }
        public string UserName { get; set; }
        public bool IsResponsible { get; set; }
    }

    /// <summary>
    /// Комментарий к событию
    /// </summary>
    public class EventComment
    {
        public int Id { get; set; }
        public string Comment { get; set; }
        public DateTime DateAdd { get; set; }
        public EventMember Author { get; set; }
        public int AuthorTypeId { get; set; }
    }
}
