#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

/// <summary>
/// Records when a user checked a project.
/// </summary>
public class PmProjectReadMark
{
    public int Id { get; set; }

    public Guid ProjUid { get; set; }

    public Guid CheckedUserUid { get; set; }

    public DateTime DateChecked { get; set; }

    public int? Checkedout { get; set; }
}
