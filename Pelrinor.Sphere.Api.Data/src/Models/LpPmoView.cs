/*
 * Holds one flattened row that combines a periodic medical examination record (the base
 * properties) with workplace, branch, department, domain and employee details (the auxiliary
 * properties), plus its factor list and list placement. The explicit conversion to LpPmo keeps the
 * base values and the factors. It drops the auxiliary columns, ListId and ListStateId, so those
 * values exist only on the view. Callers fill a view, then cast it with (LpPmo)view to get the
 * entity.
 */
using Pelrinor.Sphere.Api.Data.DataExtensions;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class LpPmoView
    {
        /// <summary>
        /// Enumerated once by ToArray during conversion, so it must be non-null at that point;
        /// Enumerable.ToArray throws ArgumentNullException on a null source.
        /// </summary>
        public virtual IEnumerable<LpPmoFactor> Factor { get; set; }

        public virtual int? ListId { get; set; }

        public virtual LpPmoListState? ListStateId { get; set; }

        /// <summary>
        /// Missing nullable values collapse to their type default. For a view with Id = null,
        /// IsActive = null and WorkExp = 12, the result has Id 0, IsActive false and WorkExp 12.
        /// MedContraindicationId, PmoOnceYear and NextPmoDate keep their nulls. PmoDates is
        /// assigned as the same array reference, so later changes to its elements show in both
        /// objects.
        /// </summary>
        public static explicit operator LpPmo(LpPmoView view) =>
            new LpPmo
            {
                Id = view.Id.GetValueOrDefault(),
                Uid = view.Uid.GetValueOrDefault(),
                IsActive = view.IsActive.GetValueOrDefault(),
                EmploymentId = view.EmploymentId.GetValueOrDefault(),
                WorkExp = view.WorkExp.GetValueOrDefault(),
                MedContraindicationId = view.MedContraindicationId,
                NeedSpaTreatment = view.NeedSpaTreatment.GetValueOrDefault(),
                NeedAddMedExam = view.NeedAddMedExam.GetValueOrDefault(),
                PmoOnceYear = view.PmoOnceYear,
                NeedMedExam = view.NeedMedExam.GetValueOrDefault(),
                Comment = view.Comment,
                PmoDates = view.PmoDates,
                NextPmoDate = view.NextPmoDate,
                Factor = view.Factor.ToArray()
            };

        #region [Base Properties]
        public int? Id { get; set; }

        public Guid? Uid { get; set; }

        public string Comment { get; set; }

        public bool? IsActive { get; set; }

        public int? WorkExp { get; set; }

        public LpPmoMedContraindications? MedContraindicationId { get; set; }

        public bool? NeedSpaTreatment { get; set; }

        public bool? NeedAddMedExam { get; set; }

        public bool? PmoOnceYear { get; set; }

        public bool? NeedMedExam { get; set; }

        public int? EmploymentId { get; set; }

        public DateOnly[] PmoDates { get; set; }

        public DateOnly? NextPmoDate { get; set; }
        #endregion

        #region [Aux Properties]
        public int? WorkplaceId { get; set; }

        public string WorkplaceJobTitle { get; set; }

        public bool? WorkplaceIsHead { get; set; }

        public string WorkplaceNumber { get; set; }

        public string WorkplacePhoneNumber { get; set; }

        public int? OrgBranchId { get; set; }

        public string OrgBranchName { get; set; }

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

        public string UserEmploymentPersonnelNumber { get; set; }

        public bool? UserEmploymentIsPrimary { get; set; }

        public DateOnly? UserEmploymentDate { get; set; }
        #endregion
    }
}
