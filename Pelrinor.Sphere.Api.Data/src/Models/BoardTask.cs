/*
 * Database entity for a board task, identified by both an integer Id and a Guid Uid, and tied to a
 * project by ProjectUid and to a state by StateId. The JsonIgnore navigations ProjectU and State
 * are left out when a task is serialized to JSON, while BoardLogs and BoardFieldValue are
 * included.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class BoardTask
    {
        /// <summary>
        /// Only BoardLogs gets an empty set; BoardFieldValue stays null until assigned or loaded,
        /// so code enumerating it has to check for null.
        /// </summary>
        public BoardTask()
        {
            BoardLogs = new HashSet<BoardLog>();
        }

        public int Id { get; set; }
        public int? IdInProject { get; set; }
        public int? ParentId { get; set; }
        public int? RootId { get; set; }
        public Guid Uid { get; set; }
        public Guid? ProjectUid { get; set; }
        public int? StateId { get; set; }
        public Guid? AuthorUid { get; set; }
        public Guid? ResponsibleUid { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int? TypeId { get; set; }
        public int? PriorityId { get; set; }
        public bool? IsClosed { get; set; }
        public DateTime? CreateDate { get; set; }
        public DateTime? UpdateDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTimeOffset? CloseDate { get; set; }
        /// <summary>
        /// System kind of the task: BoardTaskValue.SprintSystem marks a sprint.
        /// </summary>
        public string System { get; set; }

        [JsonIgnore]
        public virtual BoardProject ProjectU { get; set; }
        [JsonIgnore]
        public virtual BoardTaskState State { get; set; }
        public virtual ICollection<BoardLog> BoardLogs { get; set; }
        /// <summary>
        /// Values of the project's fields, given with a new task; stored by TaskUid.
        /// </summary>
        public virtual ICollection<BoardFieldValue> BoardFieldValue { get; set; }

        /// <summary>
        /// NotMapped, so the state name is neither stored nor loaded and stays null unless code
        /// sets it.
        /// </summary>
        [NotMapped]
        public string StateName { get; set; }
    }
}
