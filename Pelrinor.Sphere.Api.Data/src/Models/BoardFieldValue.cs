namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Value of a project's field for one task.
    /// </summary>
    public class BoardFieldValue
    {
        public int Id { get; set; }
        public Guid BoardProjectFieldUid { get; set; }
        public Guid TaskUid { get; set; }
        public string TypedValue { get; set; }
        public string Value { get; set; }
    }
}
