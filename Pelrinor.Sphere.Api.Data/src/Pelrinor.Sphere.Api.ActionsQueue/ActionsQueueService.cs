/*
 * In-memory queue of actions of type T. Callers write to an unbounded channel, and the background
 * loop reads the actions in order, one at a time. Each action gets its own async service scope and
 * is passed to the singleton handler. A handler exception is logged and the loop moves on to the
 * next action.
 */
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.ActionsQueue;

/// <summary>
/// Очередь действий в памяти программы. Фоновая задача берёт действия по порядку и передаёт
/// каждое обработчику в своей области сервисов; ошибка обработчика пишется в лог, очередь идёт дальше.
/// </summary>
public class ActionsQueueService<T> : BackgroundService, IActionsQueueService<T>
{
    private readonly Channel<T> _channel = Channel.CreateUnbounded<T>();
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IActionHandler<T> _handler;
    private readonly ILogger<ActionsQueueService<T>> _logger;

    public ActionsQueueService(IServiceScopeFactory scopeFactory, IActionHandler<T> handler, ILogger<ActionsQueueService<T>> logger)
    {
        _scopeFactory = scopeFactory;
        _handler = handler;
        _logger = logger;
    }

    public Task<bool> EnqueueAction(T action)
    {
        // A null action is rejected with false. TryWrite on an unbounded channel fails only once
        // its writer has been completed.
        return Task.FromResult(action != null && _channel.Writer.TryWrite(action));
    }

    public async Task<bool> EnqueueActions(IEnumerable<T> actions)
    {
        var result = true;
        // Enqueuing continues after a failure, and the result is false if any one fails: [a, null,
        // b] enqueues a and b and returns false.
        foreach (var action in actions)
            result &= await EnqueueAction(action);
        return result;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The loop ends when stoppingToken fires, and actions still queued at that point are not
        // handled.
        await foreach (var action in _channel.Reader.ReadAllAsync(stoppingToken))
        {
            try
            {
                // The scope is disposed after each action, so scoped services such as contexts do
                // not outlive it.
                await using var scope = _scopeFactory.CreateAsyncScope();
                await _handler.HandleAction(scope.ServiceProvider, action, stoppingToken);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка обработки действия из очереди");
            }
        }
    }
}

public static class ActionsQueueServiceCollectionExtensions
{
    /// <summary>
    /// Регистрирует очередь действий типа T с обработчиком THandler и её фоновую задачу
    /// </summary>
    public static IServiceCollection AddActionsQueue<T, THandler>(this IServiceCollection services)
        where THandler : class, IActionHandler<T>
    {
        services.AddSingleton<IActionHandler<T>, THandler>();
        // The concrete type is registered once and both the queue interface and the hosted service
        // forward to it. This way enqueuers and the reading loop share one channel; separate
        // registrations would create two instances.
        services.AddSingleton<ActionsQueueService<T>>();
        services.AddSingleton<IActionsQueueService<T>>(sp => sp.GetRequiredService<ActionsQueueService<T>>());
        services.AddHostedService(sp => sp.GetRequiredService<ActionsQueueService<T>>());
        return services;
    }
}
