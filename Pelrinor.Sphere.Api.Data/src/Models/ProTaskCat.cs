/*
 * Holds a task category with a Name, an optional Fullname and optional ProjectId and CatId. Cat
 * and InverseCat are self-references, and the ProTask set starts empty.
 */
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class ProTaskCat
{
    public int Id { get; set; }

    public string Name { get; set; } = null!;

    public string? Fullname { get; set; }

    public int? ProjectId { get; set; }

    public int? CatId { get; set; }

    public virtual ProTaskCat? Cat { get; set; }

    public virtual ProProject? Project { get; set; }

    public virtual ICollection<ProTaskCat> InverseCat { get; set; } = new HashSet<ProTaskCat>();

    public virtual ICollection<ProTask> ProTask { get; set; } = new HashSet<ProTask>();
}
