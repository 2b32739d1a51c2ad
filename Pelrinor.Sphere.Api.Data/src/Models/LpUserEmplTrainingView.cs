/*
 * Holds a training certification record for one employment, flattened together with workplace,
 * organisation, department, domain and employee details. Only Id, CertificationDate and HasChanges
 * belong to the record itself. The explicit conversion builds an LpUserEmplTraining from those
 * three plus the employment id.
 */
using Pelrinor.Sphere.Api.Data.DataExtensions;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class LpUserEmplTrainingView
    {
        #region [Base Properties]
        public int? Id { get; set; }

        public DateOnly? CertificationDate { get; set; }
        #endregion

        #region [Auxilary Properties]
        public int? WorkplaceId { get; set; }

        public string WorkplaceJobTitle { get; set; }

        public bool? WorkplaceIsHead { get; set; }

        public string WorkplaceNumber { get; set; }

        public string WorkplacePhoneNumber { get; set; }

        public int? OrgId { get; set; }

        public string OrgName { get; set; }

        public string OrgBranchAddress { get; set; }

        public int? DepartmentId { get; set; }

        public string DepartmentCode { get; set; }

        public string DepartmentName { get; set; }

        public int? DepDomainId { get; set; }

        public string DepDomainCode { get; set; }

        public string DepDomainName { get; set; }

        public int? UserId { get; set; }

        public string UserFirstName { get; set; }

        public string UserLastName { get; set; }

        public string UserMiddleName { get; set; }

        public bool? UserIsMale { get; set; }

        public DateOnly? UserDateOfBirth { get; set; }

        public string UserSnils { get; set; }

        public string UserMedPolicyNumber { get; set; }

        public string UserRegistrationAddress { get; set; }

        /// <summary>
        /// Source of LpUserEmplTraining.EmploymentId; when null the entity gets employment id 0.
        /// </summary>
        public int? UserEmploymentId { get; set; }

        public string UserEmploymentPersonnelNumber { get; set; }

        public bool? UserEmploymentIsPrimary { get; set; }

        public DateOnly? UserEmploymentDate { get; set; }

        public bool? HasChanges { get; set; }
        #endregion

        /// <summary>
        /// For a view with Id = 7, HasChanges = null and UserEmploymentId = null, the result has Id
        /// 7, HasChanges false and EmploymentId 0. A null CertificationDate stays null, and no
        /// other auxiliary value is copied.
        /// </summary>
        public static explicit operator LpUserEmplTraining(LpUserEmplTrainingView view) =>
            new LpUserEmplTraining
            {
                Id = view.Id.GetValueOrDefault(),
                CertificationDate = view.CertificationDate,
                HasChanges = view.HasChanges.GetValueOrDefault(),
                EmploymentId = view.UserEmploymentId.GetValueOrDefault()
            };
    }
}
