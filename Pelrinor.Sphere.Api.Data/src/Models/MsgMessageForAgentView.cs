/*
 * Carries a message row together with sender and receiver display names. The other fields match
 * MsgMessageArchive one for one, and every property is nullable.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class MsgMessageForAgentView
{
    public int? Id { get; set; }

    public string Name { get; set; }

    public string SenderName { get; set; }

    public string ReceiverName { get; set; }

    public Guid? SenderUid { get; set; }

    public Guid? RecieverUid { get; set; }

    public int? TypeId { get; set; }

    public string MsgBody { get; set; }

    public DateTime? DateSend { get; set; }

    public DateTime? DateRead { get; set; }

    public Guid? ObjectUid { get; set; }

    public int? StateId { get; set; }

    public int? StoreDays { get; set; }

    public string ObjectPath { get; set; }

    public int? ObjectTypeId { get; set; }
}
