/*
 * Join row pairing an LpPmoList with an LpDepartment by their int ids.
 */
using System.Text.Json.Serialization;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class LpPmoListDepartment
{
    public int LpDepartmentId { get; set; }

    public int ListId { get; set; }

    /// <summary>
    /// Both references carry JsonIgnore, so serializing a list or a department through this row
    /// does not loop back to it.
    /// </summary>
    [JsonIgnore]
    public virtual LpPmoList List { get; set; } = null!;

    [JsonIgnore]
    public virtual LpDepartment LpDepartment { get; set; } = null!;
}
