/*
 * Links a user Guid to a group Guid, with an optional reference to the Group object.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class GroupSecUser
{
    public Guid GroupUid { get; set; }

    public Guid UserUid { get; set; }

    public virtual Group? GroupU { get; set; }
}
