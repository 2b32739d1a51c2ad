/*
 * Defines a labelled option for one message type, with nullable default on/off values for app and
 * mail.
 */
#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models;

public class MsgNotificationOption
{
    public int Id { get; set; }

    public string Label { get; set; }

    public bool? AppDefault { get; set; }

    public bool? MailDefault { get; set; }

    public int MsgTypeId { get; set; }
}
