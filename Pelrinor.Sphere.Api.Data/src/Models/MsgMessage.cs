/*
 * Stores one message sent from a sender uid to a receiver uid, with read state, retention days and
 * a reference to a related object. The unmapped name properties are not persisted. The caller must
 * fill them before casting to NotificationMessage, which reads SenderName.
 */
using Pelrinor.Sphere.Api.Data.Notifications;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class MsgMessage
    {
        #region [Base Properties]
        public int Id { get; set; }

        public Guid SenderUid { get; set; }

        public Guid RecieverUid { get; set; }

        public int TypeId { get; set; }

        public string Name { get; set; }

        public string MsgBody { get; set; }

        public DateTime DateSend { get; set; }

        public DateTime? DateRead { get; set; }

        public int StateId { get; set; }

        public int StoreDays { get; set; }

        public string ObjectPath { get; set; }

        public int ObjectTypeId { get; set; }

        public Guid? ObjectUid { get; set; }

        public string SphereLink { get; set; }
        #endregion

        #region [Auxilary Properties]
        [NotMapped]
        public string SenderName { get; set; }

        [NotMapped]
        public string RecieverName { get; set; }

        /// <summary>
        /// Read-only alias that returns SphereLink; it is marked obsolete and unmapped, so it adds
        /// no column.
        /// </summary>
        [NotMapped, Obsolete("For old agent client")]
        public string Sphere_id  => SphereLink;
        #endregion

        /// <summary>
        /// Renames as it copies: Name becomes Subject, MsgBody becomes Body and SphereLink becomes
        /// ObjectReference. Receiver, state, read date and retention are not carried over.
        /// </summary>
        public static explicit operator NotificationMessage(MsgMessage message) =>
            new NotificationMessage
            {
                Id = message.Id,
                Subject = message.Name,
                Body = message.MsgBody,
                DateSend = message.DateSend,
                SenderName = message.SenderName,
                ObjectUid = message.ObjectUid,
                ObjectReference = message.SphereLink
            };
    }
}
