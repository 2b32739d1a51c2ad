namespace Pelrinor.Sphere.Api.ActionsQueue;

/// <summary>
/// Очередь действий: поставленные действия по одному передаются обработчику <see cref="IActionHandler{T}"/>
/// </summary>
public interface IActionsQueueService<T>
{
    /// <summary>
    /// Поставить действие в очередь
    /// </summary>
    Task<bool> EnqueueAction(T action);

    /// <summary>
    /// Поставить действия в очередь в их порядке
    /// </summary>
    Task<bool> EnqueueActions(IEnumerable<T> actions);
}
