using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
    /// <summary>
    /// Типы закрытия задачи
    /// </summary>
    public enum TaskClosingType
    {
        /// <summary>
        /// Закрывает постановщик
        /// </summary>
        [Description("Закрывает постановщик")] Initiator = 1,

        /// <summary>
        /// Закрывает любой ответственный
        /// </summary>
        [Description("Закрывает ответственный (любой)")] ResponsibleAny = 2,

        /// <summary>
        /// Закрывают все ответственные
        /// </summary>
        [Description("Закрывают ответственные (все)")] ResponsibleAll = 4,
        
        /// <summary>
        /// Закрывает любой
        /// </summary>
        [Description("Закрывает любой")] Any = 8
    }
}
