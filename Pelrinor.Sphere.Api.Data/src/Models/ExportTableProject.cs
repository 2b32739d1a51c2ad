/*
 * Project row, all nullable, with task and category ids, a Guid, a numeric Num beside a separate
 * string Code, a name and a state id.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class ExportTableProject
{
    public int? Id { get; set; }

    public int? TaskId { get; set; }

    public int? CatId { get; set; }

    public Guid? Uid { get; set; }

    public int? Num { get; set; }

    public string? Code { get; set; }

    public string? Name { get; set; }

    public int? StateId { get; set; }
}
