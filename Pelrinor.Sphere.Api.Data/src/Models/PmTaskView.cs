/*
 * Flattens a project task together with the display names of its responsible person and initiator,
 * and converts it to the PmTask entity.
 */
using System;
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class PmTaskView
    {
        public int? Id { get; set; }
        public int? ProjectId { get; set; }
        public int? ParentId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Guid? ResponsibleUid { get; set; }
        public string ResponsibleName { get; set; }
        public DateTime? DateEnd { get; set; }
        public int? CompleteMark { get; set; }
        public int? ActiveMark { get; set; }
        public int? Importance { get; set; }
        public Guid? FileRefUid { get; set; }
        public Guid? InitiatorUid { get; set; }
        public string InitiatorName { get; set; }
        public DateTime? DateStart { get; set; }
        public int? TaskStateResource { get; set; }

        /// <summary>
        /// Unlike the other conversions in these models, a null view yields null rather than
        /// throwing. Only Id and ProjectId are forced to non-null, defaulting to 0: a view with
        /// ProjectId = null and ParentId = null gives ProjectId 0 and ParentId null.
        /// ResponsibleName and InitiatorName are not copied.
        /// </summary>
        public static explicit operator PmTask(PmTaskView view)
        {
            if (view == null)
            {
                return null;
            }

            return new PmTask
            {
                ActiveMark = view.ActiveMark,
                CompleteMark = view.CompleteMark,
                DateEnd = view.DateEnd,
                DateStart = view.DateStart,
                Description = view.Description,
                FileRefUid = view.FileRefUid,
                Id = view.Id.GetValueOrDefault(),
                Importance = view.Importance,
                InitiatorUid = view.InitiatorUid,
                Name = view.Name,
                ParentId = view.ParentId,
                ProjectId= view.ProjectId.GetValueOrDefault(),
                ResponsibleUid = view.ResponsibleUid,
                TaskStateResource = view.TaskStateResource
            };
        }
    }
}
