/*
 * One change to one property of an object identified by ObjId and ObjTypeId, with old and new
 * values as strings, the time, a provider type and an optional author.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class LpChangeLogs
{
    public int Id { get; set; }

    public string? PropertyName { get; set; }

    public string? OldValue { get; set; }

    public string? NewValue { get; set; }

    public Guid? AuthorUid { get; set; }

    public DateTime DateAdd { get; set; }

    public int ProviderTypeId { get; set; }

    public int ObjId { get; set; }

    public int ObjTypeId { get; set; }

    /// <summary>
    /// AuthorU is nullable to match the nullable AuthorUid.
    /// </summary>
    public virtual SecUser? AuthorU { get; set; }
}
