/*
 * Joins an obligation to a project by their uids, both nullable.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class OblObligationProject
{
    public int Id { get; set; }

    public Guid? ObligationUid { get; set; }

    public Guid? ProjectUid { get; set; }
}
