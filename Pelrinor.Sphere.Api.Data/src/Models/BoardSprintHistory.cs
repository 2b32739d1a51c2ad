namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// A closed sprint, and the sprint its open tasks moved to (none when they stayed).
    /// </summary>
    public class BoardSprintHistory
    {
        public int Id { get; set; }
        public int SprintTaskId { get; set; }
        public int? MovedToSprintTaskId { get; set; }
        public string State { get; set; }
    }
}
