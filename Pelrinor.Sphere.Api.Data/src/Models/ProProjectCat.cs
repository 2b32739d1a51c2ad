/*
 * Holds a required Name, an optional Fullname and an optional CatId, with no reference property.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class ProProjectCat
{
    public int Id { get; set; }

    public string Name { get; set; } = null!;

    public string? Fullname { get; set; }

    public int? CatId { get; set; }
}
