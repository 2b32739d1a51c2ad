/*
 * Holds a required Name, an optional Comment, and optional ProjectId and CatId ints, with no
 * reference properties.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class ProProjectGroup
{
    public int Id { get; set; }

    public int? ProjectId { get; set; }

    public int? CatId { get; set; }

    public string Name { get; set; } = null!;

    public string? Comment { get; set; }
}
