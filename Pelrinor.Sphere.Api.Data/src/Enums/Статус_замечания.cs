using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary>
    ///     Статус замечания
    /// </summary>
    public enum Статус_замечания
    {
        /// <summary>
        ///     Новое
        /// </summary>
        [Description("Новое")] Новое = 0,

        /// <summary>
        ///     В работе
        /// </summary>
        [Description("В работе")] В_работе = 1,

        /// <summary>
        ///     Даны решения
        /// </summary>
        [Description("Даны решения")] Даны_решения = 2,

        /// <summary>
        ///     Просрочено
        /// </summary>
        [Description("Просрочено")] Просрочено = 4,

        /// <summary>
        ///     Закрыто
        /// </summary>
        [Description("Закрыто")] Закрыто = 8
    }
}
