/*
 * Records one field change on a PpProdPlanKitComponent: the Field name, the old and new values as
 * strings, and a Date with no time part.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class PpChangeHistory
{
    public int Id { get; set; }

    public int KitCompId { get; set; }

    public string? Field { get; set; }

    public string? OldValue { get; set; }

    public string? NewValue { get; set; }

    public DateOnly Date { get; set; }

    public virtual PpProdPlanKitComponent KitComp { get; set; } = null!;
}
