/*
 * Holds one task with an int Id and a Guid Uid, its text, Progress, four pairs of begin and end
 * dates, many optional int classifiers and several Guid user keys. Task and InverseTask are
 * self-references, while ParentTaskId is a separate Guid with no reference property. Comments,
 * notifications, relations and resources attach to the task as sets that start empty.
 */
using System;
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class ProTask
{
    public int Id { get; set; }

    public string Name { get; set; } = null!;

    public string? Comment { get; set; }

    public int Progress { get; set; }

    public int? ProjectId { get; set; }

    public Guid Uid { get; set; }

    /// <summary>
    /// Unlike the other date fields, this one holds only a time of day and no date.
    /// </summary>
    public TimeOnly? StrongDateBegin { get; set; }

    public DateTime? StrongDateEnd { get; set; }

    public DateTime? BaseDateBegin { get; set; }

    public DateTime? BaseDateEnd { get; set; }

    public DateTime? PlanDateBegin { get; set; }

    public DateTime? PlanDateEnd { get; set; }

    public DateTime? FactDateBegin { get; set; }

    public DateTime? FactDateEnd { get; set; }

    public int? TypeId { get; set; }

    public int? StateId { get; set; }

    public int? FluentId { get; set; }

    public int? PriorityId { get; set; }

    public int? ModeId { get; set; }

    public int? TaskId { get; set; }

    public bool? IsSaved { get; set; }

    /// <summary>
    /// This is non-nullable, so a new instance carries DateTime.MinValue until it is set.
    /// </summary>
    public DateTime DateSaved { get; set; }

    public string? Taskcode { get; set; }

    public Guid? InitiatorUid { get; set; }

    /// <summary>
    /// IsDone is a plain bool, while IsSaved above is nullable and can be null as well as true or
    /// false.
    /// </summary>
    public bool IsDone { get; set; }

    public int? CloseModeId { get; set; }

    public DateTime? DateDone { get; set; }

    public Guid? AcceptorUid { get; set; }

    public Guid? SourceUid { get; set; }

    public int? ResolutionId { get; set; }

    public Guid? CreatorUid { get; set; }

    public int? StatusId { get; set; }

    public string? CheckList { get; set; }

    public int? CatId { get; set; }

    public int? Postponement { get; set; }

    /// <summary>
    /// It is held as a Guid, unlike the int TaskId, and has no reference property of its own.
    /// </summary>
    public Guid? ParentTaskId { get; set; }

    public virtual SecUser? AcceptorU { get; set; }

    public virtual ProTaskCat? Cat { get; set; }

    public virtual SecUser? CreatorU { get; set; }

    public virtual SecUser? InitiatorU { get; set; }

    public virtual ProProject? Project { get; set; }

    public virtual ProTask? Task { get; set; }

    public virtual ICollection<ProTask> InverseTask { get; set; } = new HashSet<ProTask>();

    public virtual ICollection<ProTaskComment> ProTaskComment { get; set; } = new HashSet<ProTaskComment>();

    public virtual ICollection<ProTaskNotify> ProTaskNotify { get; set; } = new HashSet<ProTaskNotify>();

    public virtual ICollection<ProTaskRelation> ProTaskRelation { get; set; } = new HashSet<ProTaskRelation>();

    public virtual ICollection<ProTaskResource> ProTaskResource { get; set; } = new HashSet<ProTaskResource>();
}
