/*
 * Branch with a required name and optional address, holding collections of LpSoutRight and
 * LpWorkplace entries, both empty on creation.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class LpOrgBranch
{
    public int Id { get; set; }

    public string Name { get; set; } = null!;

    public string? Address { get; set; }

    public virtual ICollection<LpSoutRight> LpSoutRight { get; set; } = new HashSet<LpSoutRight>();

    public virtual ICollection<LpWorkplace> LpWorkplace { get; set; } = new HashSet<LpWorkplace>();
}
