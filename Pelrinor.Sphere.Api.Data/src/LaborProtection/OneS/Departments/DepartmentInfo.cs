/*
 * Describes a department by Uid, code and name, with a recursively nested parent DepartmentInfo
 * and its DepDomainInfo.
 */
using System.Text.Json.Serialization;
using Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Departments.Domains;

namespace Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Departments;

/// <summary>
/// Данные о подразделении
/// </summary>
public class DepartmentInfo
{
    public Guid Uid { get; set; } // = Id

    public string Code { get; set; }

    public string Name { get; set; }

    public DepartmentInfo ParentDepartment { get; set; }

    public DepDomainInfo Domain { get; set; }

    /// <summary>
    /// Computed on each read and not serialized; Name "A" with Code "7" gives "A (7)".
    /// </summary>
    [JsonIgnore]
    public string Info => Name + " (" + Code + ")";
}
