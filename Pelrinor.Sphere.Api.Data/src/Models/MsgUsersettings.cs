/*
 * Keeps a list of message type ids per user as an int array.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class MsgUsersettings
{
    public int Id { get; set; }

    public Guid? UserUid { get; set; }

    public int[] MsgTypes { get; set; }
}
