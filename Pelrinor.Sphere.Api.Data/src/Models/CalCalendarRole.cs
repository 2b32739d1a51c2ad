using System;

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Связь с ролями
    /// </summary>
    public partial class CalCalendarRole
    {
        /// <summary>
        /// ID (int)
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Uid календаря
        /// </summary>
        public int CalendarId { get; set; }
        /// <summary>
        /// Uid роли
        /// </summary>
        public Guid RoleUid { get; set; }
        /// <summary>
        /// Уровень доступа
        /// </summary>
        public int AccessMode { get; set; }

        /// <summary>
        /// CalendarId is an int Id, not a Uid.
        /// </summary>
        public virtual CalCalendar Calendar { get; set; }
        /// <summary>
        /// Role the access level applies to.
        /// </summary>
        public virtual SecRole RoleU { get; set; }
    }
}
