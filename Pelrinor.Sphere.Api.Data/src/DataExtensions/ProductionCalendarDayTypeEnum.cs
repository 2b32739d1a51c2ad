using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
    /// <summary>
    ///     Типы дня в производственном календаре
    /// </summary>
    public enum ProductionCalendarDayTypeEnum
    {
        /// <summary>
        ///     Рабочий день
        /// </summary>
        [Description("Рабочий день")]
        Working = 0,

        /// <summary>
        ///     Мероприятие
        /// </summary>
        [Description("Мероприятие")]
        Event = 1,

        /// <summary>
        ///     Выходной день
        /// </summary>
        [Description("Выходной день")]
        Weekend = 2,

        /// <summary>
        ///     Предпраздничный день
        /// </summary>
        [Description("Предпраздничный день")]
        PreHoliday = 3,

        /// <summary>
        ///     Праздничный день
        /// </summary>
        [Description("Праздничный день")]
        Holiday = 4
    }
}
