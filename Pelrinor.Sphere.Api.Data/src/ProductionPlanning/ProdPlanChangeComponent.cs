/*
 * Describes a component in a plan change, pairing each changeable value (node, per-node count,
 * full count, Tp, production route) with its Old counterpart, plus RespManufacturing and a notice.
 */
namespace Pelrinor.Sphere.Api.Data.ProductionPlanning;

public class ProdPlanChangeComponent
{
    public string Code { get; set; }
    public string Name { get; set; }
    public string Node { get; set; }
    public string OldNode { get; set; }
    public int ForNodeCount { get; set; }
    public int OldForNodeCount { get; set; }
    public int ForFullCount { get; set; }
    public int OldForFullCount { get; set; }
    public int Tp { get; set; }
    public int OldTp { get; set; }
    public string RespManufacturing { get; set; }
    public string ProductionRoute { get; set; }
    public string OldProductionRoute { get; set; }
    public string Notice { get; set; }
}
