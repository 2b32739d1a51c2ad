/*
 * Joins a user to an org unit by uid; either may be null.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class OrgUnitUser
{
    public int Id { get; set; }

    public Guid? UnitUid { get; set; }

    public Guid? UserUid { get; set; }
}
