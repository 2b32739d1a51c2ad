/*
 * Adds the project's name to each obligation-to-project row; every field is nullable.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class OblObligationProjectView
{
    public int? Id { get; set; }

    public Guid? ObligationUid { get; set; }

    public Guid? ProjectUid { get; set; }

    public string Projectname { get; set; }
}
