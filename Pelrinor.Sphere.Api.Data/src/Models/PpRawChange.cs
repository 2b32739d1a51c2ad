/*
 * Holds one flat row with no reference properties: Code, Name, Node, per-node and full counts, Tp,
 * manufacturing and route text, Notice, PlanCode, KitNumber and OrderNumber. The Old-prefixed
 * fields keep an earlier node, counts, Tp and route, and they are nullable, unlike the current
 * Node, counts and Tp.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class PpRawChange
{
    public int Id { get; set; }

    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;

    public string Node { get; set; } = null!;

    public int ForNodeCount { get; set; }

    public int ForFullCount { get; set; }

    public int Tp { get; set; }

    public string? RespManufacturing { get; set; }

    public string? ProductionRoute { get; set; }

    public string? Notice { get; set; }

    public string? OldNode { get; set; }

    public string? PlanCode { get; set; }

    public int KitNumber { get; set; }

    public string OrderNumber { get; set; } = null!;

    public int? OldForNodeCount { get; set; }

    public int? OldForFullCount { get; set; }

    public int? OldTp { get; set; }

    public string? OldProductionRoute { get; set; }
}
