/*
 * Relates a task, given by both an int TaskId and a Guid TaskUid, to a parent given by both
 * RelationParentId and RelationParentUid, with an int RelationType.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class ProTaskRelation
{
    public int Id { get; set; }

    public Guid RelationUid { get; set; }

    public Guid RelationParentUid { get; set; }

    public int RelationParentId { get; set; }

    public int RelationType { get; set; }

    public Guid InitiatorUid { get; set; }

    public int TaskId { get; set; }

    public Guid TaskUid { get; set; }

    public virtual ProTask Task { get; set; } = null!;
}
