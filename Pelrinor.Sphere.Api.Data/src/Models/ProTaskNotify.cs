/*
 * Pairs a required TaskId and ProTask with a SubscUid Guid and an optional TypeId.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class ProTaskNotify
{
    public int Id { get; set; }

    public int TaskId { get; set; }

    public Guid SubscUid { get; set; }

    public int? TypeId { get; set; }

    public virtual ProTask Task { get; set; } = null!;
}
