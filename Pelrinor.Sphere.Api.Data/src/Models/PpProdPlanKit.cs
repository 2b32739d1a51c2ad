/*
 * Represents a numbered kit inside a PpProdPlan, with an optional DateComplete and a
 * PpProdPlanKitComponent set that starts as an empty HashSet.
 */
using System;
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class PpProdPlanKit
{
    public int Id { get; set; }

    public int Number { get; set; }

    public DateOnly? DateComplete { get; set; }

    public int ProdPlanId { get; set; }

    public virtual PpProdPlan ProdPlan { get; set; } = null!;

    public virtual ICollection<PpProdPlanKitComponent> PpProdPlanKitComponent { get; set; } = new HashSet<PpProdPlanKitComponent>();
}
