/*
 * Document row, all nullable, with state, type, subtype and kind ids, an author Guid, and
 * ActualVersionId held as a plain int with no navigation to a version object.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class ExportTableDocDocument
{
    public int? Id { get; set; }

    public Guid? Uid { get; set; }

    public int? StateId { get; set; }

    public DateTime? DateCreate { get; set; }

    public string? Comment { get; set; }

    public int? ActualVersionId { get; set; }

    public string? Name { get; set; }

    public bool? IsReady { get; set; }

    public int? TypeId { get; set; }

    public Guid? AuthorUid { get; set; }

    public int? SubtypeId { get; set; }

    public int? KindId { get; set; }
}
