/*
 * Applies edits to existing tasks and task categories through the shared EF Core context. A full
 * task edit saves the incoming view as a task, then writes one audit record per changed field
 * through the monitoring service and returns a freshly loaded view. A status change sets
 * completion fields on a tracked task and, when closing, also raises its role-1 resource records
 * to full progress. Every method logs a failure and returns null or false instead of throwing.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.ModelsAudit;
using AppObjectChange = Pelrinor.Sphere.Api.Data.ModelsAudit.AppObjectChange;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.ProTasks.Repository;

public partial class ProTasksRepository
{
    /// <summary>
    /// Обновить задачу
    /// </summary>
    public async Task<ProTaskView?> UpdateTask(ProTaskView task, Guid editorUserUid, CancellationToken ct)
    {
        // A non-positive Id cannot match a stored row, so the database is not queried.
        if (task.Id <= 0)
            return null;
        
        try
        {
            // The untracked snapshot is the baseline for change detection, and it does not clash
            // with attaching newTask, which has the same key.
            var origTask = await _sphereContext.ProTask
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == task.Id, ct);
            
            if (origTask is null)
                return null;
            
            var newTask = (ProTask)task;
            
            // Update marks every column as modified, so the whole incoming task is written except
            // CheckList, which is excluded on the next line.
            _sphereContext.ProTask.Update(newTask);
            
            // Чек-лист не обновляем, только через Checklist service
            _sphereContext.Entry(newTask).Property(x => x.CheckList).IsModified = false;
            
            await _sphereContext.SaveChangesAsync(ct);
            
            //check change
            var changes = ChangesDetector.GetChangedValues(origTask, newTask).Where(x => x.ValueName != "CheckList");
            
            // The filtered sequence is enumerated twice, once by Any and once by the foreach.
            if (changes.Any())
            {
                // One timestamp is shared by all change records from this save.
                var now = DateTime.UtcNow;
                
                foreach (var edit in changes)
                {
                    var changeItem = new AppObjectChange
                    {
                        ObjUid = origTask.Uid,
                        Datesave = now,
                        TableName = "ProTask",
                        Name = edit.ValueName,
                        Oldvalue = edit.OldValue?.ToString(),
                        OldvalueInfo = edit.ValueName,
                        Newvalue = edit.NewValue?.ToString(),
                        NewvalueInfo = edit.ValueName,
                        Usersaveuid = editorUserUid
                    };

                    // CancellationToken.None keeps audit writes going even if ct is cancelled
                    // after the task was already saved.
                    await _monitoringService.AddChangeForObject(changeItem, CancellationToken.None);
                }
            }
            
            // Получаем исполнителей
            task = await _sphereContext.ProTaskView
                .AsNoTracking()
                .Include(p => p.Resources)
                .FirstAsync(x => x.Id == task.Id, ct);

            // The caller receives the reloaded view with Resources, not the object it passed in.
            // FirstAsync throws if the row is gone, and the catch block then returns null.
            return task;
        }
        catch (Exception e)
        {
            // A failure after SaveChangesAsync still returns null, even though the task update is
            // already stored.
            _logger.LogError(e, $"Ошибка обновления задачи {task.Id}");
            return null;
        }
    }
    

    /// <summary>
    /// Обновить статус задачи
    /// </summary>
    public async Task<bool> UpdateTaskStatus(int taskId, Guid acceptorUid, int resolutionId, int statusId,  CancellationToken ct)
    {
        try
        {
            // The task is tracked, so the assignments below become an UPDATE at SaveChangesAsync.
            var task = await _sphereContext.ProTask.FirstOrDefaultAsync(x => x.Id == taskId, ct);
            
            if (task is null)
                return false;

            // DateDone is set on every status change, in local time, unlike the UTC audit
            // timestamp.
            task.DateDone = DateTime.Now;
            task.AcceptorUid = acceptorUid;
            task.ResolutionId = resolutionId;
            task.StatusId = statusId;
            // Закрытая задача выполнена на 100%, переоткрытая начинается заново
            task.IsDone = statusId == 4;
            // For example, statusId 4 gives IsDone true and Progress 100, while any other status
            // resets Progress to 0.
            task.Progress = task.IsDone ? 100 : 0;

            // Своевременность исполнения
            if (statusId == 4)
            {
                // The fact start is filled only if it is missing, taking the earlier of the base
                // and plan starts.
                task.FactDateBegin ??= new[]
                {
                    task.BaseDateBegin,
                    task.PlanDateBegin,
                }.Min(a => a);
                
                // An existing fact end is kept.
                task.FactDateEnd ??= DateTime.Now;

                // Задачи исполнителей тоже закрываем
                var resources = await GetResources(task.Uid, CancellationToken.None);
                
                // Only resources with RoleId 1 whose progress is not yet 100 are changed.
                if (resources is not null && resources.Any())
                {
                    foreach (var resource in resources.Where(x=>x.RoleId == 1 
                                                                && x.Progress != 100))
                    {
                        // The converted object is attached rather than loaded, so Progress is
                        // explicitly marked as the one column to write.
                        var model = (ProTaskResource)resource;
                        
                        // Пока только менеджер имеет доступ к закрытию задачи,
                        // поэтому статус переопределится
                        
                        _sphereContext.ProTaskResource.Attach(model);
                        model.Progress = 100;
                        
                        _sphereContext.Entry(model).Property(x => x.Progress).IsModified = true;
                    }
                }
            }
            else
            {
                // Идет просрочка
                if (task.FactDateEnd.HasValue)
                    task.FactDateEnd = null;
            }

            // A single save persists the task and its resource progress changes together.
            await _sphereContext.SaveChangesAsync(ct);
            
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка обновления статуса задачи {taskId}");
            return false;
        }
    }

    /// <summary>
    /// Обновить категорию задачу
    /// </summary>
    public async Task<ProTaskCat?> UpdateTaskCategory(ProTaskCat taskCat, CancellationToken ct)
    {
        // Same guard as UpdateTask: a non-positive Id returns null without touching the context.
        if (taskCat.Id <= 0)
            return null;

        try
        {
            // Update writes every column of the supplied category.
            _sphereContext.ProTaskCat.Update(taskCat);
            await _sphereContext.SaveChangesAsync(ct);
            
            // Detaching stops the context tracking the returned instance, so a later Update of
            // another instance with the same key does not conflict.
            _sphereContext.Entry(taskCat).State = EntityState.Detached;
            return taskCat;
        }
        catch (Exception e)
        {
            // Any failure is logged and reported as null.
            _logger.LogError(e, $"Ошибка обновления категории задач");
            return null;
        }
    }

}
