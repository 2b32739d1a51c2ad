/*
 * Flat user record, all nullable: identity values (Id, Uid, TabNum, Login), name parts, contact
 * date, active flag, settings, job role, display text and domain and external Guids.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class ExportSecUser
{
    public int? Id { get; set; }

    public Guid? Uid { get; set; }

    public string? TabNum { get; set; }

    public string? Login { get; set; }

    /// <summary>
    /// Pin and CardPin are strings, so leading zeros are kept; either may be null.
    /// </summary>
    public string? Pin { get; set; }

    public string? CardPin { get; set; }

    public string? Lastname { get; set; }

    public string? Firstname { get; set; }

    public string? Middlename { get; set; }

    public string? Elogin { get; set; }

    public DateTime? Datecontact { get; set; }

    public bool? IsActive { get; set; }

    public string? Settings { get; set; }

    public string? JobRole { get; set; }

    /// <summary>
    /// Displaytxt is stored on its own and this class does not compute it from the name parts.
    /// </summary>
    public string? Displaytxt { get; set; }

    public Guid? DomainUid { get; set; }

    public Guid? ExternalUid { get; set; }
}
