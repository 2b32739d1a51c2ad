/*
 * Flat copy of one LpPmo together with values from its employment, user, workplace, domain,
 * department and branch, named by source prefix. It holds those values without foreign keys to the
 * source rows, so the copied values stay as stored here.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class LpPmoSnapshot
{
    public int Id { get; set; }

    public string? Comment { get; set; }

    public int? ListSnapshotId { get; set; }
    
    /// <summary>
    /// Factor is one required string, not a collection of LpPmoFactor; its text format is not
    /// defined here.
    /// </summary>
    public string Factor { get; set; } = null!;
    
    public int WorkExp { get; set; }
    
    public DateOnly[]? PmoDates { get; set; }

    public DateOnly? NextPmoDate { get; set; }

    public bool? PmoOnceYear { get; set; }

    public bool? IsActive { get; set; }

    public bool NeedSpaTreatment { get; set; }

    public bool NeedAddMedExam { get; set; }

    public bool NeedMedExam { get; set; }

    /// <summary>
    /// Required strings here start as null through null!, which only silences the compiler, so a
    /// new instance holds null until assigned.
    /// </summary>
    public string EmploymentPersonnelNumber { get; set; } = null!;
    
    public bool? EmploymentIsPrimary { get; set; }

    public DateOnly? EmploymentDate { get; set; }

    public string? UserFirstName { get; set; }

    public string? UserLastName { get; set; }

    public string? UserMiddleName { get; set; }

    public bool? UserIsMale { get; set; }

    public DateOnly? UserDateOfBirth { get; set; }

    public string? UserSnils { get; set; }

    public string? UserMedPolicyNumber { get; set; }

    public string? UserRegistrationAddress { get; set; }

    public string WorkplaceNumber { get; set; } = null!;

    public string WorkplaceJobTitle { get; set; } = null!;

    public bool WorkplaceIsHead { get; set; }

    public string? WorkplacePhoneNumber { get; set; }

    public string? WorkplaceAddress { get; set; }
    
    public string DomainCode { get; set; } = null!;

    public string DomainName { get; set; } = null!;

    public string DepartmentCode { get; set; } = null!;

    public string DepartmentName { get; set; } = null!;

    /// <summary>
    /// OrgName is required and OrgAddress optional, matching LpOrgBranch's required Name and
    /// optional Address.
    /// </summary>
    public string OrgName { get; set; } = null!;
    
    public string? OrgAddress { get; set; }
    
    /// <summary>
    /// Nullable enum, the same type as LpPmo.MedContraindicationId.
    /// </summary>
    public DataExtensions.LpPmoMedContraindications? MedContraindicationId { get; set; }
    /// <summary>
    /// Optional parent snapshot, reached through the nullable ListSnapshotId.
    /// </summary>
    public virtual LpPmoListSnapshot? ListSnapshot { get; set; }
}
