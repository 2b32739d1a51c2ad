/*
 * Pairs a SecUserUid Guid with an int ProjectUid, plus an optional AcessLvl and Comment; ProjectU
 * stays null until it is assigned.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class PmUser
{
    public int Id { get; set; }

    public Guid SecUserUid { get; set; }

    public int ProjectUid { get; set; }

    public int? AcessLvl { get; set; }

    public string? Comment { get; set; }

    public virtual PmProject ProjectU { get; set; } = null!;
}
