using System;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
    /// <summary>
    ///     Типы ролей  в календаре событий
    /// </summary>
    [Flags]
    public enum EventCalendarRoleAccessModeTypes
    {
        /// <summary>
        ///     Нет доступа
        /// </summary>
        None = 0,

        /// <summary>
        ///     Чтение
        /// </summary>
        Read = 1,

        /// <summary>
        ///     Редактирование
        /// </summary>
        Edit = 2,

        /// <summary>
        /// Вся функциональность.  То же что и чтение + редактирование
        /// </summary>
        ReadAndEdit = 3,
    }
}
