/*
 * Reads a task, its resources and its subscriptions from the database context as read-only queries
 * with change tracking off. Each public method catches any exception, logs it with the task key
 * and returns null, so callers must tell null (failure) apart from an empty result. Single-task
 * lookups by numeric id or Guid run through compiled queries held in static fields, and the filter
 * method hands off to a three-argument overload.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.ProTasks.Repository;

[SphereService(ServiceLifetime.Scoped)]
public partial class ProTasksRepository
{
    /// <summary>
    /// Получение списка ресурсов задачи
    /// </summary>
    /// <param name="taskUid"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<IEnumerable<ProTaskResourceView>> GetResourcesForTask(Guid taskUid, CancellationToken ct = default)
    {
        try
        {
            // ToArrayAsync runs the query inside the try, so database errors are caught here; a
            // task with no resources gives an empty array, not null.
            return await _sphereContext.ProTaskResourceView
                    .AsNoTracking()
                    .Where(x => x.TaskUid == taskUid)
                    .ToArrayAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения списка ресурсов задачи {taskUid}");
            return null;
        }
    }

    /// <summary>
    /// Получение списка подписок на задачу
    /// </summary>
    /// <param name="taskUid"></param>
    /// <returns></returns>
    public async Task<IEnumerable<ProTaskNotifyView>> GetNotifiesForTask(Guid taskUid, CancellationToken ct = default)
    {
        try
        {
            // Subscription rows carry only the numeric TaskId, so they are joined to ProTask to
            // filter by Guid, and only the subscription side is kept. The inner join drops rows
            // whose TaskId matches no task.
            return await _sphereContext.ProTaskNotifyView
                    .AsNoTracking()
                    .Join(_sphereContext.ProTask.AsNoTracking(), notify => notify.TaskId, task => task.Id, (notify, task) => new { notify, task })
                    .Where(x => x.task.Uid == taskUid)
                    .Select(h => h.notify)
                    .ToArrayAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения списка подписок для задачи {taskUid}");
            return null;
        }
    }


    /// <summary>
    /// Compiled once and shared by every repository instance. SingleOrDefault gives null when no
    /// row has the id and throws when several do; GetTaskById logs that throw and returns null.
    /// </summary>
    private static readonly Func<sphereContext, int, CancellationToken, Task<ProTaskView>> _getTaskById
        = EF.CompileAsyncQuery((sphereContext context, int taskId, CancellationToken _)
            => context.ProTaskView.AsNoTracking().SingleOrDefault(x => x.Id == taskId));

    /// <summary>
    /// Same pattern keyed by Uid, so a duplicated Uid also ends as a logged null.
    /// </summary>
    private static readonly Func<sphereContext, Guid, CancellationToken, Task<ProTaskView>> _getTaskByUid
       = EF.CompileAsyncQuery((sphereContext context, Guid taskUid, CancellationToken _)
           => context.ProTaskView.AsNoTracking().SingleOrDefault(x => x.Uid == taskUid));

    public async Task<ProTaskView> GetTaskById(int taskId, CancellationToken ct = default)
    {
        try
        {
            return await _getTaskById(_sphereContext, taskId, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения задачи {taskId}");
            return null;
        }
    }

    public async Task<ProTaskView> GetTaskByUid(Guid taskUid, CancellationToken ct = default)
    {
        try
        {
            return await _getTaskByUid(_sphereContext, taskUid, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения задачи {taskUid}");
            return null;
        }
    }

    /// <summary>
    /// Получение списка задач по фильтру
    /// </summary>
    /// <param name="filter"></param>
    /// <returns></returns>
    public async Task<IEnumerable<ProTaskView>> GetTasksForFilter(ProTaskFilter filter)
    {
        try
        {
            // Exceptions from the overload surface here and are logged with a generic message that
            // omits the filter values.
            var result = await GetTasksForFilter(filter, false, false);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения списка задач по фильтру");
            return null;
        }
    }
}
