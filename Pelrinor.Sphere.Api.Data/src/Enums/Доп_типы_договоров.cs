using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary>
    /// Дополнительные типы договоров
    /// </summary>
    public enum Доп_типы_договоров
    {
        /// <summary>
        /// Договор ОД
        /// </summary>
        [Description("Договор ОД")]
        Договор_ОД = 1,
        /// <summary>
        /// Договор ОХД
        /// </summary>
        [Description("Договор ОХД")]
        Договор_ОХД = 2
    }
}
