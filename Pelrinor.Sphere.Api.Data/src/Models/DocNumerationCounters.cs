/*
 * Holds one counter value as text, an int MacroType and the optional time it was generated.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class DocNumerationCounters
{
    public int Id { get; set; }

    public string Counter { get; set; } = null!;

    public int MacroType { get; set; }

    public DateTime? DateGenerated { get; set; }
}
