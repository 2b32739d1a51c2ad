using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Примечания к папкам
    /// </summary>
    public partial class AppNote
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Автор записи
        /// </summary>
        public Guid AuthorUid { get; set; }
        /// <summary>
        /// Идентификатор docs_folder
        /// </summary>
        public Guid ParentUid { get; set; }
        /// <summary>
        /// Сообщение  / текст
        /// </summary>
        public string NoteTxt { get; set; }
        /// <summary>
        /// Дата записи
        /// </summary>
        public DateTime DateCreate { get; set; }
    }
}
