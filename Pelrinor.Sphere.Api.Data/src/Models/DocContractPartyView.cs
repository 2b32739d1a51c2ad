using System;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class DocContractPartyView
    {
        /// <summary>
        /// Id
        /// </summary>
        public int? Id { get; set; }

        /// <summary>
        /// Uid
        /// </summary>
        public Guid? Uid { get; set; }

        /// <summary>
        /// Uid контракта
        /// </summary>
        public Guid? ContractUid { get; set; }

        /// <summary>
        /// Uid организации-партнера
        /// </summary>
        public Guid? OrgUid { get; set; }

        /// <summary>
        /// Наименование организации
        /// </summary>
        public string OrgName { get; set; }

        /// <summary>
        /// Относится к МСП
        /// </summary>
        public bool? OrgIsMisp { get; set; }

        /// <summary>
        /// ИНН организации-партнера
        /// </summary>
        public string OrgInn { get; set; }

        /// <summary>
        /// Роль партнера по контракту
        /// </summary>
        public string Role { get; set; }

        /// <summary>
        /// Дата контракта
        /// </summary>
        public DateTime? ContractDate { get; set; }

        /// <summary>
        /// Номер контракта
        /// </summary>
        public string ContractNumber { get; set; }

        /// <summary>
        /// A missing Id becomes 0 and a missing ContractUid becomes Guid.Empty. OrgName, OrgIsMisp
        /// and OrgInn are display copies from the partner and are dropped.
        /// </summary>
        public static explicit operator DocContractParty(DocContractPartyView partyView)
        {
            return new DocContractParty
            {
                Id = partyView.Id.GetValueOrDefault(),
                Uid = partyView.Uid,
                ContractUid = partyView.ContractUid.GetValueOrDefault(),
                ContractDate = partyView.ContractDate,
                ContractNumber = partyView.ContractNumber,
                OrgUid = partyView.OrgUid,
                Role = partyView.Role,
            };
        }
    }
}
