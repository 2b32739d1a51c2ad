namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Values of BoardTask.System.
    /// </summary>
    public static class BoardTaskValue
    {
        public const string SprintSystem = "Sprint";
    }

    /// <summary>
    /// States of a sprint in BoardSprintHistory.
    /// </summary>
    public static class BoardTaskStateType
    {
        public const string Closed = "Closed";
    }
}
