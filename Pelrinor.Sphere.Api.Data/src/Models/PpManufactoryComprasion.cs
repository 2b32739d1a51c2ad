/*
 * Pairs a ParserManufactory name with a PlanManufactory name; both strings start null until set.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class PpManufactoryComprasion
{
    public int Id { get; set; }

    public string ParserManufactory { get; set; } = null!;

    public string PlanManufactory { get; set; } = null!;
}
