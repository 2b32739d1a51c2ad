using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
    /// <summary>
    /// Типы шага согласования
    /// </summary>
    public enum ProcessStepTypeEnum
    {
        /// <summary>
        /// Основной
        /// </summary>
        [Description("Основной")]
        Primary = 1,

        /// <summary>
        /// Вспомогательный
        /// </summary>
        [Description("Вспомогательный")]
        Secondary = 2
    }
}
