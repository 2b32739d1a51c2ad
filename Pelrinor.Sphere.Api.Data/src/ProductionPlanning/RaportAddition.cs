/*
 * Groups RaportAdditionComponent entries under one order number.
 */
namespace Pelrinor.Sphere.Api.Data.ProductionPlanning;

public class RaportAddition
{
    public string OrderNumber { get; set; }
    public List<RaportAdditionComponent> Components { get; set; }
}
