// ReSharper disable once CheckNamespace

namespace Pelrinor.Sphere.Api.Data.Notifications;

/// <summary>
/// Вариант уведомления (управление уведомлениям)
/// -----------
/// Тип 
/// Приложение 
/// Почта 
/// </summary>
public class NotificationOption : NotificationOptionBase
{
    /// <summary>
    /// Название типа (readname)
    /// </summary>
    public string Label { get; set; }
}
