using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Права доступа к домену-папке (вид документа) в зависимости от роли
    /// </summary>
    public partial class AppDomainRole
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Uid домена-папки
        /// </summary>
        public Guid DomainUid { get; set; }
        /// <summary>
        /// Роль
        /// </summary>
        public Guid RoleUid { get; set; }
        /// <summary>
        /// Признак запрета на действие 
        /// </summary>
        public bool IsBlock { get; set; }
    }
}
