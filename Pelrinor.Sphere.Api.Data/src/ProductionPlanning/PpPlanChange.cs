/*
 * Describes one numbered change to a plan for an order and plan code, with an optional date and
 * the added, removed and changed ProdPlanChangeComponent lists.
 */
namespace Pelrinor.Sphere.Api.Data.ProductionPlanning;

public class PpPlanChange
{
    public string OrderNumber { get; set; }
    public string PlanCode { get; set; }
    public int Number { get; set; }
    public DateTime? ChangesDate { get; set; }

    public IEnumerable<ProdPlanChangeComponent> ComponentsAdd { get; set; }
    public IEnumerable<ProdPlanChangeComponent> ComponentsRemove { get; set; }
    public IEnumerable<ProdPlanChangeComponent> ComponentsChange { get; set; }
}
