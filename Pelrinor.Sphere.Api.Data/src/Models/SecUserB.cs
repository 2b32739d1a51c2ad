/*
 * Holds a user account: Id and Uid, login, table number, PIN and card PIN, name parts, display
 * text, activity flag, last contact date, settings text, job role, domain Uid and optional
 * external Uid. Only Id, Uid, Login and DomainUid are non-nullable.
 */
namespace Pelrinor.Sphere.Api.Data.Models
{
    public class SecUserB
    {
        public int Id { get; set; }
        public Guid Uid { get; set; }
        public string? TabNum { get; set; }
        public string Login { get; set; } = null!;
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
        public string? Displaytxt { get; set; }
        public Guid DomainUid { get; set; }
        public Guid? ExternalUid { get; set; }
    }
}
