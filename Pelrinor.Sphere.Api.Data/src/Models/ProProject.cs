/*
 * Describes a project with both an int Id and a Guid Uid, a Num, optional Code, Name and TaskId,
 * and a CatId and StateId; its ProTask and ProTaskCat sets start empty.
 */
using System;
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class ProProject
{
    public int Id { get; set; }

    public int? TaskId { get; set; }

    public int CatId { get; set; }

    public Guid Uid { get; set; }

    public int Num { get; set; }

    public string? Code { get; set; }

    public string? Name { get; set; }

    public int StateId { get; set; }

    public virtual ICollection<ProTask> ProTask { get; set; } = new HashSet<ProTask>();

    public virtual ICollection<ProTaskCat> ProTaskCat { get; set; } = new HashSet<ProTaskCat>();
}
