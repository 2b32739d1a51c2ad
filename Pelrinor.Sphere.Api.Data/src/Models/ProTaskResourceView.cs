/*
 * Holds one resource assigned to a task: its type, uid, role, progress, state and read mark, plus
 * display names for the role, resource and initiator. Instances are collected in
 * ProTaskView.Resources, and the explicit conversion turns each one into a ProTaskResource entity
 * on its own.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class ProTaskResourceView
    {
        public int? Id { get; set; }
        public int? ResourceType { get; set; }
        public Guid? ResourceUid { get; set; }
        public int? RoleId { get; set; }
        public Guid? InitiatorUid { get; set; }
        public int? TaskId { get; set; }        
        public string RoleName { get; set; }
        public string ResourceName { get; set; }
        public int? Progress { get; set; }
        public int? StateId { get; set; }
        public Guid? TaskUid { get; set; }
        /// <summary>
        /// DateRead and WhoRead both pass through as nullable, so when neither is set the entity
        /// also holds null for both.
        /// </summary>
        public DateTime? DateRead { get; set; }
        public Guid? WhoRead { get; set; }
        public string InitiatorName { get; set; }

        /// <summary>
        /// Missing ids, progress and uids become 0 or Guid.Empty, while ResourceType, StateId,
        /// InitiatorUid, DateRead and WhoRead stay nullable. The names are not copied.
        /// </summary>
        public static explicit operator ProTaskResource(ProTaskResourceView view) =>
            new ProTaskResource
            {
                Id = view.Id.GetValueOrDefault(),
                DateRead = view.DateRead,
                InitiatorUid = view.InitiatorUid,
                Progress = view.Progress.GetValueOrDefault(),
                ResourceType = view.ResourceType,
                ResourceUid = view.ResourceUid.GetValueOrDefault(),
                RoleId = view.RoleId.GetValueOrDefault(),
                StateId = view.StateId,
                TaskId = view.TaskId.GetValueOrDefault(),
                TaskUid = view.TaskUid.GetValueOrDefault(),
                WhoRead = view.WhoRead
            };
    }
}
