/*
 * Reads board data through the shared _sphereContext and _logger of the partial BoardRepository:
 * task states, tasks, and the users of projects and groups, plus text for a logged task property
 * value. The three GetTaskForRead overloads find one task by Uid, by Id, or by project name and
 * number in the project. Each lets the read through only when the user is the author or a watcher,
 * and otherwise logs and rethrows. GetBoardTaskForProject builds on GetStatesForProject. The
 * list-returning methods log failures and return null instead of throwing, so callers must check
 * for null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Board.Repository;

public partial class BoardRepository
{
    public async Task<string> GetRusTaskPropValue(object obj, string propName, CancellationToken ct)
    {
        // A bool or DateTime value is turned into text before propName is checked; the only bool
        // logged is IsClosed, so true shows as "Закрыто" and false as "Открыто". Dates come out as
        // day.month.four-digit year.
        if (obj is bool stateIo) return stateIo ? "Закрыто" : "Открыто";
        if (obj is DateTime date) return date.ToString("dd.MM.yyyy");
            
        // Each case returns on its own, so the fallback at the end is reached only for names not
        // listed here. Inside a case, a failed cast or query is logged and gives null rather than
        // text.
        switch (propName)
        {
            case "Состояние": 
                try
                {
                    // obj must hold an int state Id, or the cast fails. An Id with no matching row
                    // gives an empty string, not null.
                    var stateName = await _sphereContext.BoardTaskState.Where(x => x.Id == (int)obj).Select(x => x.Name).FirstOrDefaultAsync(ct); 
                    return stateName ?? string.Empty;
                } catch (Exception ex)
                {
                    _logger.LogError(ex, "Состояние не установлено");
                    return null;
                }

            case "Срок выполнения":
                try
                {
                    if (obj == null) return string.Empty;
                    // The deadline is the value itself (a new one is logged before it is stored),
                    // written as the dates above.
                    return ((DateTimeOffset)obj).ToString("dd.MM.yyyy");
                } catch (Exception ex)
                {
                    _logger.LogError(ex, "Срок выполнения не установлен");
                    return null;
                }

            case "Исполнитель":
                try
                {
                    if (obj == null) return string.Empty;
                    // obj must hold a Guid user Uid. An unknown Uid gives an empty string, while
                    // an object of another type fails the cast and gives null.
                    string executorName = await _sphereContext.SecUser.Where(x => x.Uid == (Guid)obj).Select(x => x.Displaytxt).FirstOrDefaultAsync(ct);
                    string res = executorName ?? string.Empty;
                    return res;
                } catch (Exception ex)
                {
                    _logger.LogError(ex, "Исполнитель установлен");
                    return null;
                }
                
            case "Приоритет": 
                try
                {
                    // The text comes from the GetEnumDescription extension for the TaskState
                    // value.
                    return ((TaskState)obj).GetEnumDescription();
                } catch (Exception ex)
                {
                    _logger.LogError(ex, "Приоритет не установлен");
                    return null;
                }
        }

        // Values of names not listed above come out through ToString, and a null value gives an
        // empty string.
        return obj?.ToString() ?? string.Empty;
    }
    
    /// <summary>
    /// The task is loaded without tracking, so changes made to it are not saved by a later
    /// SaveChanges on this context.
    /// </summary>
    public async Task<BoardTask> GetTaskForRead(Guid taskUid, Guid userUid, CancellationToken ct)
    {
        try
        {
            var res = await _sphereContext.BoardTask
                .AsNoTracking()
                .Where(x => x.Uid == taskUid)
                .FirstOrDefaultAsync(ct);
            if (res == null)
                throw new Exception($@"Бессмысленный запрос отсутствующей задачи: uid= - {taskUid.ToString()}");
            
            // The || check skips the watcher query when the user is the author. Watchers are found
            // by the task's Uid, as in the other overloads.
            if (res.AuthorUid != userUid && 
                !await _sphereContext.BoardTaskWatcher.AnyAsync(x=>x.BoardTaskUid == res.Uid && x.UserUid == userUid, ct))
                throw new Exception("Задача не доступна на чтение для пользователя");

            return res;
        } catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения задачи");
            // A missing task and a refused read both reach the caller as a plain Exception, logged
            // once here. throw; keeps the original stack trace.
            throw;
        }
    }

    /// <summary>
    /// Follows the same rules as the Uid overload, but the task is found by its integer Id.
    /// </summary>
    public async Task<BoardTask> GetTaskForRead(int taskId, Guid userUid, CancellationToken ct)
    {
        try
        {
            var res = await _sphereContext.BoardTask
                .AsNoTracking()
                .Where(x => x.Id == taskId)
                .FirstOrDefaultAsync(ct);
            if (res == null)
                throw new Exception($@"Бессмысленный запрос отсутстсующей задачи - id{taskId}");
            if (res.AuthorUid != userUid &&
                !await _sphereContext.BoardTaskWatcher.AnyAsync(x =>
                    x.BoardTaskUid == res.Uid && x.UserUid == userUid, ct))
                throw new Exception("Задача не доступна на чтение для пользователя");
            return res;
        } catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения задачи");
            throw;
        }
    }

    /// <summary>
    /// Matches the task by project name and its number within the project. Unlike the other
    /// overloads, the returned entity is tracked by the context.
    /// </summary>
    public async Task<BoardTask> GetTaskForRead(int idInProject, string projectName, Guid userUid, CancellationToken ct)
    {
        try
        {
            // The filter goes through the ProjectU navigation by Name. If several tasks match,
            // FirstOrDefault returns one with no ordering applied.
            var res = await (from task in _sphereContext.BoardTask
                where task.ProjectU.Name == projectName && task.IdInProject == idInProject
                select task).FirstOrDefaultAsync(ct);
            
            if (res == null)
                throw new Exception("Несуществующая задача");
            if (res.AuthorUid != userUid && 
                !await _sphereContext.BoardTaskWatcher.AnyAsync(x=>x.BoardTaskUid == res.Uid && x.UserUid == userUid, ct))
                throw new Exception("Задача не доступна на чтение для пользователя");
            
            return res;
        } catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения задачи");
            throw;
        }
    }

    public async Task<IEnumerable<BoardTaskState>> GetStatesForProject(Guid projectUid, CancellationToken ct)
    {
        try
        {
            // Returns every state stored for the project. On a query failure it returns null.
            return await _sphereContext.BoardTaskState
                .Where(x => x.ProjectUid == projectUid)
                .ToArrayAsync(ct);
        } catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения статусов для проекта");
            return null;
        }
    }

    public async Task<IEnumerable<BoardTask>> GetBoardTaskForProject(Guid projectUid, Guid userUid, CancellationToken ct)
    {
        try
        {
            // If GetStatesForProject returns null, the Select below throws. The catch then logs
            // it, and this method also returns null.
            var states = await GetStatesForProject(projectUid, ct);
            var taskStateIds = states.Select(x => x.Id).ToArray();
            // Keeps only tasks of the project whose StateId is one of that project's state Ids.
            // The array becomes an IN list in the query.
            var initStaff = await _sphereContext.BoardTask.Where(x => x.ProjectUid == projectUid)
                .Where(x => taskStateIds.Contains((int)x.StateId)).ToArrayAsync(ct);
            return initStaff;
        } catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения полльзователей для группы");
            return null;
        }
    }
    
    public async Task<IEnumerable<BoardTask>> GetTasksFromRootTaskId(int rootTaskId, Guid userUid, CancellationToken ct)
    {
        try
        {
            // Gets only the direct children of rootTaskId. The author-or-watcher rule runs in the
            // same database query as a correlated subquery, so hidden children never leave the
            // database.
            var res = await _sphereContext.BoardTask.Where(x => x.ParentId == rootTaskId)
                .Where(x => x.AuthorUid == userUid ||
                            _sphereContext.BoardTaskWatcher.Any(w => w.BoardTaskUid == x.Uid && w.UserUid == userUid))
                .ToArrayAsync(ct);

            return res;
        } catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения полльзователей для группы");
            return null;
        }
    }

    public async Task<IEnumerable<SecUser>> GetUsersForProject(Guid projectUid, CancellationToken ct)
    {
        try
        {
            // Uses a filter over SecUser instead of a join, so a user in several groups of the
            // project is still returned once.
            var initStaff = await _sphereContext.SecUser.Where(x => _sphereContext.GroupBoardProject
                .Any(y => y.ProjectUid == projectUid && y.GroupU.GroupSecUser.Any(z => z.UserUid == x.Uid))).ToArrayAsync(ct);
            return initStaff;
        } catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения полльзователей для группы");
            return null;
        }
    }

    public async Task<IEnumerable<SecUser>> GetUsersForGroup(Guid groupUid, CancellationToken ct)
    {
        try
        {
            // This is a join over GroupSecUser rows, so a user with more than one row for the
            // group appears once per row. The result is not tracked.
            var initStaff = await (from groupUser in _sphereContext.GroupSecUser.AsNoTracking()
                join user in _sphereContext.SecUser.AsNoTracking() on groupUser.UserUid equals user.Uid
                where groupUser.GroupUid == groupUid
                select user).ToArrayAsync(ct);
            return initStaff;
        } catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения полльзователей для группы");
            return null;
        }
    }
}
