/*
 * Person identified by int Id and OneSUid, with required first and last names, optional personal
 * data such as Snils, MedPolicyNumber and registration address, and any number of employments.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class LpUser
{
    public int Id { get; set; }

    public Guid OneSUid { get; set; }
    
    public string FirstName { get; set; } = null!;

    public string LastName { get; set; } = null!;

    public string? MiddleName { get; set; }

    /// <summary>
    /// IsMale is nullable, so null is possible beside true and false.
    /// </summary>
    public bool? IsMale { get; set; }

    public DateOnly? DateOfBirth { get; set; }

    public string? Snils { get; set; }

    public string? MedPolicyNumber { get; set; }

    public string? RegistrationAddress { get; set; }

    /// <summary>
    /// Starts as an empty HashSet, so a new person has zero employments rather than null.
    /// </summary>
    public virtual ICollection<LpUserEmployment> LpUserEmployment { get; set; } = new HashSet<LpUserEmployment>();
}
