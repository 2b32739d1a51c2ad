using System;
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class CrmPartner
    {
        /// <summary>
        /// Collections start empty so navigation code can add to them without null checks.
        /// </summary>
        public CrmPartner()
        {
            CrmPartnerUser = new HashSet<CrmPartnerUser>();
            DocContractParty = new HashSet<DocContractParty>();
            DocLetterParticipant = new HashSet<DocLetterParticipant>();
        }

        /// <summary>
        /// ID (int)
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Uid
        /// </summary>
        public Guid Uid { get; set; }
        /// <summary>
        /// Краткое название
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Полное название
        /// </summary>
        public string FullName { get; set; }
        /// <summary>
        /// ИНН
        /// </summary>
        public string Inn { get; set; }
        /// <summary>
        /// КПП
        /// </summary>
        public string Kpp { get; set; }
        /// <summary>
        /// Юридический адрес
        /// </summary>
        public string Uadress { get; set; }
        /// <summary>
        /// Фактический адрес
        /// </summary>
        public string Fadress { get; set; }
        /// <summary>
        /// Замена для Fadress и Uadress при отдельной локации
        /// </summary>
        public string Location { get; set; }
        /// <summary>
        /// E-mail организации
        /// </summary>
        public string Email { get; set; }
        /// <summary>
        /// Веб-адрес
        /// </summary>
        public string Webadress { get; set; }
        /// <summary>
        /// Контактная информация (на дату заполнения)
        /// </summary>
        public string Contacts { get; set; }
        /// <summary>
        /// Произвольный текст
        /// </summary>
        public string Comments { get; set; }
        /// <summary>
        /// Телефон
        /// </summary>
        public string Tel { get; set; }
        /// <summary>
        /// Факс
        /// </summary>
        public string Fax { get; set; }
        /// <summary>
        /// Код ОКПО для организации
        /// </summary>
        public string Okpo { get; set; }
        /// <summary>
        /// ОГРН
        /// </summary>
        public string Ogrn { get; set; }
        /// <summary>
        /// ОКВЭД
        /// </summary>
        public string Okved { get; set; }
        /// <summary>
        /// Flag set by the MISP check; MispCheckDate and MispComments hold its date and result.
        /// </summary>
        public bool Misp { get; set; }
        /// <summary>
        /// Uid подрядчика в 1с
        /// </summary>
        public string IntegrationUid { get; set; }
        /// <summary>
        /// Дата последней проверки в системе МИСП
        /// </summary>
        public DateTime? MispCheckDate { get; set; }
        /// <summary>
        /// Комментарии по результатам проверки на МИСП
        /// </summary>
        public string MispComments { get; set; }
        /// <summary>
        /// Для связи с др. системами (1С, ERP и т.п.)
        /// </summary>
        public Guid? ExternalUid { get; set; }
        /// <summary>
        /// Сотрудник принимает участие в выпуске документов и изменениях в них 
        /// </summary>
        public int? IsActive { get; set; }
        /// <summary>
        /// Авто, кто добавил запись
        /// </summary>
        public Guid? AuthorUid { get; set; }
        /// <summary>
        /// Авто, когда добавлена/изменена запись
        /// </summary>
        public DateTime? DateAdd { get; set; }
        /// <summary>
        /// Ссылка на тип организация
        /// </summary>
        public int? OrgTypeId { get; set; }

        /// <summary>
        /// User who added the record, through AuthorUid.
        /// </summary>
        public virtual SecUser AuthorU { get; set; }
        /// <summary>
        /// Organization type through OrgTypeId; null when untyped.
        /// </summary>
        public virtual CrmPartnerType OrgType { get; set; }
        /// <summary>
        /// Contact people of this partner.
        /// </summary>
        public virtual ICollection<CrmPartnerUser> CrmPartnerUser { get; set; }
        /// <summary>
        /// Contract parties this partner appears as.
        /// </summary>
        public virtual ICollection<DocContractParty> DocContractParty { get; set; }
        /// <summary>
        /// Letter participants this partner appears as.
        /// </summary>
        public virtual ICollection<DocLetterParticipant> DocLetterParticipant { get; set; }
    }
}
