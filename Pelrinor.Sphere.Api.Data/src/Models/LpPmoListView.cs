/*
 * List row, all nullable, with the author's name parts as three separate strings in place of a
 * user reference.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class LpPmoListView
{
    public int? Id { get; set; }

    public Guid? Uid { get; set; }

    public string? Name { get; set; }

    public DataExtensions.LpPmoListState? StateId { get; set; }

    public Guid? AuthorUid { get; set; }

    public string? UserLastname { get; set; }
    public string? UserFirstname { get; set; }
    public string? UserMiddlename { get; set; }
}
