/*
 * Numbering template with a required TemplateName and Prefix, a CounterId held as a plain int with
 * no navigation property, and Type, Subtype, Kind and OrgUnitUid values.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class DocNumerationTemplates
{
    public int Id { get; set; }

    public string TemplateName { get; set; } = null!;

    public string Prefix { get; set; } = null!;

    public int CounterId { get; set; }

    public int Type { get; set; }

    public int Subtype { get; set; }

    public int Kind { get; set; }

    public Guid OrgUnitUid { get; set; }

    /// <summary>
    /// IsToRegistry is nullable while IsUnload is not, so only the first can be left unset.
    /// </summary>
    public bool? IsToRegistry { get; set; }

    public bool IsUnload { get; set; }
}
