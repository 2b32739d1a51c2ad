/*
 * Describes one PpProduct entry in a PpProdPlanKit: total and per-node unit counts, a TypeId,
 * Applicability, responsible manufacturing and route text, an optional DateComplete and an
 * IsDeleted flag. Change history, corrections and daily reports attach to it as collections.
 */
using System;
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class PpProdPlanKitComponent
{
    public int Id { get; set; }

    public int KitId { get; set; }

    public int ProductId { get; set; }

    public string? Applicability { get; set; }

    public int UnitCount { get; set; }

    public int UnitCountPerNode { get; set; }

    public int TypeId { get; set; }

    public string? ResponsibleManufacturing { get; set; }

    public string? ManufacturingRoute { get; set; }

    public DateOnly? DateComplete { get; set; }

    public bool IsDeleted { get; set; }

    public virtual PpProdPlanKit Kit { get; set; } = null!;

    public virtual PpProduct Product { get; set; } = null!;

    /// <summary>
    /// Each of the three sets starts as an empty HashSet, so adding the same instance twice keeps
    /// it once.
    /// </summary>
    public virtual ICollection<PpChangeHistory> PpChangeHistory { get; set; } = new HashSet<PpChangeHistory>();

    public virtual ICollection<PpCorrection> PpCorrection { get; set; } = new HashSet<PpCorrection>();

    public virtual ICollection<PpDailyRaport> PpDailyRaport { get; set; } = new HashSet<PpDailyRaport>();
}
