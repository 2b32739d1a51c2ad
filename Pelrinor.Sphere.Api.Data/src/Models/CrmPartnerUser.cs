using System;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class CrmPartnerUser
    {
        /// <summary>
        /// ID (int)
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Uid
        /// </summary>
        public Guid? Uid { get; set; }
        /// <summary>
        /// Фамилия
        /// </summary>
        public string Lastname { get; set; }
        /// <summary>
        /// Имя
        /// </summary>
        public string Firstname { get; set; }
        /// <summary>
        /// Отчество
        /// </summary>
        public string Middlename { get; set; }
        /// <summary>
        /// Должность
        /// </summary>
        public string JobRole { get; set; }
        /// <summary>
        /// Контактная информация (на дату заполнения)
        /// </summary>
        public string Contacts { get; set; }
        /// <summary>
        /// Произвольный текст
        /// </summary>
        public string Comment { get; set; }
        /// <summary>
        /// Uid компании-подрядчика
        /// </summary>
        public Guid? PartnerUid { get; set; }
        /// <summary>
        /// Отображаемое имя
        /// </summary>
        public string Displaytxt { get; set; }
        /// <summary>
        /// Полное имя
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Company joined through PartnerUid; null when the person has no company.
        /// </summary>
        public virtual CrmPartner PartnerU { get; set; }
    }
}
