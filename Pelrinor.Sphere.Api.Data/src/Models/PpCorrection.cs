/*
 * Stores an int Count against a PpProdPlanKitComponent, with the Guid of its SecUser author and a
 * Date; both reference properties start null.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class PpCorrection
{
    public int Id { get; set; }

    public int KitCompId { get; set; }

    public int Count { get; set; }

    public Guid AuthorUid { get; set; }

    public DateOnly Date { get; set; }

    public virtual SecUser AuthorU { get; set; } = null!;

    public virtual PpProdPlanKitComponent KitComp { get; set; } = null!;
}
