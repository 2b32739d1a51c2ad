/*
 * Records one personnel action (ActionType, ActionDate) for a person, holding current and Prev
 * values side by side for department code, department, job title and address, and a required link
 * to a OneSAction through OneSActionId.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class InfUserTransfer
{
    public int Id { get; set; }

    public int ActionType { get; set; }

    /// <summary>
    /// ActionDate is DateOnly, so it carries no time of day.
    /// </summary>
    public DateOnly ActionDate { get; set; }

    public string? FirstName { get; set; }

    public string? MiddleName { get; set; }

    public string? LastName { get; set; }

    public bool? IsPrimaryEmployment { get; set; }

    public string? DepartmentCode { get; set; }

    public string? Department { get; set; }

    public string? JobTitle { get; set; }

    public string? PrevDepartmentCode { get; set; }

    public string? PrevDepartment { get; set; }

    public string? PrevJobTitle { get; set; }

    /// <summary>
    /// NewUserInfo is free text held as one string.
    /// </summary>
    public string? NewUserInfo { get; set; }
    public int OneSActionId { get; set; }

    /// <summary>
    /// HasChanges is nullable, so null is possible beside true and false.
    /// </summary>
    public bool? HasChanges { get; set; }

    public string? PrevAddress { get; set; }

    public string? Address { get; set; }

    public virtual OneSAction OneSAction { get; set; } = null!;
}
