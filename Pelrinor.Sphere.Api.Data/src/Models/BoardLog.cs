/*
 * Records work done on a board task: a description, a start time, the time spent and the
 * responsible user, linked through TaskId.
 */
using System.Text.Json.Serialization;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class BoardLog
    {
        public int Id { get; set; }
        public Guid Uid { get; set; }
        public string Description { get; set; }
        public DateTime? DateStarted { get; set; }
        /// <summary>
        /// TimeOnly stays below 24 hours, so a single entry cannot hold 25 hours of work.
        /// </summary>
        public TimeOnly? TimeSpent { get; set; }
        public int? TaskId { get; set; }
        public Guid? ResponsibleUid { get; set; }

        /// <summary>
        /// The Task object is left out of JSON output, and only TaskId is serialized.
        /// </summary>
        [JsonIgnore]
        public virtual BoardTask Task { get; set; }

    }
}
