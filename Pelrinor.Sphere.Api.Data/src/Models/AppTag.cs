using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    ///  Справочник тегов объектов
    /// </summary>
    public partial class AppTag
    {
        /// <summary>
        ///  Идентификатор в БД
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        ///  Uid записи
        /// </summary>
        public Guid? Uid { get; set; }
        /// <summary>
        ///  Название
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        ///  Текст комментария
        /// </summary>
        public string Comment { get; set; }
    }
}
