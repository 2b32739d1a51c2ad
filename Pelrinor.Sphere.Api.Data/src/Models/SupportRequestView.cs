/*
 * Carries a support request in view form, with the names of its initiator and responsible, and
 * casts explicitly to the SupportRequest entity.
 */
using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class SupportRequestView
    {
        public int Id { get; set; }

        public string Topic { get; set; }

        public int TypeId { get; set; }

        public int StatusId { get; set; }

        public Guid InitiatorUid { get; set; }

        public string InitiatorName { get; set; }

        public Guid? ResponsibleUid { get; set; }

        public string? ResponsibleName { get; set; }

        public DateTimeOffset DateAdd { get; set; }

        public string Comment { get; set; }

        /// <summary>
        /// Copies the ids, topic, type, status, date and comment one to one; InitiatorName and
        /// ResponsibleName have no target and are dropped.
        /// </summary>
        public static explicit operator SupportRequest(SupportRequestView view)
        {
            return new SupportRequest
            {
                Id = view.Id,
                Topic = view.Topic,
                TypeId = view.TypeId,
                StatusId = view.StatusId,
                InitiatorUid = view.InitiatorUid,
                ResponsibleUid = view.ResponsibleUid,
                DateAdd = view.DateAdd,
                Comment = view.Comment
            };
        }
    }
}
