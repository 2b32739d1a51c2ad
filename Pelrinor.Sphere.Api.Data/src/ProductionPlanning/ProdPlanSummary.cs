/*
 * Holds summary components; the list starts empty rather than null.
 */
namespace Pelrinor.Sphere.Api.Data.ProductionPlanning;

public class ProdPlanSummary
{
    public List<ProdPlanSummaryComponent> Components { get; set; } = new();
}
