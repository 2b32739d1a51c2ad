/*
 * Assigns a ResourceUid with a RoleId to a task, given by both an int TaskId and a Guid TaskUid.
 * It also holds optional type, state, initiator and read details, plus an int Progress.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class ProTaskResource
{
    public int Id { get; set; }

    public int? ResourceType { get; set; }

    public Guid ResourceUid { get; set; }

    public int RoleId { get; set; }

    public Guid? InitiatorUid { get; set; }

    public int TaskId { get; set; }

    public int? StateId { get; set; }

    public int Progress { get; set; }

    public Guid TaskUid { get; set; }

    public DateTime? DateRead { get; set; }

    public Guid? WhoRead { get; set; }

    public virtual SecUser? InitiatorU { get; set; }

    public virtual ProTask Task { get; set; } = null!;

    public virtual SecUser? WhoReadNavigation { get; set; }
}
