/*
 * Carries one working-conditions card record: identifiers, dates, a class value and a long set of
 * yes/no flags, joined with workplace, branch, department, domain and employee details from a
 * single flattened source. The explicit conversion to LpSout copies the card's own values and the
 * workplace id. Every other auxiliary value stays on the view only. Most identifiers and every
 * flag are non-nullable here, so the conversion assigns them directly without applying defaults.
 */
using Pelrinor.Sphere.Api.Data.DataExtensions;

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Base properties describe the card itself, while auxiliary properties only add context from
    /// the workplace, organisation and employee for reading.
    /// </summary>
    public class LpSoutView
    {
        #region [Base Properties]
        public int Id { get; set; }

        /// <summary>
        /// Held as a nullable integer rather than a date type, and passed to LpSout unchanged,
        /// including null.
        /// </summary>
        public int? VerificationDate { get; set; }

        public string CardNumber { get; set; }

        public DateOnly? DeclarationDate { get; set; }

        /// <summary>
        /// Nullable double, so a fractional value fits; null passes through the conversion as null.
        /// </summary>
        public double? ClassOfConditions { get; set; }

        public bool HasChemical { get; set; }

        public bool HasBiological { get; set; }

        public bool HasAerosol { get; set; }

        public bool HasNoise { get; set; }

        public bool HasInfrosound { get; set; }

        public bool HasUltrasonic { get; set; }

        public bool HasCommonVibration { get; set; }

        public bool HasLocalVibration { get; set; }

        public bool HasNonIonizingRadiation { get; set; }

        public bool HasIonizingRadiation { get; set; }

        public bool HasMicroclimate { get; set; }

        public bool HasLightEnvironment { get; set; }

        public bool HasSeverityOfLabor { get; set; }

        public bool HasIntensityOfLabor { get; set; }

        public bool HasIncreasedWages { get; set; }

        public bool HasExtraVacation { get; set; }

        public bool HasShortWorkDay { get; set; }

        public bool HasMilk { get; set; }

        public bool HasPensionFirst { get; set; }

        public bool HasPensionSecond { get; set; }

        public bool HasMedicalCheckup { get; set; }

        public int? PrevWorkplaceId { get; set; }

        /// <summary>
        /// Plain bool, so a row without changes reads false; the value is copied to LpSout as is.
        /// </summary>
        public bool HasChanges { get; set; }

        /// <summary>
        /// Kept as a single string and copied to LpSout without parsing.
        /// </summary>
        public string ProfRiskMap { get; set; }
        #endregion

        #region [Auxilary Properties]
        /// <summary>
        /// The only auxiliary value the conversion carries over, where it is set as
        /// LpSout.WorkplaceId.
        /// </summary>
        public int WorkplaceId { get; set; }

        public string WorkplaceJobTitle { get; set; }

        public bool WorkplaceIsHead { get; set; }

        public string WorkplaceNumber { get; set; }

        public string WorkplaceOldNumber { get; set; }

        public string WorkplacePhoneNumber { get; set; }

        public int OrgBranchId { get; set; }

        public string OrgBranchName { get; set; }

        public string OrgBranchAddress { get; set; }

        public int DepartmentId { get; set; }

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

        public int? UserEmploymentId { get; set; }

        public string UserEmploymentPersonnelNumber { get; set; }

        public bool? UserEmploymentIsPrimary { get; set; }

        public DateOnly? UserEmploymentDate { get; set; }
        #endregion

        /// <summary>
        /// Copies field by field with no defaults applied, because the nullability of each source
        /// member matches what is assigned. The view must not be null, since the first member
        /// access would throw NullReferenceException. Flags are listed alphabetically here, not in
        /// declaration order, so when adding a flag check both lists to keep them in step.
        /// </summary>
        public static explicit operator LpSout(LpSoutView view) =>
            new LpSout
            {
                Id = view.Id,
                VerificationDate = view.VerificationDate,
                WorkplaceId = view.WorkplaceId,
                CardNumber = view.CardNumber,
                ClassOfConditions = view.ClassOfConditions,
                DeclarationDate = view.DeclarationDate,
                ProfRiskMap = view.ProfRiskMap,
                HasAerosol = view.HasAerosol,
                HasBiological = view.HasBiological,
                HasChanges = view.HasChanges,
                HasChemical = view.HasChemical,
                HasCommonVibration = view.HasCommonVibration,
                HasExtraVacation = view.HasExtraVacation,
                HasIncreasedWages = view.HasIncreasedWages,
                HasInfrosound = view.HasInfrosound,
                HasIntensityOfLabor = view.HasIntensityOfLabor,
                HasIonizingRadiation = view.HasIonizingRadiation,
                HasLightEnvironment = view.HasLightEnvironment,
                HasLocalVibration = view.HasLocalVibration,
                HasMedicalCheckup = view.HasMedicalCheckup,
                HasMicroclimate = view.HasMicroclimate,
                HasMilk = view.HasMilk,
                HasNoise = view.HasNoise,
                HasNonIonizingRadiation = view.HasNonIonizingRadiation,
                HasPensionFirst = view.HasPensionFirst,
                HasPensionSecond = view.HasPensionSecond,
                HasSeverityOfLabor = view.HasSeverityOfLabor,
                HasShortWorkDay = view.HasShortWorkDay,
                HasUltrasonic = view.HasUltrasonic
            };
    }
}
