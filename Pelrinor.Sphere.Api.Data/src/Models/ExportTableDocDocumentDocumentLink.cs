/*
 * Link between two documents held in two separate Guid fields, so swapping PdocUid and CdocUid
 * gives a different row; it also records link type, adding user and time.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class ExportTableDocDocumentDocumentLink
{
    public int? Id { get; set; }

    public Guid? PdocUid { get; set; }

    public Guid? CdocUid { get; set; }

    public int? LinkTypeId { get; set; }

    public Guid? UserAddUid { get; set; }

    public DateTime? DateAdd { get; set; }

}
