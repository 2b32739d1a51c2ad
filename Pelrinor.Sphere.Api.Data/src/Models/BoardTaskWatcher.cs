namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// A user who follows a task and may read it.
    /// </summary>
    public class BoardTaskWatcher
    {
        public Guid BoardTaskUid { get; set; }
        public Guid UserUid { get; set; }
    }
}
