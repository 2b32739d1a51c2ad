using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary> Функция Механизм Правил Сообщений, очередность. </summary>
    public enum Механизм_Правил_Сообщений_очередность
    {
        /// <summary> Высокая. </summary>
        [Description("Высокая")]
        Высокая = 0,
        /// <summary> Средняя. </summary>
        [Description("Средняя")]
        Средняя = 1,
        /// <summary> Низкая. </summary>
        [Description("Низкая")]
        Низкая = 2
    }
}
