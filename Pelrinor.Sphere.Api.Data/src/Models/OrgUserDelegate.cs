/*
 * Pairs a main user uid with a sub user uid.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class OrgUserDelegate
{
    public int Id { get; set; }

    public Guid? UserMainUid { get; set; }

    public Guid? UserSubUid { get; set; }
}
