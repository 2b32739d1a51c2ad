/*
 * Holds a product by a required Code and Name, with PpProdPlan and PpProdPlanKitComponent sets
 * that point back to it; both sets start empty.
 */
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class PpProduct
{
    public int Id { get; set; }

    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;

    public virtual ICollection<PpProdPlan> PpProdPlan { get; set; } = new HashSet<PpProdPlan>();

    public virtual ICollection<PpProdPlanKitComponent> PpProdPlanKitComponent { get; set; } = new HashSet<PpProdPlanKitComponent>();
}
