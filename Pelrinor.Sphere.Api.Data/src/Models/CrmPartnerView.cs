using System;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class CrmPartnerView
    {
        /// <summary>
        /// Id партнера
        /// </summary>
        public int? Id { get; set; }

        /// <summary>
        /// Uid партнера
        /// </summary>
        public Guid? Uid { get; set; }

        /// <summary>
        /// Краткое наименование партнера
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Полное наименование партнера
        /// </summary>
        public string FullName { get; set; }

        /// <summary>
        /// Краткое наименование партнера для отображения (может отличаться от Name)
        /// </summary>
        public string NameView { get; set; }

        /// <summary>
        /// Полное наименование партнера для отображения (может отличаться от FullName)
        /// </summary>
        public string FullNameView { get; set; }

        /// <summary>
        /// ИНН партнера
        /// </summary>
        public string Inn { get; set; }

        /// <summary>
        /// КПП партнера
        /// </summary>
        public string Kpp { get; set; }

        public string Uadress { get; set; }

        public string Fadress { get; set; }

        public string Location { get; set; }

        public string Email { get; set; }

        public string Webadress { get; set; }

        public string Contacts { get; set; }

        public string Comments { get; set; }

        public string Tel { get; set; }

        public string Fax { get; set; }

        public string Okpo { get; set; }

        public string Ogrn { get; set; }

        public string Okved { get; set; }

        public bool? Misp { get; set; }

        public string IntegrationUid { get; set; }

        public DateTime? MispCheckDate { get; set; }

        public string MispComments { get; set; }

        public Guid? ExternalUid { get; set; }

        /// <summary>
        /// Флаг действующий/устаревший партнер (1 - актуальный, 0 - устаревший)
        /// </summary>
        public int? IsActive { get; set; }

        /// <summary>
        /// Uid сотрудника, который разместил партнера в системе
        /// </summary>
        public Guid? AuthorUid { get; set; }

        /// <summary>
        /// Отображаемое имя (ФИО) автора
        /// </summary>
        public string AuthorName { get; set; }

        /// <summary>
        /// Дата создания записи о партнере (ставится программно)
        /// </summary>
        public DateTime? DateAdd { get; set; }

        /// <summary>
        /// Id типа организации
        /// </summary>
        public int? OrgTypeId { get; set; }

        /// <summary>
        /// Returns null for a null view rather than throwing. Missing Id and Misp become 0 and
        /// false, and a missing Uid becomes Guid.Empty. NameView, FullNameView and AuthorName have
        /// no counterpart and are dropped.
        /// </summary>
        public static implicit operator CrmPartner(CrmPartnerView partnerView)
        {
            if (partnerView == null)
            {
                return null;
            }

            return new CrmPartner
            {
                AuthorUid = partnerView.AuthorUid,
                Comments = partnerView.Comments,
                Contacts = partnerView.Contacts,
                Email = partnerView.Email,
                ExternalUid = partnerView.ExternalUid,
                Fadress = partnerView.Fadress,
                Fax = partnerView.Fax,
                FullName = partnerView.FullName,
                Id = partnerView.Id.GetValueOrDefault(),
                Inn = partnerView.Inn,
                IntegrationUid = partnerView.IntegrationUid,
                IsActive = partnerView.IsActive,
                Kpp = partnerView.Kpp,
                Location = partnerView.Location,
                Misp = partnerView.Misp.GetValueOrDefault(),
                MispCheckDate = partnerView.MispCheckDate,
                MispComments = partnerView.MispComments,
                Name = partnerView.Name,
                Ogrn = partnerView.Ogrn,
                Okpo = partnerView.Okpo,
                Okved = partnerView.Okved,
                Tel = partnerView.Tel,
                Uadress = partnerView.Uadress,
                Uid = partnerView.Uid.GetValueOrDefault(),
                Webadress = partnerView.Webadress,
                DateAdd = partnerView.DateAdd,
                OrgTypeId = partnerView.OrgTypeId,
            };
        }
    }
}
