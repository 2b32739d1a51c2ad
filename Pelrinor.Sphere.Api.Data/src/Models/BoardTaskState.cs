/*
 * Defines a named task state inside the project given by ProjectUid, with an IndexNumber, a
 * CanCloseTasks flag and the tasks in that state.
 */
using System.Text.Json.Serialization;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class BoardTaskState
    {
        public BoardTaskState()
        {
            BoardTasks = new HashSet<BoardTask>();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public Guid ProjectUid { get; set; }
        public int IndexNumber { get; set; }
        public bool CanCloseTasks { get; set; }

        /// <summary>
        /// This is left out of JSON while BoardTasks is not, so a state's JSON carries its tasks
        /// but not its project.
        /// </summary>
        [JsonIgnore]
        public virtual BoardProject ProjectU { get; set; }
        public virtual ICollection<BoardTask> BoardTasks { get; set; }
    }
}
