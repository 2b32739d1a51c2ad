using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class BoardTaskLogs
    {
        /// <summary>
        /// ID (int)
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Task whose property changed.
        /// </summary>
        public int TaskId { get; set; }
        /// <summary>
        /// Имя свойства у которого изменилось значение
        /// </summary>
        public string PropertyName { get; set; }
        /// <summary>
        /// Старое значение, до изменения
        /// </summary>
        public string OldValue { get; set; }
        /// <summary>
        /// Новое значение, после изменения
        /// </summary>
        public string NewValue { get; set; }
        /// <summary>
        /// Uid автора записи
        /// </summary>
        public Guid AuthorUid { get; set; }
        /// <summary>
        /// Дата изменения
        /// </summary>
        public DateTime ChangeDate { get; set; }

        /// <summary>
        /// User who made the change, through AuthorUid.
        /// </summary>
        public virtual SecUser AuthorU { get; set; }
    }
}
