/*
 * Holds nullable planned, done and remaining counts for a component, with RespManf.
 */
namespace Pelrinor.Sphere.Api.Data.ProductionPlanning;

public class ProdPlanSummaryComponent
{
    public int? Preset { get; set; } // Запланированное
    public int? Dones { get; set; } // Столько сделано
    public int? LeftComplete { get; set; }
    public string RespManf { get; set; }
}
