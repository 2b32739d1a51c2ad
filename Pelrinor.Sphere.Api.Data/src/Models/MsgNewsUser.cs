/*
 * Ties a news item to a user with a rank and a read time; the read time is null when not set.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class MsgNewsUser
{
    public int Id { get; set; }

    public int? NewsId { get; set; }

    public Guid? UserUid { get; set; }

    public int? Rank { get; set; }

    public DateTime? DateRead { get; set; }

    public virtual MsgNews News { get; set; }
}
