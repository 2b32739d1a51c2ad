using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Домен-папка документа и связанные с ней отделы :Запись
    /// </summary>
    public partial class AppDomain
    {
        /// <summary>
        /// Название
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Идентификатор Uid
        /// </summary>
        public Guid Uid { get; set; }
        /// <summary>
        /// Идентификатор Id
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Категория из справочника общих код-типов (app_dict_ex; CatName=AppDomain)
        /// </summary>
        public int? CatId { get; set; }
        /// <summary>
        /// Описание папки
        /// </summary>
        public string Comment { get; set; }
    }
}
