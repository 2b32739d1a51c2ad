namespace Pelrinor.Sphere.Api.Data.Notifications;

/// <summary>
/// Delivery choices for one message type; null for App or Mail means that channel has no explicit
/// setting.
/// </summary>
public class NotificationOptionBase
{
    /// <summary>
    /// Id типа сообщения (поле subsystemTypeId в typename)
    /// </summary>
    public int MsgTypeId { get; set; }

    /// <summary>
    /// Приложение
    /// </summary>
    public bool? App { get; set; }

    /// <summary>
    /// Почта
    /// </summary>
    public bool? Mail { get; set; }
}
