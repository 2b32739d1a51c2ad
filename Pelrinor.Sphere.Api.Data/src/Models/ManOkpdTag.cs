/*
 * Stores a named tag with an optional CodeId, an optional ApproveId and a comment, with no
 * navigation properties.
 */
#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models;

public class ManOkpdTag
{
    public int Id { get; set; }

    public int? CodeId { get; set; }

    public string Name { get; set; }

    public int? ApproveId { get; set; }

    public string Comment { get; set; }
}
