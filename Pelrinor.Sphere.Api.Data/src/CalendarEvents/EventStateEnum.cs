using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.CalendarEvents
{
    /// <summary>
    /// Состояния события календаря
    /// </summary>
    public enum EventStateEnum
    {
        /// <summary>
        /// Событие открыто
        /// </summary>
        [Description("Открыто")]
        Open = 0,

        /// <summary>
        /// Событие состоялось
        /// </summary>
        [Description("Состоялось")]
        Happened = 1,

        /// <summary>
        /// Событие не состоялось
        /// </summary>
        [Description("Не состоялось")]
        Not_happen = 2,
    }
}
