/*
 * Combines a department's own DepartmentInfo fields with its list of DepartmentChange events.
 */
using Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Departments;

namespace Pelrinor.Sphere.Api.Data.LaborProtection.OneS;

/// <summary>
/// Событие подразделения
/// </summary>
public class DepartmentAction : DepartmentInfo
{
    public List<DepartmentChange> Actions { get; set; }
}
