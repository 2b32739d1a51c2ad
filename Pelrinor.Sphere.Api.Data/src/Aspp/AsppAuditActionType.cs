using System;

namespace Pelrinor.Sphere.Api.Data.Aspp
{
    /// <summary>
    /// Типы действий с документом для аудита
    /// </summary>
    [Flags]
    public enum AsppAuditDocActionTypes
    {
        /// <summary>
        /// Добавление
        /// </summary>
        Add = 1,
        /// <summary>
        /// Обновление
        /// </summary>
        Update = 2,
        /// <summary>
        /// Добавление в состав
        /// </summary>
        AddComponent = 4,
        /// <summary>
        /// Удаление из состава
        /// </summary>
        RemoveComponent = 8,
        /// <summary>
        /// Добавление в технологический процесс
        /// </summary>
        AddProcess = 16,
        /// <summary>
        /// Удаление из технологического процесса
        /// </summary>
        RemoveProcess = 32
    }

    /// <summary>
    /// Типы действий с заказом для аудита
    /// </summary>
    [Flags]
    public enum AsppAuditOrderActionTypes
    {
        /// <summary>
        /// Добавление
        /// </summary>
        Add = 1
    }
}
