/*
 * Record tied to one LpUserEmployment, with flags such as NeedSpaTreatment, NeedMedExam and
 * NeedAddMedExam, past PmoDates, a NextPmoDate, and a Factor collection whose other side is
 * LpPmoFactor.Pmo.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class LpPmo
{
    public int Id { get; set; }

    public Guid Uid { get; set; }

    public int EmploymentId { get; set; }
    
    public int WorkExp { get; set; }
    public bool NeedSpaTreatment { get; set; }

    public bool NeedAddMedExam { get; set; }

    /// <summary>
    /// PmoOnceYear is nullable while the other flags are not.
    /// </summary>
    public bool? PmoOnceYear { get; set; }

    public bool NeedMedExam { get; set; }

    public bool IsActive { get; set; }

    /// <summary>
    /// PmoDates is an array; nothing here keeps it sorted or ties NextPmoDate to it.
    /// </summary>
    public DateOnly[]? PmoDates { get; set; }

    public DateOnly? NextPmoDate { get; set; }

    public string? Comment { get; set; }
    
    /// <summary>
    /// Despite its name this is a nullable enum, not a key.
    /// </summary>
    public DataExtensions.LpPmoMedContraindications? MedContraindicationId { get; set; }
    

    public virtual LpUserEmployment Employment { get; set; } = null!;

    public virtual ICollection<LpPmoFactor> Factor { get; set; } = new HashSet<LpPmoFactor>();
}
