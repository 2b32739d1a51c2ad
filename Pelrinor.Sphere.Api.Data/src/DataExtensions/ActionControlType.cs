using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
    /// <summary>
    /// Тип контроля действия
    /// </summary>
    public enum ActionControlType
    {
        /// <summary>
        /// Делегирование
        /// </summary>
        [Description("Делегировать")]
        Delegate = 1,

        /// <summary>
        /// Поручение
        /// </summary>
        [Description("Поручить")]
        Instruct = 2,

        /// <summary>
        /// Ознакомление
        /// </summary>
        [Description("Ознакомиться")]
        Familiarize = 4
    }
}
