/*
 * A flat read shape of task columns with no reference properties, where every property is
 * nullable. It carries Projectname and the ProTask columns up to SourceUid, plus StatusId and
 * ParentTaskId. It has no names, category, CheckList, creator, resolution or Postponement.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class ProTaskViewNotSaved
{
    public string? Projectname { get; set; }

    public int? Id { get; set; }

    public string? Name { get; set; }

    public string? Comment { get; set; }

    public int? Progress { get; set; }

    public int? ProjectId { get; set; }

    public Guid? Uid { get; set; }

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

    /// <summary>
    /// A nullable bool has three states, so check it for null as well as for false.
    /// </summary>
    public bool? IsSaved { get; set; }

    /// <summary>
    /// DateSaved is nullable here, though it is non-nullable on ProTask.
    /// </summary>
    public DateTime? DateSaved { get; set; }

    public string? Taskcode { get; set; }

    public Guid? InitiatorUid { get; set; }

    public bool? IsDone { get; set; }

    public int? CloseModeId { get; set; }

    public DateTime? DateDone { get; set; }

    public Guid? AcceptorUid { get; set; }

    public Guid? SourceUid { get; set; }

    public int? StatusId { get; set; }

    public Guid? ParentTaskId { get; set; }
}
