/*
 * Pairs a UserUid with a ProjectUid, both Guids, and gives the pair an int AccessMode.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class ProProjectRight
{
    public int Id { get; set; }

    public Guid UserUid { get; set; }

    public Guid ProjectUid { get; set; }

    public int AccessMode { get; set; }
}
