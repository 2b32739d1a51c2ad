/*
 * A flat plan row with required Code, Name, OrderNumber and ParentName strings that start null
 * until set. It also has an optional Id, ManufacturingRoute, Usefull, Complects and
 * ResponsibleManufacturing.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class ProdPlanView
{
    public int? Id { get; set; }

    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;

    public string OrderNumber { get; set; } = null!;

    public string ParentName { get; set; } = null!;

    public string? ManufacturingRoute { get; set; }

    public int? Usefull { get; set; }

    public int? Complects { get; set; }

    public string? ResponsibleManufacturing { get; set; }
}
