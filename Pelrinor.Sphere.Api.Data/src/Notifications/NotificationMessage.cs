namespace Pelrinor.Sphere.Api.Data.Notifications;

/// <summary>
/// Уведомление для отправки
/// </summary>
public class NotificationMessage
{
    /// <summary>
    /// The Id matches the id of the message record it was sent from.
    /// </summary>
    public int Id { get; set; } // Id в аспп.сообщения

    /// <summary>
    /// Заголовок
    /// </summary>
    public string Subject { get; set; }

    /// <summary>
    /// Содержимое
    /// </summary>
    public string Body { get; set; }

    /// <summary>
    /// Кто инициировал отправку
    /// </summary>
    public string SenderName { get; set; }

    /// <summary>
    /// Дата отправки
    /// </summary>
    public DateTime DateSend { get; set; }

    /// <summary>
    /// Объект уведомления - guid
    /// </summary>
    public Guid? ObjectUid { get; set; }

    /// <summary>
    /// Объект уведомления - ref
    /// </summary>
    public string ObjectReference { get; set; }
}
