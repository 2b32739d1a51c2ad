/*
 * Board data-access operations on the EF Core context `_sphereContext`: unlinking a user from a
 * group or a group from a project, creating or editing a project, and reading and writing change
 * logs. Public methods catch every exception, log it through `_logger` and return false or null,
 * so callers see failure only as that value. `SetProject` runs a transaction when it inserts a
 * project so that its three starting task states are saved with it. `AddLogs` records task
 * property changes as `BoardTaskLogs` rows, and `GetLogsForTaskById` reads them back with their
 * authors attached.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.DataExtensions;

namespace Pelrinor.Sphere.Api.Main.Services.Board.Repository
{
    /// <summary>
    /// Репозиторий по работе с бд в разделе Доска
    /// </summary>
    public partial class BoardRepository
    {
        /// <summary>
        /// Удалить пользователя у группы
        /// </summary>
        /// <param name="groupUid"></param>
        /// <param name="userUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<bool> DeleteUserFromGroup(Guid groupUid, Guid userUid, CancellationToken ct)
        {
            try
            {
                // Looks up the single group–user link row; if there is none, nothing is removed.
                var groupUser = await _sphereContext.GroupSecUser.FirstOrDefaultAsync(
                    x => x.GroupUid == groupUid && x.UserUid == userUid, ct)
                .ConfigureAwait(false);

                if (groupUser != null)
                    _sphereContext.GroupSecUser.Remove(groupUser);

                // Runs even when no link was found, so an absent link still yields true; false
                // comes only from an exception.
                await _sphereContext.SaveChangesAsync(ct).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка удаления пользователя из группы");
                return false;
            }
        }

        /// <summary>
        /// Удалить группу из проекта
        /// </summary>
        /// <param name="groupUid"></param>
        /// <param name="projectUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<bool> DeleteGroupFromProject(Guid groupUid, Guid projectUid, CancellationToken ct)
        {
            try
            {
                // Same pattern as `DeleteUserFromGroup`: a missing group–project link is not an
                // error and the method still returns true.
                var groupProject = await _sphereContext.GroupBoardProject.FirstOrDefaultAsync(
                    x => x.GroupUid == groupUid && x.ProjectUid == projectUid, ct)
                .ConfigureAwait(false);

                if (groupProject != null)
                    _sphereContext.GroupBoardProject.Remove(groupProject);

                await _sphereContext.SaveChangesAsync(ct).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка удаления пользователя из группы");
                return false;
            }
        }

        /// <summary>
        /// Создать проект
        /// </summary>
        /// <param name="project"></param>
        /// <param name="userUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<BoardProject?> SetProject(BoardProject project, Guid userUid, CancellationToken ct)
        {
            try
            {
                // An existing project is detected only by `Id`; any `Id` not found in the table
                // takes the insert branch.
                var dbProject = await _sphereContext.BoardProject.FirstOrDefaultAsync(x => x.Id == project.Id)
                    .ConfigureAwait(false);

                if (dbProject is null)
                {
                    var transaction = _sphereContext.Database.BeginTransaction();
                    try
                    {
                        // The project is saved first so its row exists before the task states
                        // below refer to it through `project.Uid`.
                        var entityProject = _sphereContext.BoardProject.Add(project);
                        await _sphereContext.SaveChangesAsync(ct).ConfigureAwait(false);

                        // Default columns for a new board, ordered by `IndexNumber` 0, 1, 2; only
                        // the last one has `CanCloseTasks` set.
                        var taskStates = new[]
                        {
                            new BoardTaskState {Name = "Нужно сделать", CanCloseTasks = false, IndexNumber = 0, ProjectUid = project.Uid,},
                            new BoardTaskState {Name = "В работе", CanCloseTasks = false, IndexNumber = 1, ProjectUid = project.Uid},
                            new BoardTaskState {Name = "Выполнено", CanCloseTasks = true, IndexNumber = 2, ProjectUid = project.Uid}
                        };
                        _sphereContext.BoardTaskState.AddRange(taskStates);

                        await _sphereContext.SaveChangesAsync(ct).ConfigureAwait(false);

                        // If the second save throws, `Commit` is never reached and disposing the
                        // transaction rolls back, so the project is not left without its states.
                        transaction.Commit();
                        return entityProject.Entity;
                    }
                    finally
                    {
                        transaction.Dispose();
                    }
                }
                else
                {
                    // When `CanEdit` returns false, the exception is caught below and the method
                    // returns null instead of throwing.
                    if (!CanEdit(dbProject.Uid, userUid))
                        throw new Exception("У пользователя нет прав на редактирование");

                    // Copies the scalar values of the incoming `project` onto the tracked entity,
                    // so only changed columns are sent on save.
                    _sphereContext.Entry(dbProject).CurrentValues.SetValues(project);
                    await _sphereContext.SaveChangesAsync(ct).ConfigureAwait(false);
                    return dbProject;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка получения документа для задачи");
                return null;
            }
        }

        /// <summary>
        /// Получить логи для пользователя
        /// </summary>
        /// <param name="userUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<BoardLog>?> GetLogsForUser(Guid userUid, CancellationToken ct)
        {
            try
            {
                // Logs are scoped to the newest project this user created, not to every project
                // the user belongs to. A user with no created project gets null.
                var project = await GetProjectFromUid(userUid, ct);
                if (project is null)
                    return null;

                // `Include` loads each log's `Task`; results are filtered to that project's tasks
                // and returned oldest first by `DateStarted`.
                return await _sphereContext.BoardLogs
                    .Include(x => x.Task)
                    .Where(x => x.Task.ProjectUid == project.Uid)
                    .OrderBy(x => x.DateStarted)
                    .ToListAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка получения задач для пользователя");
                return null;
            }
        }

        /// <summary>
        /// The latest project the user made.
        /// </summary>
        private async Task<BoardProject?> GetProjectFromUid(Guid userUid, CancellationToken ct)
        {
            // Newest by `DateCreate` wins; if the user created nothing, this returns null.
            return await _sphereContext.BoardProject
                .Where(x => x.CreatorUid == userUid)
                .OrderByDescending(x => x.DateCreate)
                .FirstOrDefaultAsync(ct);
        }

        /// <summary>
        /// Получить логи для задачи
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<BoardTaskLogs>?> GetLogsForTaskById(int taskId, CancellationToken ct)
        {
            try
            {
                var task = await _sphereContext.BoardTask.FirstOrDefaultAsync(x => x.Id == taskId, ct)
                    .ConfigureAwait(false);
                // A missing task and a task with no logs both return null, not an empty list.
                if (task is null)
                    return null;

                var taskLogs = await _sphereContext.BoardTaskLogs.Where(x => x.TaskId == taskId).ToListAsync(ct)
                    .ConfigureAwait(false);
                if (!taskLogs.Any())
                    return null;

                // Collects the author ids, which EF translates into an IN filter so that all
                // authors load in one query.
                var userUids = taskLogs.Select(x => x.AuthorUid);
                // Only `Uid`, `Login` and `Displaytxt` are loaded for each author; other `SecUser`
                // fields stay at their defaults.
                var users = await _sphereContext.SecUser.Where(x => userUids.Contains(x.Uid))
                    .Select(x => new SecUser { Uid = x.Uid, Login = x.Login, Displaytxt = x.Displaytxt }).ToListAsync(ct)
                    .ConfigureAwait(false);

                // Each log gets its author from the loaded list, or null if no matching user
                // exists, and the result is ordered newest first by `ChangeDate`.
                return taskLogs.Select(x => new BoardTaskLogs
                {
                    PropertyName = x.PropertyName,
                    AuthorU = users.FirstOrDefault(y => y.Uid == x.AuthorUid),
                    ChangeDate = x.ChangeDate,
                    NewValue = x.NewValue,
                    OldValue = x.OldValue,
                    TaskId = x.TaskId
                }).OrderByDescending(x => x.ChangeDate).ToArray();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения логов для задачи {taskId}");
                return null;
            }
        }

        private async Task AddLogs(int objId, IEnumerable<IChangedValue> changedValues, Guid? authorUid, CancellationToken ct)
        {
            try
            {
                foreach(var changedValue in changedValues)
                {
                    // These three properties are never logged, so changes to them leave no history
                    // rows.
                    if (changedValue.ValueName == nameof(BoardTask.StateName)
                        || changedValue.ValueName == nameof(BoardTask.UpdateDate)
                        || changedValue.ValueName == nameof(BoardTask.CreateDate))
                        continue;
                    // Entries are only staged here; the single save after the loop writes them all
                    // together.
                    var table = _sphereContext.BoardTaskLogs;
                    var entity = new BoardTaskLogs();
                    entity.TaskId = objId;
                    // A null `authorUid` throws at this point; the catch logs it and the save
                    // after the loop is skipped.
                    entity.AuthorUid = authorUid!.Value;
                    entity.PropertyName = changedValue.ValueName;
                    // Old and new values are turned into display text before storing, so the log
                    // keeps readable strings rather than raw ids.
                    entity.OldValue = await GetRusTaskPropValue(changedValue.OldValue, changedValue.ValueName, ct)
                        .ConfigureAwait(false);
                    entity.NewValue = await GetRusTaskPropValue(changedValue.NewValue, changedValue.ValueName, ct)
                        .ConfigureAwait(false);
                    // Local server time, not UTC.
                    entity.ChangeDate = DateTime.Now;
                    table.Add(entity);
                }
                // Nothing is rethrown: a failed save is only logged and the caller cannot tell it
                // happened.
                await _sphereContext.SaveChangesAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка записи списка изменений задачи {objId}");
            }
        }

        /// <summary>
        /// Turns a raw property value into display text by property name. In every branch, a value
        /// of the wrong runtime type yields null rather than an exception.
        /// </summary>
        private async Task<string?> GetStringValue(object obj, string propName, CancellationToken ct)
        {
            if (propName == "AttachedFileName")
                return obj as string;

            // Formatted with the current culture's short date pattern; any non-`DateTime` value
            // gives null.
            if (propName == "Date")
                return obj is DateTime dt ? dt.ToShortDateString() : null;

            if (propName == "Responsible" || propName == "ResponsibleUid")
            {
                if (obj is not Guid userUid)
                    return null;

                var user = await _sphereContext.SecUser.FirstOrDefaultAsync(x => x.Uid == userUid, ct)
                    .ConfigureAwait(false);
                // Joined as first and last name, then trimmed, so an empty first or last name
                // leaves no stray space.
                return user is null ? null : $"{user.Firstname} {user.Lastname}".Trim();
            }

            // Matches `State`, `StateId` and `StateName`, and resolves the integer id to the
            // state's `Name` in the database.
            if (propName == nameof(BoardTask.State) || propName == $"{nameof(BoardTask.State)}Id" || propName == $"{nameof(BoardTask.StateName)}")
            {
                if(obj is not int stateId)
                    return null;

                var state = await _sphereContext.BoardTaskState.FirstOrDefaultAsync(x => x.Id == stateId, ct)
                    .ConfigureAwait(false);
                return state?.Name;
            }

            // Priority ids are not looked up in the database; they are checked against the enum
            // instead.
            if (propName == "Priority" || propName == "PriorityId" || propName == "PriorityName")
            {
                if (obj is not int stateId)
                    return null;

                // Priorities are the values of TaskState.
                return Enum.IsDefined(typeof(TaskState), stateId) ? ((TaskState)stateId).GetEnumDescription() : null;
            }

            // Same name formatting as the responsible-user branch above.
            if (propName == "Author" || propName == "AuthorUid")
            {
                if (obj is not Guid userUid)
                    return null;

                var user = await _sphereContext.SecUser.FirstOrDefaultAsync(x => x.Uid == userUid, ct)
                    .ConfigureAwait(false);
                return user is null ? null : $"{user.Firstname} {user.Lastname}".Trim();
            }

            // Fallback for any other property; a null `obj` gives null.
            return obj?.ToString();
        }
    }
}
