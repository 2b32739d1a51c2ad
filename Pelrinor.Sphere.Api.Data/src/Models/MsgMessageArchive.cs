/*
 * Keeps an archived message from sender to receiver with its body, send and read times, state,
 * store days and the object it points to. Every property, Id included, is nullable.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class MsgMessageArchive
{
    public int? Id { get; set; }

    public Guid? SenderUid { get; set; }

    public Guid? RecieverUid { get; set; }

    public int? TypeId { get; set; }

    public string Name { get; set; }

    public string MsgBody { get; set; }

    public DateTime? DateSend { get; set; }

    public DateTime? DateRead { get; set; }

    public int? StateId { get; set; }

    public int? StoreDays { get; set; }

    public string ObjectPath { get; set; }

    public int? ObjectTypeId { get; set; }

    public Guid? ObjectUid { get; set; }
}
