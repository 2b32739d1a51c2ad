using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary> Методы сохранения поручений. </summary>
    public enum Механизм_Правил_Сообщений_методы_сохранение_поручений
    {
        /// <summary> Обычное поручение. </summary>
        [Description("Обычное поручение")]
        Обычное_поручение = 0,

        /// <summary> Поручение с датой. </summary>
        [Description("Поручение с датой")]
        Поручение_с_датой = 1,
        
        /// <summary> Поручение с оповещением. </summary>
        [Description("Поручение с оповещением")]
        Поручение_с_оповещением = 2
    }
}
