/*
 * Five ascending levels numbered 0 to 4, so comparing the numbers orders them from Lowest to
 * Highest.
 */
using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
    /// <summary>
    /// Приоритет задачи
    /// </summary>
    public enum TaskState
    {
        [Description("Самый низкий")] Lowest = 0,
        [Description("Низкий")] Low = 1,
        [Description("Средний")] Medium = 2,
        [Description("Высокий")] High = 3,
        [Description("Самый высокий")] Highest = 4
    }
}
