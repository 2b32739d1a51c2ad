/*
 * Describes one department change: its DepartmentActionTypes kind, when it happened, and the new
 * DepartmentInfo.
 */
using Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Departments;

namespace Pelrinor.Sphere.Api.Data.LaborProtection.OneS;

/// <summary>
/// Событие подразделения
/// </summary>
public class DepartmentChange
{
    public DepartmentActionTypes ActionType { get; set; }
    
    public DateTimeOffset ActionDate { get; set; }
    
    public DepartmentInfo NewInfo { get; set; }
}
