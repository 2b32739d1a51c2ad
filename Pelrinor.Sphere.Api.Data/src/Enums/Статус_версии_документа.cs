using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary>
    /// Статус версии документа
    /// </summary>
    public enum Статус_версии_документа
    {
        /// <summary>
        /// Актуальная версия
        /// </summary>
        [Description("Актуальная")]
        Актуальная = 1,

        /// <summary>
        /// Новая версия
        /// </summary>
        [Description("Новая")]
        Новая = 2,

        /// <summary>
        /// Устаревшая версия
        /// </summary>
        [Description("Устаревшая")]
        Устаревшая = 4
    }
}
