/*
 * Partial updates for tasks and their resources: marking resources read, setting a task to draft,
 * replacing a task's checklist, and saving a whole resource. Most methods build or project an
 * entity holding only its key, attach it to the shared context and flag only the changed columns
 * as modified, so SaveChanges writes just those columns. Every method catches exceptions, logs
 * them and returns false or null instead of throwing.
 */
using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.ModelsAudit;
using Pelrinor.Sphere.Api.Main.Services.Projects;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Options;

namespace Pelrinor.Sphere.Api.Main.Services.ProTasks.Repository;

public partial class ProTasksRepository
{
    /// <summary>
    /// Marks as read the task's unread resources whose resource uid is in the list the substitution
    /// service returns for this user. Resources already read keep their original date and reader,
    /// and the method returns true even when nothing matched.
    /// </summary>
    public async Task<bool> SetResourceDateReadAsync(Guid taskUid, Guid userUid, CancellationToken ct)
    {
        try
        {
            //Выбираем все подмены
            var subs = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Tasks, ct);

            //Загружаем ресурсы с правильными uid и у которых не установлен флаг прочтенности
            var resources = await _sphereContext.ProTaskResource
                .AsNoTracking()
                .Where(x => x.TaskUid == taskUid &&
                            subs.Contains(x.ResourceUid) &&
                            x.DateRead == null)
                .Select(x => new ProTaskResource
                {
                    Id = x.Id,
                }) 
                .ToArrayAsync(ct);
            // The projected rows carry only Id, so attaching them as Unchanged and flagging
            // DateRead and WhoRead produces updates of just those two columns.
            _sphereContext.ProTaskResource.AttachRange(resources);
            foreach (var row in resources)
            {
                // DateTime.Now is the server's local time, not UTC.
                row.DateRead = DateTime.Now;
                _sphereContext.Entry(row).Property(x => x.DateRead).IsModified = true;
                
                row.WhoRead = userUid;
                _sphereContext.Entry(row).Property(x => x.WhoRead).IsModified = true;
            }

            //Сохраняем изменения
            await _sphereContext.SaveChangesAsync(ct);

            return true;
        }
        catch (Exception exc)
        {
            _logger.LogError(exc, $"Ошибка установки даты прочтения ресурса задачи {taskUid} пользователем {userUid}");
            return false;
        }
    }

    public async Task<bool> SetTaskAsDraft(int taskId, CancellationToken ct)
    {
        try
        {
            // This stub holds only the key and nothing is read first, so for a nonexistent id the
            // update affects no row, SaveChanges throws a concurrency exception, and the method
            // returns false.
            var dbTask = new ProTask()
            {
                Id = taskId
            };
            _sphereContext.ProTask.Attach(dbTask);
            dbTask.StatusId = (int)TaskStatusEnum.Draft;
            _sphereContext.Entry(dbTask).Property(x => x.StatusId).IsModified = true;
            
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception exc)
        {
            _logger.LogError(exc, $"Ошибка отметки задачи как черновик {taskId}");
            return false;
        }
    }

    public async Task<CheckList?> UpdateCheckList(Guid taskUid, CheckList checkList, CancellationToken ct)
    {
        try
        {
            // The task is looked up first, so an unknown uid returns null before any write. Only
            // Id is projected, so the attached stub updates only CheckList.
            var taskDb = await _sphereContext.ProTask
                .AsNoTracking()
                .Where(x => x.Uid == taskUid)
                .Select(x => new ProTask()
                {
                    Id = x.Id,
                })
                .FirstOrDefaultAsync(ct);

            if (taskDb == null)
            {
                return null;
            }

            // The checklist is stored as a string, and the caller gets back the same object it
            // passed in, not a re-read copy.
            var checkListString = Serialize(checkList);

            _sphereContext.ProTask.Attach(taskDb);
            taskDb.CheckList = checkListString;
            _sphereContext.Entry(taskDb).Property(x => x.CheckList).IsModified = true;

            await _sphereContext.SaveChangesAsync(ct);

            return checkList;
        }
        catch (Exception exc)
        {
            _logger.LogError(exc, $"Ошибка обновления чек листа для задачи {taskUid}");
            return null;
        }
    }

    public async Task<ProTaskResourceView?> UpdateResource(ProTaskResourceView resource, CancellationToken ct)
    {
        // Non-positive ids return null before any database work.
        if (resource.Id <= 0)
        {
            return null;
        }
        
        try
        {
            var dbRes = (ProTaskResource)resource;
            // Update marks every mapped column modified, so all values from the view model
            // overwrite the row.
            _sphereContext.ProTaskResource.Update(dbRes);
            await _sphereContext.SaveChangesAsync(ct);
            // Detaching stops the saved entity from staying tracked in the shared context, so a
            // later attach with the same Id does not conflict. The row is then read back from the
            // view.
            _sphereContext.Entry(dbRes).State = EntityState.Detached;

            return await _sphereContext.ProTaskResourceView
                    .AsNoTracking()
                    .Where(x => x.Id == dbRes.Id)
                    .FirstAsync();
        }
        catch (Exception exc)
        {
            _logger.LogError(exc, $"Ошибка обновления ресурса задачи");
            return null;
        }
    }
}
