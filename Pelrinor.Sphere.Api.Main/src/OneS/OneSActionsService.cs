using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.LaborProtection.OneS;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.OneS.Repository;
using Pelrinor.Sphere.Api.ActionsQueue;
using Microsoft.Extensions.DependencyInjection;

namespace Pelrinor.Sphere.Api.Main.Services.OneS;

/// <summary>
/// Сервис обработки событий для 1С
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class OneSActionsService
{
    private readonly OneSActionsRepository _repository;
    private readonly IActionsQueueService<OneSAction> _syncService;

    /// <summary>
    /// Сервис обработки событий для 1С
    /// </summary>
    public OneSActionsService(OneSActionsRepository oneSActionsRepository, IActionsQueueService<OneSAction> syncService)
    {
        _repository = oneSActionsRepository;
        _syncService = syncService;
    }

    #region Api
    
    /// <summary>
    /// Получить количество событий из 1С
    /// </summary>
    public async Task<int?> GetActionsCount(CancellationToken ct = default)
    {
        return await _repository.GetActionsCount(ct);
    }

    /// <summary>
    /// Получить весь список заявок из 1С Lazy
    /// </summary>
    public async Task<IEnumerable<OneSAction>?> GetActionsLazy(LazyLoadArgs? args, CancellationToken ct = default)
    {
        if (args is null) return null;
        return await _repository.GetActionsLazy(args, ct);
    }

    /// <summary>
    /// Добавить новое событие для 1С. Если необходимо добавить несколько событий для одного объекта - нужно использовать не этот метод, а AddActions
    /// </summary>
    [Obsolete("For 1C")]
    public async Task<OneSActionLegacy?> AddLegacyAction(string action, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(action)) return null;
        return await _repository.AddLegacyAction(action, ct);
    }

    /// <summary>
    /// Пометить действие для обработки
    /// </summary>
    public async Task<bool> HandleAction(int actionId, CancellationToken ct = default)
    {
        // Only an unhandled action is fetched, so an unknown or already handled id gives false and
        // nothing is queued again.
        var action = await _repository.GetUnhandledAction(actionId, ct);
        if (action is null) return false;
        // Queuing only marks the action for processing; the handler closes it later once handling
        // succeeds.
        return await _syncService.EnqueueAction(action);
    }

    /// <summary>
    /// Закрыть событие. Если закрытий нет - значит событие не обработано
    /// </summary>
    public async Task<bool> CloseAction(int? actionId, CancellationToken ct = default)
    {
        // A null id is rejected here, so callers may pass an action's nullable id directly.
        if (actionId is null) return false;
        return await _repository.CloseAction(actionId.Value, ct);
    }

    /// <summary>
    /// Дата добавления последнего события 
    /// </summary>
    public async Task<DateTime?> GetDateAddLastEntry(CancellationToken ct = default)
    {
        return await _repository.GetDateAddLastEntry(ct);
    }

    /// <summary>
    /// Добавить комментарий к событию
    /// </summary>
    public async Task<OneSAction?> AddComment(int id, string? comment, CancellationToken ct = default)
    {
        // Zero is treated as "no id" and returns null without a repository call.
        if (id == 0) return null;
        return await _repository.AddComment(id, comment, ct);
    }

    #region For1С

    /// <summary>
    /// Добавить новые события для 1С. 
    /// </summary>
    public async Task<bool> AddActions(ActionObjTypes type, IEnumerable<string>? actions, CancellationToken ct = default)
    {
        // Empty or null input gives false without a repository call; a false result therefore does
        // not tell an empty batch apart from a failed insert or enqueue.
        if (actions is null || !actions.Any()) return false;
        // Actions are stored first and only the stored records are queued, so every queued action
        // already has a persistent record to close later.
        var added = await _repository.AddActions(type, actions, ct);
        if (added is null) return false;
        return await _syncService.EnqueueActions(added);
    }

    #endregion

    #endregion
}
