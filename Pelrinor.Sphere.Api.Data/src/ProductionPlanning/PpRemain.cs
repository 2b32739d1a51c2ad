/*
 * A code's remaining count on a given date, with an Id.
 */
namespace Pelrinor.Sphere.Api.Data.ProductionPlanning;

public class PpRemain
{
    public int Id { get; set; }
    public string Code { get; set; }
    public int Count { get; set; }
    public DateTime Date { get; set; }
}
