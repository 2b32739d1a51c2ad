using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary> Режим остановки. </summary>
    public enum Механизм_Правил_Сообщений_режим_остановки
    {
        /// <summary> Продолжить обработку правил сообщений. </summary>
        [Description("Продолжить")]
        Продолжить = 0,
        /// <summary> Остановить обработку правил сообщений. </summary>
        [Description("Оставновить")]
        Оставновить = 1
    }
}
