namespace Pelrinor.Sphere.Api.Data.Notifications;

/// <summary>
/// Пользователь уведомлений
/// </summary>
public class UserInfo
{
    /// <summary>
    /// Guid пользователя
    /// </summary>
    public Guid UserUid { get; set; }
    
    /// <summary>
    /// Почта
    /// </summary>
    public string Email { get; set; }

    /// <summary>
    /// Настройки
    /// </summary>
    public IEnumerable<NotificationOption> Settings { get; set; }
}
