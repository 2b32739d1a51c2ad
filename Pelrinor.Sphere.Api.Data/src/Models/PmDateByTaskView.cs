/*
 * Extends a lead-to-follow task link with the full set of PmTask columns, all nullable, so one row
 * carries both the link and a task's dates, status marks, importance and people.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class PmDateByTaskView
{
    public int? Id { get; set; }

    public Guid? LeadTaskUid { get; set; }

    public Guid? FollowTaskUid { get; set; }

    public bool? DependentValue { get; set; }

    public int? ProjectId { get; set; }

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
}
