/*
 * Flattens a person, one of their employments and the workplace, branch, department and domain
 * behind it into one row of scalar values. Every property is nullable, so any column may be empty,
 * and the class has no navigation links and no constructor.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class LpUserEmploymentView
{
    public int? WorkplaceId { get; set; }

    public string WorkplaceJobTitle { get; set; }

    public bool? WorkplaceIsHead { get; set; }

    public string WorkplaceNumber { get; set; }

    public string WorkplacePhoneNumber { get; set; }

    public int? OrgBranchId { get; set; }

    public string OrgBranchName { get; set; }

    public string OrgBranchAddress { get; set; }

    public int? DepartmentId { get; set; }

    public string DepartmentCode { get; set; }

    public string DepartmentName { get; set; }

    public int? DepDomainId { get; set; }

    public string DepDomainCode { get; set; }

    public string DepDomainName { get; set; }

    /// <summary>
    /// Id is nullable here, unlike an entity key, so code reading these rows must not assume each
    /// row has one.
    /// </summary>
    public int? Id { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string MiddleName { get; set; }

    public bool? IsMale { get; set; }

    public DateOnly? DateOfBirth { get; set; }

    public string Snils { get; set; }

    public string MedPolicyNumber { get; set; }

    public string RegistrationAddress { get; set; }

    public int? EmploymentId { get; set; }

    public string EmploymentPersonnelNumber { get; set; }

    public bool? EmploymentIsPrimary { get; set; }

    public DateOnly? EmploymentDate { get; set; }
}
