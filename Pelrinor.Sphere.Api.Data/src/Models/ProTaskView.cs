/*
 * Flattens a task with its project name, participant names, category and assigned resources, and
 * converts it to the ProTask entity. The cast (ProTask)view drops every display-only string and
 * the Resources collection. Resources are therefore not part of the resulting entity, and each can
 * be cast separately through ProTaskResourceView's own conversion.
 */
using System;
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class ProTaskView
    {
        public string Projectname { get; set; }
        public int? Id { get; set; }
        public string Name { get; set; }
        public string Comment { get; set; }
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
        public bool? IsSaved { get; set; }
        public DateTime? DateSaved { get; set; }
        public string Taskcode { get; set; }
        public Guid? InitiatorUid { get; set; }
        public bool? IsDone { get; set; }
        public int? CloseModeId { get; set; }
        public DateTime? DateDone { get; set; }
        public Guid? AcceptorUid { get; set; }
        public Guid? SourceUid { get; set; }
        public string InitiatorName { get; set; }
        public string AcceptorName { get; set; }
        public int? ResolutionId { get; set; }
        public int? StatusId { get; set; }
        public string CheckList { get; set; }
        public int? CatId { get; set; }
        public string Category { get; set; }
        public Guid? ParentTaskId { get; set; }
        public Guid? CreatorUid { get; set; }
        public string CreatorName { get; set; }
        public int? Postponement { get; set; }

        /// <summary>
        /// Starts as an empty HashSet, so code can add to it without a null check.
        /// ProTaskResourceView has no equality override, so the set treats two items as duplicates
        /// only when they are the same reference.
        /// </summary>
        public ICollection<ProTaskResourceView> Resources { get; set; } = new HashSet<ProTaskResourceView>();

        /// <summary>
        /// Most nullable values pass straight through. Id and Progress default to 0, IsDone to
        /// false, Uid to Guid.Empty and DateSaved to DateTime.MinValue. For a view with IsDone =
        /// null and IsSaved = null, the entity has IsDone false while IsSaved stays null.
        /// Projectname, InitiatorName, AcceptorName, CreatorName, Category and Resources are not
        /// copied.
        /// </summary>
        public static explicit operator ProTask(ProTaskView view) =>
            new ProTask
            {
                AcceptorUid = view.AcceptorUid,
                BaseDateBegin = view.BaseDateBegin,
                BaseDateEnd = view.BaseDateEnd,
                CatId = view.CatId,
                CheckList = view.CheckList,
                CloseModeId = view.CloseModeId,
                Comment = view.Comment,
                CreatorUid = view.CreatorUid,
                DateDone = view.DateDone,
                DateSaved = view.DateSaved.GetValueOrDefault(),
                FactDateBegin = view.FactDateBegin,
                FactDateEnd = view.FactDateEnd,
                FluentId = view.FluentId,
                Id = view.Id.GetValueOrDefault(),
                InitiatorUid = view.InitiatorUid,
                IsDone = view.IsDone.GetValueOrDefault(),
                IsSaved = view.IsSaved,
                ModeId = view.ModeId,
                Name = view.Name,
                ParentTaskId = view.ParentTaskId,
                PlanDateBegin = view.PlanDateBegin,
                PlanDateEnd = view.PlanDateEnd,
                Postponement = view.Postponement,
                PriorityId = view.PriorityId,
                Progress = view.Progress.GetValueOrDefault(),
                ProjectId = view.ProjectId,
                ResolutionId = view.ResolutionId,
                SourceUid = view.SourceUid,
                StateId = view.StateId,
                StatusId = view.StatusId,
                StrongDateBegin = view.StrongDateBegin,
                StrongDateEnd = view.StrongDateEnd,
                Taskcode = view.Taskcode,
                TaskId = view.TaskId,
                TypeId = view.TypeId,
                Uid = view.Uid.GetValueOrDefault()
            };
    }
}
