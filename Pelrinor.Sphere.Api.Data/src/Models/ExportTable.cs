/*
 * Flat person record, all nullable: name parts, job role, contacts text and comment, a PartnerUid,
 * and both Displaytxt and Name as separate strings.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class ExportTable
{
    public int? Id { get; set; }

    public Guid? Uid { get; set; }

    public string? Lastname { get; set; }

    public string? Firstname { get; set; }

    public string? Middlename { get; set; }

    public string? JobRole { get; set; }

    public string? Contacts { get; set; }

    public string? Comment { get; set; }

    public Guid? PartnerUid { get; set; }

    public string? Displaytxt { get; set; }

    public string? Name { get; set; }
}
