/*
 * Read-only queries over the Sphere database context for pro-task views, comments, resources and
 * relations. Each method builds an EF Core query with AsNoTracking, materializes it, and on any
 * exception logs it and returns null. Callers therefore have to treat null as a failure and an
 * empty collection as no matching rows. Filter-based methods shape the query with HandleLazyArgs
 * and then load every row it yields. LazyLoadArgs methods hand paging to LazyLoadAsync. The admin
 * methods start from the GetQueryOpenRequestsForAdmin and GetQueryOpenTasksForAdmin base queries
 * built from the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.ProTasks.Repository
{
    public partial class ProTasksRepository
    {
        /// <summary>
        /// Applies the filter through HandleLazyArgs to the whole ProTaskView set; AsNoTracking
        /// keeps the change tracker from holding entities that are only read.
        /// </summary>
        public async Task<IEnumerable<ProTaskView>?> GetAsync(ProTaskFilter filter, CancellationToken ct = default)
        {
            try
            {
                var query = _sphereContext.ProTaskView
                    .AsNoTracking()
                    .HandleLazyArgs(filter);

                return await query.ToArrayAsync(ct);
            }
            catch (Exception e)
            {
                // The message is empty, so the logged exception is the only detail; returning null
                // tells the caller the query failed rather than found nothing.
                _logger.LogError(e, "");
                return null;
            }
        }
        
        /// <summary>
        /// Получение заявок для админа с постраничной загрузкой
        /// </summary>
        public async Task<IEnumerable<ProTaskView>?> GetQueryOpenRequestsForAdminAsync(LazyLoadArgs args, CancellationToken ct = default)
        {
            try
            {
                // LazyLoadAsync takes the page settings from args and runs the admin open-requests
                // base query, so only the requested slice is read.
                return await GetQueryOpenRequestsForAdmin(_sphereContext)
                    .LazyLoadAsync(args, ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "");
                return null;
            }
        }
        
        /// <summary>
        /// Получение задач для админа по фильтру
        /// </summary>
        public async Task<IEnumerable<ProTaskView>?> GetQueryOpenTasksForAdminAsync(ProTaskFilter filter, CancellationToken ct = default)
        {
            try
            {
                // Same filter pipeline as GetAsync, but it starts from the admin open-tasks base
                // query instead of the full view.
                var query = GetQueryOpenTasksForAdmin(_sphereContext)
                    .HandleLazyArgs(filter);

                return await query.ToArrayAsync(ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "");
                return null;
            }
        }

        /// <summary>
        /// This overload takes LazyLoadArgs and pages the result, unlike the filter-based
        /// GetQueryOpenTasksForAdminAsync.
        /// </summary>
        public async Task<IEnumerable<ProTaskView>?> GetQueryOpenTasksForAdmin(LazyLoadArgs args, CancellationToken ct = default)
        {
            try
            {
                // Passing the context selects the query-building overload rather than this method,
                // so the call does not recurse.
                return await GetQueryOpenTasksForAdmin(_sphereContext)
                    .LazyLoadAsync(args, ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "");
                return null;
            }
        }

        /// <summary>
        /// Получить список комментариев для задачи
        /// </summary>
        /// <param name="taskUid">идентификатор задачи</param>
        public async Task<IEnumerable<ProTaskCommentView>?> GetCommentsAsync(Guid taskUid, CancellationToken ct = default)
        {
            try
            {
                // Joins each comment to its task on ElemId equal to the task's Id, so comments can
                // be selected by the task's Uid; a task with Uid U and Id 5 yields the comments
                // whose ElemId is 5.
                var query = _sphereContext.ProTaskCommentView
                    .AsNoTracking()
                    .Join(
                        inner: _sphereContext.ProTask
                                   .AsNoTracking(),
                        outerKeySelector: comment => comment.ElemId,
                        innerKeySelector: task => task.Id,
                        resultSelector: (comment, task) => new
                        {
                            comment,
                            task
                        })
                    .Where(x => x.task.Uid == taskUid)
                    .Select(h => h.comment);

                // A task with no comments gives an empty array, not null.
                return await query.ToArrayAsync(ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения списка комментариев для задачи {taskUid}");
                return null;
            }
        }

        public async Task<ProTaskResourceView?> GetResourceAsync(int resourceId, CancellationToken ct = default)
        {
            try
            {
                var query = _sphereContext.ProTaskResourceView
                    .AsNoTracking()
                    .Where(x => x.Id == resourceId);

                // FirstOrDefaultAsync yields null when no resource has this id, the same value
                // returned on error, so a caller cannot tell the two apart.
                return await query.FirstOrDefaultAsync(ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения ресурса {resourceId}");
                return null;
            }
        }

        /// <summary>
        /// Получение информации о ресурсах, к которым привязана задача
        /// </summary>
        /// <param name="taskUid">идентификатор задачи</param>
        public async Task<IEnumerable<ProTaskResourceView>?> GetResourcesAsync(Guid taskUid, CancellationToken ct = default)
        {
            try
            {
                // Resources carry TaskUid themselves, so no join is needed here.
                var query = _sphereContext.ProTaskResourceView
                    .AsNoTracking()
                    .Where(x => x.TaskUid == taskUid);

                return await query.ToArrayAsync(ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения списка ресурсов для задачи {taskUid}");
                return null;
            }
        }

        public async Task<IEnumerable<ProTaskRelation>?> GetRelationsAsync(Guid taskUid, CancellationToken ct = default)
        {
            try
            {
                // Relations are matched on TaskUid directly; an unknown Uid gives an empty array.
                var query = _sphereContext.ProTaskRelation
                    .AsNoTracking()
                    .Where(x => x.TaskUid == taskUid);

                return await query.ToArrayAsync(ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения связей задачи {taskUid}");
                return null;
            }
        }
    }
}
