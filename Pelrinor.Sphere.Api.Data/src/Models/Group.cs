/*
 * Group with an int Id and a Guid, an optional int ParentId, a TabeNumber, and collections of its
 * board-project links and user links.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class Group
{
    public int Id { get; set; }

    public Guid Uid { get; set; }

    public int? ParentId { get; set; }

    public string Name { get; set; } = null!;

    public int? TypeId { get; set; }

    /// <summary>
    /// TabeNumber has no initializer, so a new Group holds null here until it is assigned.
    /// </summary>
    public string TabeNumber { get; set; }

    /// <summary>
    /// Both collections start as empty HashSets, so they are never null on a new instance.
    /// </summary>
    public virtual ICollection<GroupBoardProject> GroupBoardProject { get; set; } = new HashSet<GroupBoardProject>();

    public virtual ICollection<GroupSecUser> GroupSecUser { get; set; } = new HashSet<GroupSecUser>();
}
