/*
 * Permission entry pairing a role by RoleUid with an org branch by OrgBranchId, with separate
 * CanRead, CanWrite, CanWriteProffRisk and CanDelete flags.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class LpSoutRight
{
    public int Id { get; set; }

    public Guid RoleUid { get; set; }

    public int OrgBranchId { get; set; }

    public bool CanRead { get; set; }

    public bool CanWrite { get; set; }
    
    public bool CanWriteProffRisk { get; set; }

    public bool CanDelete { get; set; }

    /// <summary>
    /// Both references are required, so each right belongs to exactly one branch and one role.
    /// </summary>
    public virtual LpOrgBranch OrgBranch { get; set; } = null!;
    
    public virtual SecRole RoleU { get; set; } = null!;
}
