/*
 * Adds tasks and task categories through the shared EF Core context. It also checks whether a
 * category or any of its descendants holds tasks, counts tasks, lists a project's categories and
 * loads a task's checklist. Every method catches exceptions, logs them through _logger and returns
 * null, so null means failure, not an empty result. Add writes the task and its resources inside
 * one transaction and then re-reads the saved task through GetTask.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Logging;
using Pelrinor.Sphere.Api.Logging.RabbitMq;
using Pelrinor.Sphere.Api.RabbitMq;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.ProTasks.Repository;

/// <summary>
/// Репозиторий задач
/// </summary>
public partial class ProTasksRepository
{
    /// <summary>
    /// Добавление задачи
    /// </summary>
    public async Task<ProTaskView?> Add(ProTaskView task, CancellationToken ct)
    {
        try
        {
            // Any incoming id is discarded so the database assigns a new key.
            task.Id = 0;
            var dbValue = (ProTask)task;
            await using (var transaction = await _sphereContext.Database.BeginTransactionAsync(ct))
            {
                //сохранение изменений в задаче
                dbValue.IsSaved = true;

                _sphereContext.ProTask.Add(dbValue);

                // The first save fills dbValue.Id with the generated key, which the resources
                // below must reference.
                await _sphereContext.SaveChangesAsync(ct);

                //сохранение сведений о загруженных файлах
                if (task.Resources != null && task.Resources.Any())
                {
                    var resources = task.Resources.Select(x => (ProTaskResource)x).ToList();
                    // Each resource is bound to the new task's key before being added.
                    resources.ForEach(r => r.TaskId = dbValue.Id);
                    _sphereContext.ProTaskResource.AddRange(resources);
                    await _sphereContext.SaveChangesAsync(ct);
                }

                // The commit comes only after both saves. If either save throws, the transaction
                // is disposed uncommitted and rolled back, so no task is left without its
                // resources.
                await transaction.CommitAsync(ct);
            }

            // CancellationToken.None is used so that cancelling the caller's token cannot abort
            // this read after the data is already committed.
            return await GetTask(dbValue.Id, CancellationToken.None);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка добавления задачи");
            return null;
        }
    }

    /// <summary>
    /// Добавление категории задач
    /// </summary>
    public async Task<ProTaskCat?> AddTaskCat(ProTaskCat taskCat, CancellationToken ct)
    {
        try
        {
            taskCat.Id = 0;
            _sphereContext.ProTaskCat.Add(taskCat);
            await _sphereContext.SaveChangesAsync(ct);

            // Detaching stops the context tracking the returned instance, so later edits to it are
            // not picked up by this context's next SaveChanges.
            _sphereContext.Entry(taskCat).State = EntityState.Detached;

            return taskCat;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка добавления категории задач");
            return null;
        }
    }

    /// <summary>
    /// Проверка наличия задач в категории задач
    /// </summary>
    public async Task<bool?> CheckTasksExists(int catId, CancellationToken ct)
    {
        try
        {
            var catHaveTask = await _sphereContext.ProTask.AnyAsync(x => x.CatId == catId, ct);

            if (catHaveTask)
                return true;

            // Child categories are those whose CatId equals catId, and each one is searched
            // recursively, depth first.
            var catChildren = await _sphereContext.ProTaskCat.AsNoTracking()
                .Where(x => x.CatId == catId)
                .Select(x => x.Id)
                .ToArrayAsync(ct);

            foreach (var childCatId in catChildren)
            {
                var haveTask = await CheckTasksExists(childCatId, ct);

                // Only false continues the loop. If child A returns false and child B returns
                // null, the result is null, because an error in any subtree makes the whole answer
                // unknown.
                if(haveTask is null or true)
                    return haveTask;
            }

            return false;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка проверки наличия задач в категории {catId}");
            return null;
        }
    }

    /// <summary>
    /// Получение общего количества записей
    /// </summary>
    public async Task<int?> Count(CancellationToken cancellationToken)
    {
        try
        {
            var result = await _sphereContext.ProTaskView.CountAsync(cancellationToken);
            return result;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения количества задач");
            return null;
        }
    }

    /// <summary>
    /// Список категорий задач проекта
    /// </summary>
    public async Task<IEnumerable<ProTaskCat>?> Cats(int projectId, CancellationToken ct)
    {
        try
        {
            // Only categories whose ProjectId matches are returned; the array is empty when there
            // are none.
            var result = await _sphereContext.ProTaskCat.AsNoTracking()
                .Where(x => x.ProjectId == projectId)
                .ToArrayAsync(ct);

            return result;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения списка категорий задач для проекта {projectId}");
            return null;
        }
    }

    /// <summary>
    /// Получение чек листа для задачи
    /// </summary>
    public async Task<CheckList?> GetCheckList(Guid taskUid, CancellationToken ct)
    {
        try
        {
            var chkJson = await _getTaskCheckList(_sphereContext, taskUid, ct);

            // A missing or empty checklist yields an empty CheckList, so null from this method
            // signals only an error.
            if(string.IsNullOrEmpty(chkJson))
                return new CheckList();

            var result = Deserialize<CheckList>(chkJson);

            return result;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения чек листа для задачи {taskUid}");
            return null;
        }
    }
}
