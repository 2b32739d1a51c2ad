/*
 * Describes a task inside a project, with an optional parent task, responsible and initiator,
 * start and end dates, and completion, activity and importance marks. ProjectId is a required int,
 * ParentId may be null, and Project is the virtual reference to the owning PmProject.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class PmTask
{
    public int Id { get; set; }

    public int ProjectId { get; set; }

    public int? ParentId { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public Guid? ResponsibleUid { get; set; }

    public DateTime? DateEnd { get; set; }

    public int? CompleteMark { get; set; }

    public int? ActiveMark { get; set; }

    public int? Importance { get; set; }

    public Guid? FileRefUid { get; set; }

    public Guid? InitiatorUid { get; set; }

    public DateTime? DateStart { get; set; }

    public int? TaskStateResource { get; set; }

    public virtual PmProject Project { get; set; }
}
