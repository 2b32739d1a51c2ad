/*
 * Carries each column of DocNumerationTemplates together with Counter, MacroType and DateGenerated
 * from DocNumerationCounters, with every property made nullable, so template and counter values
 * arrive in one object.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class DocNumerationView
{
    public int? Id { get; set; }

    public string? TemplateName { get; set; }

    public string? Prefix { get; set; }

    public int? CounterId { get; set; }

    public int? Type { get; set; }

    public int? Subtype { get; set; }

    public int? Kind { get; set; }

    public Guid? OrgUnitUid { get; set; }

    public bool? IsToRegistry { get; set; }

    public string? Counter { get; set; }

    public int? MacroType { get; set; }

    public DateTime? DateGenerated { get; set; }

    public bool? IsUnload { get; set; }
}
