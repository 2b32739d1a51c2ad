using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary>
    ///     Типы данных для импорта
    /// </summary>
    public enum Тип_данных_для_импорта
    {
        /// <summary>
        ///     Подразделения
        /// </summary>
        [Description("Подразделения")] Подразделения = 0,

        /// <summary>
        ///     Сотрудники
        /// </summary>
        [Description("Сотрудники")] Сотрудники = 1,

        /// <summary>
        ///     Контрагентов
        /// </summary>
        [Description("Контрагенты")] Контрагенты = 2
    }
}
