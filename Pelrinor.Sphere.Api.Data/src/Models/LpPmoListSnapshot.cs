/*
 * Named snapshot with author, approver, time and comment, optionally tied to an LpPmoList through
 * ListId, holding LpPmoSnapshot rows.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class LpPmoListSnapshot
{
    public int Id { get; set; }

    public Guid Uid { get; set; }

    public string Name { get; set; } = null!;

    public DateTime? DateAdd { get; set; }

    public string? Comment { get; set; }

    public Guid? AuthorUid { get; set; }

    public Guid? ApproverUid { get; set; }

    /// <summary>
    /// ListId is nullable, so a snapshot can exist with no list.
    /// </summary>
    public int? ListId { get; set; }

    public virtual LpPmoList? List { get; set; }

    public virtual ICollection<LpPmoSnapshot> LpPmoSnapshot { get; set; } = new HashSet<LpPmoSnapshot>();
}
