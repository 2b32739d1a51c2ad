using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary>
    /// Причины отказа от поручения
    /// </summary>
	public enum Причины_отказа_поручений
    {
        /// <summary>
        /// Сотрудник
        /// </summary>
        [Description("Не входит в мои обязанности")]
        Сотрудник = 1,

        /// <summary>
        /// Подразделение
        /// </summary>
        [Description("Не входит в обязанности подразделения")]
        Подразделение = 2,

        /// <summary>
        /// Однофамилец
        /// </summary>
        [Description("Я - однофамилец")]
        Однофамилец = 4,

        /// <summary>
        /// Дубль
        /// </summary>
        [Description("Уже выполнено / Дубликат")]
        Дубль = 8,

        /// <summary>
        /// Другое
        /// </summary>
        [Description("Другое")]
        Другое = 16
    }
}
