/*
 * Stores a user's settings as one string keyed by UserUid, with a non-virtual User reference.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class MsgNotificationSettings
{
    public int Id { get; set; }

    public Guid UserUid { get; set; }

    public string Settings { get; set; }

    public SecUser User { get; set; }
}
