/*
 * Factor with a code and name; the constructor makes Pmo an empty HashSet so the other side of
 * LpPmo.Factor is never null on a new instance.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class LpPmoFactor
{
    public LpPmoFactor()
    {
        Pmo = new HashSet<LpPmo>();
    }
    
    public int Id { get; set; }

    public string? Code { get; set; }

    public string? Name { get; set; }
    public virtual ICollection<LpPmo> Pmo { get; set; }
}
