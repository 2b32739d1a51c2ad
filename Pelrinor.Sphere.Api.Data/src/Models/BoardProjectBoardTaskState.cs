/*
 * Pairs a project Uid with a task state Id and an IndexNumber, and has no Id of its own.
 */
namespace Pelrinor.Sphere.Api.Data.Models
{
    public class BoardProjectBoardTaskState
    {
        public Guid ProjectUid { get; set; }
        public int TaskStateId { get; set; }
        public int IndexNumber { get; set; }
    }
}
