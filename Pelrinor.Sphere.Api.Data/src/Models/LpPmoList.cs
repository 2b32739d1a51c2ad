/*
 * List with a Guid, name, enum state and author, linked to departments through LpPmoListDepartment
 * rows and holding LpPmoListSnapshot entries; both collections start empty.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class LpPmoList
{
    public int Id { get; set; }

    public Guid Uid { get; set; }

    public string? Name { get; set; }

    public DataExtensions.LpPmoListState StateId { get; set; }

    public Guid AuthorUid { get; set; }

    public virtual ICollection<LpPmoListDepartment> LpPmoListDepartment { get; set; } = new HashSet<LpPmoListDepartment>();

    public virtual ICollection<LpPmoListSnapshot> LpPmoListSnapshot { get; set; } = new HashSet<LpPmoListSnapshot>();
}
