/*
 * Pairs a required user uid with an optional CpeSupportUid.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class PmCpeList
{
    public int Id { get; set; }

    public Guid SecUserUid { get; set; }

    public Guid? CpeSupportUid { get; set; }
}
