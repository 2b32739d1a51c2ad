/*
 * Reads task-board data (groups, group–project links, task logs, board projects and task states)
 * from the shared _sphereContext, with each method running a single query. Any exception,
 * including cancellation through ct, is logged via _logger and turned into a null result rather
 * than rethrown. Callers must therefore treat null as failure and an empty collection as no
 * matches. Most queries use AsNoTracking, while the board project and task state lists are loaded
 * as tracked entities.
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

namespace Pelrinor.Sphere.Api.Main.Services.Board.Repository;

/// <summary>
///     Репозиторий раздела "Доска Задач"
/// </summary>
public partial class BoardRepository
{
    public async Task<IEnumerable<Group>> GetGroupsAsync(CancellationToken ct = default)
    {
        try
        {
            // Loads every group in one materialized list with no paging or filtering.
            return await _sphereContext.Group
               .AsNoTracking()
               .ToListAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения групп");

            // A failed or cancelled query yields null, never an empty list.
            return null;
        }
    }

    public async Task<IEnumerable<Group>> GetGroupsAsync(LazyLoadArgs args, CancellationToken ct = default)
    {
        try
        {
            // The paging or shaping applied here comes entirely from args through LazyLoadAsync;
            // the query adds no filter of its own.
            return await _sphereContext.Group
               .AsNoTracking()
               .LazyLoadAsync(args, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения групп");

            return null;
        }
    }

    /// <summary>
    ///     Получение группы проекта по её UID'у
    /// </summary>
    /// <param name="uid"> Уникальный идентификатор группы </param>
    /// <param name="ct"> Токен отмены </param>
    /// <returns> Группа проекта </returns>
    public async Task<Data.Models.Group> GetGroupByUidAsync(Guid uid, CancellationToken ct = default)
    {
        try
        {
            // Null comes back both when no group has this uid and when the query fails, so the
            // caller cannot tell the two apart.
            return await _sphereContext.Group
               .AsNoTracking()
               .FirstOrDefaultAsync(x => x.Uid == uid);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения группы");

            return null;
        }
    }
    
    public async Task<IEnumerable<Group>> GetGroupsByProjectUidAsync(Guid projectUid, CancellationToken ct = default)
    {
        try
        {
            // This is an inner join on GroupBoardProject.GroupUid, so groups with no link row for
            // projectUid are dropped. With no Distinct, a group linked to the same project by two
            // rows appears twice in the result.
            return await _sphereContext.Group
               .AsNoTracking()
               .Join(_sphereContext.GroupBoardProject.AsNoTracking(), 
                     gr => gr.Uid, 
                     grPrj => grPrj.GroupUid, 
                     (gr, grPrj) => new
                                    {
                                            gr, 
                                            grPrj
                                    })
               .Where(x => x.grPrj.ProjectUid == projectUid)
               .Select(x => x.gr)
               .ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения групп для проекта");

            return null;
        }
    }

    public async Task<IEnumerable<BoardTaskLogs>> GetBoardTaskLogsAsync(int taskId, CancellationToken ct = default)
    {
        try
        {
            // Log entries are returned newest first; an unknown taskId gives an empty array, not
            // null.
            return await _sphereContext.BoardTaskLogs
               .AsNoTracking()
               .Where(x => x.TaskId == taskId)
               .OrderByDescending(x => x.ChangeDate)
               .ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения журнала задачи");

            return null;
        }
    }


    /// <summary>
    ///     Получение проектов для доски
    /// </summary>
    /// <param name="ct"> Токен отмены </param>
    /// <returns> Проекты для доски </returns>
    public async Task<IEnumerable<BoardProject>> GetBoardProjectsAsync(CancellationToken ct = default)
    {
        try
        {
            // Without AsNoTracking these entities stay attached to _sphereContext, so edits to
            // them can be persisted by a later save on the same context.
            return await _sphereContext.BoardProject
               .ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения документа для задачи");

            return null;
        }
    }

    /// <summary>
    ///     Получение статусов задачи
    /// </summary>
    /// <param name="ct"> Токен отмены </param>
    /// <returns> Статусы задачи </returns>
    public async Task<IEnumerable<BoardTaskState>> GetBoardTaskStatesAsync(CancellationToken ct = default)
    {
        try
        {
            // Returns every task state row, tracked by the context, in whatever order the database
            // yields.
            return await _sphereContext.BoardTaskState
               .ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения статусов");

            return null;
        }
    }
}
