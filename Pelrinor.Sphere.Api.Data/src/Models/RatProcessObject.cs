/*
 * Links an ObjUid Guid and an optional TypeId to a RatProcess by ProcUid, with no Id property.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class RatProcessObject
{
    public Guid ProcUid { get; set; }

    public Guid ObjUid { get; set; }

    public int? TypeId { get; set; }

    public virtual RatProcess ProcU { get; set; } = null!;
}
