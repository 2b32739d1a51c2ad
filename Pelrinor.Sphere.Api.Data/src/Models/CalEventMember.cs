using System;

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Пользователи в событии
    /// </summary>
    public partial class CalEventMember
    {
        /// <summary>
        /// ID (int)
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// ID события
        /// </summary>
        public int EventId { get; set; }
        /// <summary>
        /// Uid пользователя
        /// </summary>
        public Guid UserUid { get; set; }
        /// <summary>
        /// Является ли пользователь ответственным за событие
        /// </summary>
        public bool IsResponsible { get; set; }

        /// <summary>
        /// A user may be a plain member or the one responsible.
        /// </summary>
        public virtual CalEvent Event { get; set; }
        /// <summary>
        /// User linked through UserUid.
        /// </summary>
        public virtual SecUser UserU { get; set; }
    }
}
