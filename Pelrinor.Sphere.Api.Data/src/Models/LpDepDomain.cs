/*
 * Belongs to one LpDepartment through DepId and Dep and holds a collection of LpWorkplace that is
 * never null on a new instance.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class LpDepDomain
{
    public int Id { get; set; }

    public string? Code { get; set; }

    public string? Name { get; set; }

    public int DepId { get; set; }

    public virtual LpDepartment Dep { get; set; } = null!;

    public virtual ICollection<LpWorkplace> LpWorkplace { get; set; } = new HashSet<LpWorkplace>();
}
