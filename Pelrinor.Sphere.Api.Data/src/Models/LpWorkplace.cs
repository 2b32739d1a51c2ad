/*
 * Describes a workplace that belongs to a department and an org branch, optionally to a domain,
 * and links to LpSout records both as current and as previous workplace. Nullable annotations are
 * off, so string and reference members may hold null without compiler warnings.
 */
#nullable disable
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models;

public class LpWorkplace
{
    /// <summary>
    /// Starts both collections as empty HashSets so callers can add to them without a null check;
    /// the single LpSoutWorkplace reference stays null.
    /// </summary>
    public LpWorkplace()
    {
        LpSoutPrevWorkplace = new HashSet<LpSout>();
        LpUserEmployment = new HashSet<LpUserEmployment>();
    }

    public int Id { get; set; }

    public string Number { get; set; }

    public string JobTitle { get; set; }

    public bool IsHead { get; set; }

    public string PhoneNumber { get; set; }

    public int DepartmentId { get; set; }

    public int? DomainId { get; set; }

    public int OrgBranchId { get; set; }

    public string OldNumber { get; set; }

    public virtual LpDepartment Department { get; set; }

    public virtual LpDepDomain Domain { get; set; }

    public virtual LpOrgBranch OrgBranch { get; set; }

    public virtual LpSout LpSoutWorkplace { get; set; }

    public virtual ICollection<LpSout> LpSoutPrevWorkplace { get; set; }

    public virtual ICollection<LpUserEmployment> LpUserEmployment { get; set; }
}
