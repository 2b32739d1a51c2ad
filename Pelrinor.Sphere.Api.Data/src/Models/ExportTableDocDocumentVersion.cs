/*
 * Document version row, all nullable, tied to its document by the int DocumentId, with DateBegin
 * and DateEnd, publication date and publisher, and the document's display text.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class ExportTableDocDocumentVersion
{
    public int? Id { get; set; }

    public Guid? Uid { get; set; }

    public int? DocumentId { get; set; }

    public DateTime? DateCreate { get; set; }

    public DateTime? DateBegin { get; set; }

    public DateTime? DateEnd { get; set; }

    public int? StateId { get; set; }

    public string? Comment { get; set; }

    public bool? IsReady { get; set; }

    /// <summary>
    /// ExtProperties is a single string; nothing in this class parses it.
    /// </summary>
    public string? ExtProperties { get; set; }

    public DateTime? DatePublished { get; set; }

    public Guid? AuthorUid { get; set; }

    public string? PublisherTxt { get; set; }

    public Guid? PublisherUid { get; set; }

    /// <summary>
    /// DocDisplayTxt repeats document text on each version row.
    /// </summary>
    public string? DocDisplayTxt { get; set; }
}
