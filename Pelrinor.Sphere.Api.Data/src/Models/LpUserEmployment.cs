/*
 * One employment of an LpUser at an LpWorkplace through UserId and WorkplaceId, with personnel
 * number, primary flag and employment date, plus a training record and LpPmo records.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class LpUserEmployment
{
    public int Id { get; set; }

    public string PersonnelNumber { get; set; } = null!;

    /// <summary>
    /// IsPrimary is nullable, so null is possible beside true and false.
    /// </summary>
    public bool? IsPrimary { get; set; }

    public DateOnly? EmploymentDate { get; set; }

    public int UserId { get; set; }

    public int WorkplaceId { get; set; }

    public virtual LpUser User { get; set; } = null!;

    public virtual LpWorkplace Workplace { get; set; } = null!;
    
    /// <summary>
    /// LpUserEmplTraining is a single reference declared non-nullable but starting as null through
    /// null!.
    /// </summary>
    public virtual LpUserEmplTraining LpUserEmplTraining { get; set; } = null!;
    public virtual ICollection<LpPmo> LpPmo { get; set; } = new HashSet<LpPmo>();
}
