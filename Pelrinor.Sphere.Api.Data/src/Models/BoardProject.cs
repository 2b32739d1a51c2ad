/*
 * Describes a board project with its creator, creation date and closed flag, and holds its task
 * states, tasks and group links as navigation collections.
 */
namespace Pelrinor.Sphere.Api.Data.Models
{
    public class BoardProject
    {
        /// <summary>
        /// Every collection starts as an empty HashSet, so a new project can take states, tasks and
        /// group links without null checks before it is loaded or saved.
        /// </summary>
        public BoardProject()
        {
            BoardTaskStates = new HashSet<BoardTaskState>();
            BoardTasks = new HashSet<BoardTask>();
            GroupBoardProjects = new HashSet<GroupBoardProject>();
        }

        public int Id { get; set; }
        public Guid Uid { get; set; }
        public string Name { get; set; }
        public bool IsClosed { get; set; }
        public DateTime DateCreate { get; set; }
        public Guid CreatorUid { get; set; }
        /// <summary>
        /// Group the project is kept to; without it every user sees the project.
        /// </summary>
        public Guid? GroupUid { get; set; }

        public virtual ICollection<BoardTaskState> BoardTaskStates { get; set; }
        public virtual ICollection<BoardTask> BoardTasks { get; set; }
        public virtual ICollection<GroupBoardProject> GroupBoardProjects { get; set; }
    }
}
