/*
 * Like PpRemain but without a date: an Id, code and count.
 */
namespace Pelrinor.Sphere.Api.Data.ProductionPlanning;

public class PpRemainsSum
{
    public int Id { get; set; }
    public string Code { get; set; }
    public int Count { get; set; }
}
