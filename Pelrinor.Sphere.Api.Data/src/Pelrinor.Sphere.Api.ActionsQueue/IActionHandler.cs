namespace Pelrinor.Sphere.Api.ActionsQueue;

/// <summary>
/// Обработчик действий очереди
/// </summary>
public interface IActionHandler<T>
{
    /// <summary>
    /// Обработать действие; provider - область сервисов, созданная для этого действия
    /// </summary>
    Task HandleAction(IServiceProvider provider, T action, CancellationToken ct);
}
