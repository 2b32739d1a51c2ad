/*
 * Each participant carries a role, an optional organization, unit and employee, a participant
 * type, BsoNum and a delivery type. LetterU, OrgU and UnitU reference a DocLetter, a CrmPartner
 * and an OrgUnit.
 */
using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Участники письма
    /// </summary>
    public partial class DocLetterParticipant
    {
        public int Id { get; set; }
        public Guid? Uid { get; set; }
        /// <summary>
        /// LetterUid and RoleTypeId are non-nullable, so when they are never set they hold
        /// Guid.Empty and 0.
        /// </summary>
        public Guid LetterUid { get; set; }
        public int RoleTypeId { get; set; }
        public Guid? OrgUid { get; set; }
        public Guid? UnitUid { get; set; }
        public Guid? EmployeeUid { get; set; }
        public string EmployeeName { get; set; }
        public int? ParticipantType { get; set; }
        public string BsoNum { get; set; }
        public int? DeliveryType { get; set; }

        public virtual DocLetter LetterU { get; set; }
        public virtual CrmPartner OrgU { get; set; }
        public virtual OrgUnit UnitU { get; set; }
    }
}
