using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary>
    /// Состояние проекта
    /// </summary>
    public enum Project_state
    {
        /// <summary>
        /// Не выполнен
        /// </summary>
        [Description("Не выполнен")]
        Not_done = 0,

        /// <summary>
        /// Приостановлен
        /// </summary>
        [Description("Приостановлен")]
        Suspend = 1,

        /// <summary>
        /// Выполнен
        /// </summary>
        [Description("Выполнен")]
        Done = 2
    }
}
