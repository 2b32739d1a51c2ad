/*
 * Describes one plan for a PpProduct under an OrderNumber with a KitCount; its PpProdPlanKit set
 * starts empty, never null.
 */
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class PpProdPlan
{
    public int Id { get; set; }

    public int ProductId { get; set; }

    public string OrderNumber { get; set; } = null!;

    public int KitCount { get; set; }

    public virtual PpProduct Product { get; set; } = null!;

    public virtual ICollection<PpProdPlanKit> PpProdPlanKit { get; set; } = new HashSet<PpProdPlanKit>();
}
