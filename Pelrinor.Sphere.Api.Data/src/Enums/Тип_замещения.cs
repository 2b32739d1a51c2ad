using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary>
    ///     Тип замещения
    /// </summary>
    public enum Тип_замещения
    {
        /// <summary>
        ///     Согласования
        /// </summary>
        [Description("Согласования")] Согласования = 1,

        /// <summary>
        ///     Документооборот
        /// </summary>
        [Description("Документооборот")] Документооборот = 2,

        /// <summary>
        ///     Задачи
        /// </summary>
        [Description("Задачи")] Задачи = 4,

        /// <summary>
        ///     Все
        /// </summary>
        [Description("Все")] Все = 7
    }
}
