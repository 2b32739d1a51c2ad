using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Main.Services.Notifications;

/// <summary>
/// Вид изменения задачи доски
/// </summary>
public enum BoardTaskUpdateType
{
    Create,
    Update,
    Delete
}

/// <summary>
/// Шаблон уведомления об изменении задачи доски: заголовок и текст по виду изменения
/// </summary>
public class BoardTaskUpdateNotificationModel
{
    public BoardTaskUpdateNotificationModel(BoardTaskUpdateType updateType) => UpdateType = updateType;

    public BoardTaskUpdateType UpdateType { get; }

    public string GetSubject(BoardTask task) => UpdateType switch
    {
        BoardTaskUpdateType.Create => "Новая задача",
        BoardTaskUpdateType.Delete => "Задача удалена",
        _ => "Задача изменена"
    };

    public string GetBody(BoardTask task) => UpdateType switch
    {
        BoardTaskUpdateType.Create => $"Вам назначена задача №{task.IdInProject} «{task.Name}»",
        BoardTaskUpdateType.Delete => $"Задача №{task.IdInProject} «{task.Name}» удалена",
        _ => $"Задача №{task.IdInProject} «{task.Name}» изменена"
    };
}
