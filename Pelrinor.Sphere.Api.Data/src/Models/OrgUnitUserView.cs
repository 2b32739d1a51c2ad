/*
 * Pairs each user-to-unit row with the user name and the unit's short and full names.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class OrgUnitUserView
{
    public int? Id { get; set; }

    public Guid? UserUid { get; set; }

    public string UserName { get; set; }

    public Guid? UnitUid { get; set; }

    public string UnitName { get; set; }

    public string UnitFullname { get; set; }
}
