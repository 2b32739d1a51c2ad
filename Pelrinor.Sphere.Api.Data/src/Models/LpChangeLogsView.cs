/*
 * Same change fields as LpChangeLogs, each made nullable, plus the author's name as text in place
 * of a SecUser reference.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class LpChangeLogsView
{
    public int? Id { get; set; }

    public int? ObjId { get; set; }

    public int? ObjTypeId { get; set; }

    public string? PropertyName { get; set; }

    public string? OldValue { get; set; }

    public string? NewValue { get; set; }

    public Guid? AuthorUid { get; set; }

    public DateTime? DateAdd { get; set; }

    public int? ProviderTypeId { get; set; }
    
    public string? AuthorName { get; set; }
}
