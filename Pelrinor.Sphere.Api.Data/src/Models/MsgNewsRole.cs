/*
 * Links a news item to a role uid; both keys are nullable.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class MsgNewsRole
{
    public int Id { get; set; }

    public int? NewsId { get; set; }

    public Guid? RoleUid { get; set; }

    public virtual MsgNews News { get; set; }
}
