/*
 * Reads task lists through GetTasksForFilter and deletes task comments, links, resources,
 * subscriptions and whole tasks through the shared _sphereContext. Every method catches its own
 * exceptions, logs them with _logger and reports failure through the return value instead of
 * throwing: the readers return null, and the deleters return false. Single-row deletes go through
 * the change tracker and SaveChangesAsync, while RemoveTask issues set-based deletes inside a
 * database transaction.
 */
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.ProTasks.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public partial class ProTasksRepository
    {
        public async Task<IEnumerable<ProTaskView>> GetTasksForResponsible(ProTaskFilter filter, CancellationToken ct)
        {
            try
            {
                // The query is built but not run until ToArrayAsync, so database errors surface
                // inside this try block.
                var query = await GetTasksForFilter(filter, false);
                var result = await query.ToArrayAsync(ct);
                return result;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения списка задач для пользователя {filter.ResponsibleUid}");
                // Failure yields null, not an empty sequence, so callers must check for null
                // separately from "no tasks".
                return null;
            }
        }

        public async Task<IEnumerable<ProTaskView>> GetTasksFromResponsible(ProTaskFilter filter, CancellationToken ct)
        {
            try
            {
                // Same materialise-or-null pattern as GetTasksForResponsible, but it passes
                // different flags to GetTasksForFilter.
                var query = await GetTasksForFilter(filter, true, false);
                var result = await query.ToArrayAsync(ct);
                return result;
            }

            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения списка задач от пользователя {filter.ResponsibleUid}");
                return null;
            }
        }

        public async Task<bool> RemoveComment(int commentId, CancellationToken ct)
        {
            try
            {
                // RemoveRange enumerates the query, so the matching rows are loaded and marked
                // deleted. If no comment has this id, nothing is removed and the method still
                // returns true.
                _sphereContext.ProTaskComment.RemoveRange(_sphereContext.ProTaskComment.Where(x => x.Id == commentId));
                await _sphereContext.SaveChangesAsync(ct);
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка удаления комментария {commentId}");
                return false;
            }
        }

        public async Task<bool> RemoveLink(int relationId, CancellationToken ct)
        {
            try
            {
                _sphereContext.ProTaskRelation.RemoveRange(_sphereContext.ProTaskRelation.Where(x => x.Id == relationId));
                await _sphereContext.SaveChangesAsync(ct);
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка удаления связи задач {relationId}");
                return false;
            }
        }

        public async Task<bool> RemoveResource(int resId, CancellationToken ct)
        {
            try
            {
                _sphereContext.ProTaskResource.RemoveRange(_sphereContext.ProTaskResource.Where(x => x.Id == resId));
                await _sphereContext.SaveChangesAsync(ct);
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка удаления ресурса {resId} задачи");
                return false;
            }
        }

        public async Task<bool> RemoveSubscriber(int taskId, Guid subscriberUid, int typeId, CancellationToken ct)
        {
            try
            {
                // TypeId is treated as a bit mask, and any shared bit selects a row. For typeId 3,
                // rows with TypeId 1, 2 or 6 match and a row with 4 does not. A matched row is
                // deleted whole even if it carries other bits, and typeId 0 matches nothing.
                _sphereContext.ProTaskNotify.RemoveRange(_sphereContext.ProTaskNotify.Where(x => x.TaskId == taskId && x.SubscUid == subscriberUid && (x.TypeId & typeId) > 0));
                await _sphereContext.SaveChangesAsync(ct);
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка удаления подписки пользователя {subscriberUid} к задаче {taskId}");
                return false;
            }
        }

        /// <summary>
        /// Deletes the task's comments, subscriptions, links in either direction, resources and
        /// then the task itself, and commits. Returns false on any error; all deletes run inside
        /// one transaction.
        /// </summary>
        public async Task<bool> RemoveTask(int taskId, CancellationToken ct)
        {
            // Joins an ambient transaction if the context already has one, so in that case the
            // commit below commits the caller's transaction too.
            var tran = _sphereContext.Database.CurrentTransaction ?? await _sphereContext.Database.BeginTransactionAsync(ct);
            try
            {                
                // ExecuteDeleteAsync runs each DELETE immediately in the database and bypasses the
                // change tracker. Dependent rows are removed before the task row itself.
                var r = await _sphereContext.ProTaskComment.Where(x => x.ElemId == taskId).ExecuteDeleteAsync();
                r = await _sphereContext.ProTaskNotify.Where(x => x.TaskId == taskId).ExecuteDeleteAsync();
                // Removes links in which the task appears on either side, as the child through
                // TaskId or as the parent through RelationParentId.
                r = await _sphereContext.ProTaskRelation.Where(x => x.TaskId == taskId || x.RelationParentId == taskId).ExecuteDeleteAsync();
                r = await _sphereContext.ProTaskResource.Where(x => x.TaskId == taskId).ExecuteDeleteAsync();
                r = await _sphereContext.ProTask.Where(x => x.Id == taskId).ExecuteDeleteAsync();

                // Nothing becomes permanent until this commit. An exception in any earlier delete
                // skips it and goes to the catch below.
                await tran.CommitAsync(ct);

                return true;
            }
            catch(Exception e)
            {
                // The error is logged and false is returned, so callers see only whether the whole
                // removal succeeded.
                _logger.LogError(e, $"Ошибка удаления задачи {taskId}");
                return false;
            }
        }
    }
}
