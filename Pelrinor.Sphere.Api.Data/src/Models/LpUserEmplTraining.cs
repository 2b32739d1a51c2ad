/*
 * Holds one training record tied to an employment by EmploymentId, with an optional certification
 * date and a change flag.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class LpUserEmplTraining
{
    public int Id { get; set; }

    public DateOnly? CertificationDate { get; set; }

    public int EmploymentId { get; set; }

    public bool HasChanges { get; set; }

    public virtual LpUserEmployment Employment { get; set; }
}
