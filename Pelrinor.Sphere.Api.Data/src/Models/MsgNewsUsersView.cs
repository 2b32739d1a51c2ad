/*
 * Repeats MsgNewsUser's fields, all nullable, and adds a Fio text column for each user.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class MsgNewsUsersView
{
    public int? Id { get; set; }

    public int? NewsId { get; set; }

    public Guid? UserUid { get; set; }

    public int? Rank { get; set; }

    public DateTime? DateRead { get; set; }

    public string Fio { get; set; }
}
