using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Связанные с доменом получатели уведомлений о новых документах 
    /// </summary>
    public partial class AppDomainDocDept
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Домен-папка, например входящие документы из подрядных организаций 
        /// </summary>
        public Guid DomainUid { get; set; }
        /// <summary>
        /// Uid отдела в который приходит документ (в котором получается контролирующими его сотрудниками) 
        /// </summary>
        public Guid DocDeptUid { get; set; }
        /// <summary>
        /// Порядковый номер
        /// </summary>
        public int? Order { get; set; }
    }
}
