/*
 * Holds a list of RaportAddition entries, each for one order number.
 */
namespace Pelrinor.Sphere.Api.Data.ProductionPlanning;

public class Raport
{
    public List<RaportAddition> Additions { get; set; }
}
