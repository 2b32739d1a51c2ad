/*
 * Link row between a group and a board project by their Guids, with a type and an optional
 * agent-messages flag.
 */
using System.Text.Json.Serialization;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class GroupBoardProject
{
    public Guid ProjectUid { get; set; }

    public Guid GroupUid { get; set; }

    public int TypeId { get; set; }

    public bool? IsReceivingAgentMessages { get; set; }

    /// <summary>
    /// JsonIgnore keeps System.Text.Json from writing the Group again, which would otherwise loop
    /// through Group.GroupBoardProject back to this row; null! only silences the compiler, so the
    /// reference stays null until set.
    /// </summary>
    [JsonIgnore]
    public virtual Group GroupU { get; set; } = null!;

    [JsonIgnore]
    public virtual BoardProject ProjectU { get; set; } = null!;
}
