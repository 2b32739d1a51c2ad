/*
 * Core of the board repository: project, task, sprint, task-state and group reads and writes over
 * one injected database context. Project visibility comes from GetProjectsQuery. A project with no
 * group is visible to everyone, and a grouped project is visible to members of any group linked to
 * it through GroupBoardProjects. CanEdit and CanEditGroup reuse that query, and most write methods
 * call one of them first, throwing a plain Exception when it fails. Writes go through
 * TrySaveChangesAsync, and task create, update and delete also send a notification through the
 * notifications service.
 */
using System.Threading;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.Extensions.Logging;
using Pelrinor.Sphere.Api.RabbitMq;
using Pelrinor.Sphere.Api.Main.Services.Notifications;

namespace Pelrinor.Sphere.Api.Main.Services.Board.Repository;

[SphereService(ServiceLifetime.Scoped)]
public partial class BoardRepository
{
    /// <summary>
    /// Every method here shares this one context, so entities loaded with tracking in one call stay
    /// attached and are written by a later save in the same scope.
    /// </summary>
    private readonly sphereContext _sphereContext;
    private readonly NotificationsService _notificationsService;
    private readonly ILogger<BoardRepository> _logger;

    public BoardRepository(sphereContext sphereContext, ILogger<BoardRepository> logger, NotificationsService notificationsService)
    {
        _sphereContext = sphereContext;
        _notificationsService = notificationsService;
        _logger = logger;
    }

    /// <summary>
    /// Returns null both when no project has this uid and when the user cannot see it. Visibility
    /// is checked through linked groups, not GroupUid itself: a project with GroupUid set is
    /// visible to a member of any group linked to it in GroupBoardProjects.
    /// </summary>
    public async Task<BoardProject> GetProject(Guid projectUid, Guid userUid, CancellationToken ct)
    {
        var project = await _sphereContext.BoardProject
            .FirstOrDefaultAsync(x => x.Uid == projectUid && (!x.GroupUid.HasValue || x.GroupBoardProjects.Any(y => y.GroupU.GroupSecUser.Any(x => x.UserUid == userUid))));

        return project;
    }

    /// <summary>
    /// The name is matched with no ordering, so if two visible projects share a name, which one is
    /// returned is not fixed.
    /// </summary>
    public async Task<BoardProject> GetProjectByName(string projectName, Guid userUid, CancellationToken ct)
    {
        var project = await _sphereContext.BoardProject
            .FirstOrDefaultAsync(x => x.Name == projectName && (!x.GroupUid.HasValue || x.GroupBoardProjects.Any(y => y.GroupU.GroupSecUser.Any(x => x.UserUid == userUid))));

        return project;
    }

    /// <summary>
    /// No visibility filter is applied, and the returned projects are tracked.
    /// </summary>
    public async Task<IEnumerable<BoardProject>> GetAllProjects(CancellationToken ct)
    {
        var projects = await _sphereContext.BoardProject.ToListAsync(cancellationToken: ct);

        return projects;
    }

    /// <summary>
    /// An unknown user gets an empty list, not null.
    /// </summary>
    public async Task<IEnumerable<BoardProject>> GetProjects(Guid userUid, CancellationToken ct)
    {
        var user = await _sphereContext.SecUser
            .FirstOrDefaultAsync(x => x.Uid == userUid, cancellationToken: ct);

        if (user == null)
            return new List<BoardProject>();

        IQueryable<BoardProject> q = GetProjectsQuery(userUid);

        // Descending on IsClosed puts true before false, so closed projects come first; inside
        // each part the newest DateCreate comes first.
        var projects = await q.AsNoTracking()
            .OrderByDescending(x => x.IsClosed)
            .ThenByDescending(x => x.DateCreate)
            .ToListAsync(cancellationToken: ct);

        return projects;
    }

    public async Task<BoardProject> AddProject(BoardProject project, Guid userUid, CancellationToken ct)
    {
        if(!CanEdit(null, userUid))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        // Defaults are filled only where the caller left them empty: a new uid, the current time
        // with timezone removed, and the caller as creator.
        if (project.Uid == Guid.Empty)
            project.Uid = Guid.NewGuid();
        if (project.DateCreate == DateTime.MinValue)
            project.DateCreate = DateTime.Now.RemoveTimezone();
        if (project.CreatorUid == Guid.Empty)
            project.CreatorUid = userUid;

        var entry = await _sphereContext.BoardProject.AddAsync(project, cancellationToken: ct);
        // The project is saved before its group link is added, so the two rows are written by
        // separate saves.
        await _sphereContext.TrySaveChangesAsync(ct);

        // GetProjectsQuery finds grouped projects only through GroupBoardProjects. Without this
        // link row, a project with GroupUid set would match neither branch of the filter and be
        // visible to no one.
        if (project.GroupUid.HasValue)
        {
            await _sphereContext.GroupBoardProject.AddAsync(new()
            {
                ProjectUid = project.Uid,
                GroupUid = project.GroupUid.Value
            }, cancellationToken: ct);
        }

        await _sphereContext.TrySaveChangesAsync(ct);

        return entry.Entity;
    }

    public async Task<BoardProject> UpdateProject(BoardProject project, Guid userUid, CancellationToken ct)
    {
        // The rights check uses the uid stored for this Id and falls back to the incoming uid only
        // when no row has the Id. This way the check follows the project being overwritten, not
        // the uid in the request.
        var storedUid = await _sphereContext.BoardProject.Where(x => x.Id == project.Id).Select(x => (Guid?)x.Uid).FirstOrDefaultAsync(ct);
        if (!CanEdit(storedUid ?? project.Uid, userUid))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        // Update attaches the whole entity and marks every property modified, so fields the caller
        // left empty are written as they are.
        var entry = _sphereContext.BoardProject.Update(project);

        await _sphereContext.TrySaveChangesAsync(ct);

        return entry.Entity;
    }

    [Obsolete("Использовать отдельно Add и Update методы")]
    public async Task<BoardProject> AddOrUpdateProject(BoardProject project, Guid userUid, CancellationToken ct)
    {
        // Chooses add or update by whether the uid exists. UpdateProject repeats its own rights
        // check against the stored uid.
        var findProject = await _sphereContext.BoardProject.AsNoTracking().FirstOrDefaultAsync(x => x.Uid == project.Uid, ct);
        if (findProject == null)
        {
            return await AddProject(project, userUid, ct);
        }

        if (!CanEdit(project.Uid, userUid))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        return await UpdateProject(project, userUid, ct);
    }


    public async Task<bool> CloseProject(Guid projectUid, Guid userUid, CancellationToken ct)
    {
        // A caller without rights gets an exception. The other refusals below return false
        // instead.
        if (!CanEdit(projectUid, userUid))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        // Any task in the project whose IsClosed is not true blocks closing, so the project can
        // close only after all its tasks, sprints included, are closed.
        var badTask = await _sphereContext.BoardTask
            .Where(x => x.ProjectUid == projectUid && x.IsClosed != true)
            .FirstOrDefaultAsync(cancellationToken: ct);

        var openSprintCount = await _sphereContext.BoardTask
            .Where(x => x.ProjectUid == projectUid && x.IsClosed != true && x.System == BoardTaskValue.SprintSystem)
            .CountAsync(ct);

        if (badTask != null || openSprintCount > 0)
            return false;

        var project = await _sphereContext.BoardProject.FirstOrDefaultAsync(x => x.Uid == projectUid, cancellationToken: ct);
        // A project missing here gives false, which looks the same to the caller as being blocked
        // by open tasks.
        if (project == null)
            return false;

        project.IsClosed = true;
        await _sphereContext.TrySaveChangesAsync(ct);

        return true;
    }

    public async Task<BoardTask> GetTask(Guid taskUid, Guid userUid, CancellationToken ct)
    {
        // Access here is by group membership of the task's project, not by author or watcher as in
        // GetTaskForRead. A task with no project never matches. Ordering by CreateDate and then Id
        // picks the newest row if several share the uid.
        var task = await _sphereContext.BoardTask
            .OrderByDescending(x => x.CreateDate)
            .ThenByDescending(x => x.Id)
            .FirstOrDefaultAsync(x => x.Uid == taskUid &&
                                      (
                                        (x.ProjectU != null && (!x.ProjectU.GroupUid.HasValue ||
                                            x.ProjectU.GroupBoardProjects.Any(y => y.GroupU.GroupSecUser.Any(x => x.UserUid == userUid))))
                                      )
        , cancellationToken: ct);

        return task;
    }

    public async Task<BoardTask> GetTask(int taskId, Guid userUid, CancellationToken ct)
    {
        // Same visibility rule as the uid overload; returns null when the id is missing or hidden.
        var task = await _sphereContext.BoardTask
            .OrderByDescending(x => x.CreateDate)
            .ThenByDescending(x => x.Id)
            .FirstOrDefaultAsync(x => x.Id == taskId &&
                                           (
                                                (x.ProjectU != null && (!x.ProjectU.GroupUid.HasValue ||
                                                    x.ProjectU.GroupBoardProjects.Any(y => y.GroupU.GroupSecUser.Any(x => x.UserUid == userUid))))
                                           )
            , cancellationToken: ct);

        return task;
    }

    /// <summary>
    /// Matches by project name plus the task's number inside that project, under the same
    /// visibility rule.
    /// </summary>
    public async Task<BoardTask> GetTask(string projectName, int idInProject, Guid userUid, CancellationToken ct)
    {
        var task = await _sphereContext.BoardTask
            .OrderByDescending(x => x.CreateDate)
            .ThenByDescending(x => x.Id)
            .FirstOrDefaultAsync(x => x.IdInProject == idInProject && x.ProjectU != null &&
                                      x.ProjectU.Name == projectName && (!x.ProjectU.GroupUid.HasValue ||
                                                  x.ProjectU.GroupBoardProjects.Any(y => y.GroupU.GroupSecUser.Any(x => x.UserUid == userUid))), cancellationToken: ct);

        return task;
    }

    public async Task<IEnumerable<BoardTask>> GetTasksForProject(Guid projectUid, Guid userUid, CancellationToken ct)
    {
        // Returns an empty list, not an exception, when the project is not visible to the user.
        var tasks = await _sphereContext.BoardTask.Where(x => x.ProjectUid == projectUid &&
                                                                        (
                                                                           (x.ProjectU != null && (!x.ProjectU.GroupUid.HasValue || x.ProjectU.GroupBoardProjects.Any(y => y.GroupU.GroupSecUser.Any(x => x.UserUid == userUid))))
                                                                        ))
                                                    .ToListAsync(cancellationToken: ct);

        return tasks;
    }

    public async Task<IEnumerable<BoardTask>> GetTasksForRootTask(int rootTaskId, Guid userUid, CancellationToken ct)
    {
        // Filters on RootId, so it returns all tasks whose root is the given task, not only direct
        // children.
        var tasks = await _sphereContext.BoardTask.Where(x => x.RootId == rootTaskId &&
                                                                        (
                                                                           (x.ProjectU != null && (!x.ProjectU.GroupUid.HasValue ||
                                                                                                       x.ProjectU.GroupBoardProjects.Any(y => y.GroupU.GroupSecUser.Any(x => x.UserUid == userUid))))
                                                                        ))
                                                    .ToListAsync(cancellationToken: ct);

        return tasks;
    }

    public async Task<IEnumerable<BoardTask>> GetSprintsForProject(string projectName, Guid userUid, CancellationToken ct)
    {
        // Open sprints are tasks marked with the sprint system value whose IsClosed is not true,
        // in a project found by name.
        var tasks = await _sphereContext.BoardTask.Where(x =>
                                            x.IsClosed != true &&
                                            x.System == BoardTaskValue.SprintSystem &&
                                            x.ProjectU != null &&
                                            x.ProjectU.Name == projectName &&
                                            (!x.ProjectU.GroupUid.HasValue || x.ProjectU.GroupBoardProjects.Any(y => y.GroupU.GroupSecUser.Any(x => x.UserUid == userUid)))
                                            )
                                                .ToListAsync(cancellationToken: ct);

        return tasks;
    }

    public async Task<IEnumerable<BoardTask>> GetSprintsForProjectLazy(string projectName, LazyLoadArgs args, Guid userUid, CancellationToken ct)
    {
        var tasksq = _sphereContext.BoardTask.Where(x =>
                                            x.IsClosed != true &&
                                            x.System == BoardTaskValue.SprintSystem &&
                                            x.ProjectU != null &&
                                            x.ProjectU.Name == projectName &&
                                            (!x.ProjectU.GroupUid.HasValue || x.ProjectU.GroupBoardProjects.Any(y => y.GroupU.GroupSecUser.Any(x => x.UserUid == userUid)))
                                            );

        // Paging and filtering from args are added to the query before it runs, so they happen in
        // the database.
        tasksq = tasksq.HandleLazyArgs(args);
        var tasks = await tasksq.ToListAsync(ct);

        return tasks;
    }

    public async Task<BoardTask> AddTask(BoardTask task, Guid userUid, CancellationToken ct)
    {
        // The id is reset so the database assigns the key.
        task.Id = 0;

        // A task sent without a project takes the project of its root task.
        if (!task.ProjectUid.HasValue && task.RootId.HasValue)
        {
            var rootTask = await _sphereContext.BoardTask.FirstOrDefaultAsync(x => x.Id == task.RootId.Value);
            task.ProjectUid = rootTask.ProjectUid;
        }

        // If the task still has no project at this point, reading Value throws
        // InvalidOperationException before any rights check.
        if (!CanEdit(task.ProjectUid.Value, userUid))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        var project = await _sphereContext.BoardProject.FirstOrDefaultAsync(x => x.Uid == task.ProjectUid, ct);
        if (project == null)
            throw new Exception("Не найден проект");

        task.CreateDate = DateTime.Now.RemoveTimezone();
        task.UpdateDate = DateTime.Now.RemoveTimezone();
        task.AuthorUid = userUid;

        // The cast to int? makes MaxAsync return null for a project with no tasks, so the first
        // task gets number 1. With a current maximum of 41, the new task gets 42.
        var maxInProject = await _sphereContext.BoardTask.Where(x => x.ProjectUid == task.ProjectUid).MaxAsync(x => (int?)x.IdInProject);
        task.IdInProject = maxInProject.HasValue ? maxInProject.Value + 1 : 1;

        // Add would mark every untracked entity reachable from the task as Added. Clearing these
        // navigations keeps state and project rows from being inserted again, and field values are
        // inserted separately below.
        var fieldValues = task.BoardFieldValue;
        task.BoardFieldValue = null;
        task.State = null;
        task.ProjectU = null;

        var entry = await _sphereContext.BoardTask.AddAsync(task, cancellationToken: ct);
        await _sphereContext.TrySaveChangesAsync(ct);

        if (fieldValues != null)
        {
            // Each value is copied into a new row tied to the saved task's uid, keeping only these
            // four fields.
            foreach (var fieldValue in fieldValues)
            {
                await _sphereContext.BoardFieldValue.AddAsync(new()
                {
                    BoardProjectFieldUid = fieldValue.BoardProjectFieldUid,
                    TaskUid = task.Uid,
                    TypedValue = fieldValue.TypedValue,
                    Value = fieldValue.Value
                }, ct);
            }
        }

        // The notification goes out before the field values are saved.
        await _notificationsService.SendNotificationWithTemplate(new BoardTaskUpdateNotificationModel(BoardTaskUpdateType.Create), entry.Entity);

        await _sphereContext.TrySaveChangesAsync(ct);

        return entry.Entity;
    }

    public async Task<BoardTask> UpdateTask(BoardTask task, Guid userUid, CancellationToken ct)
    {
        task.UpdateDate = DateTime.Now.RemoveTimezone();

        // Edit rights are checked on the project stored for this task, and also on the new project
        // when the task is being moved. A task id with no stored project is refused.
        var storedProjectUid = await GetStoredProjectUid(task.Id, ct);
        if (!storedProjectUid.HasValue || !CanEdit(storedProjectUid.Value, userUid) ||
            (task.ProjectUid.HasValue && task.ProjectUid.Value != storedProjectUid.Value && !CanEdit(task.ProjectUid.Value, userUid)))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        // AddTaskLog reads the stored row, so it must run before the save. It also rewrites
        // task.StateId and StateName to a resolved state, falling back to the first state row when
        // the id is unknown, and that is the value Update then stores.
        await AddTaskLog(task, userUid, ct);
        _sphereContext.BoardTask.Update(task);
        await _sphereContext.TrySaveChangesAsync(ct);

        // The task is looked up again by id after the save, and that result is used for the
        // notification and returned.
        task = await _sphereContext.BoardTask
            .OrderByDescending(x => x.CreateDate)
            .ThenByDescending(x => x.Id)
            .FirstOrDefaultAsync(x => x.Id == task.Id);

        await _notificationsService.SendNotificationWithTemplate(new BoardTaskUpdateNotificationModel(BoardTaskUpdateType.Update), task);

        return task;
    }

    public async Task<bool> UpdateTasks(IEnumerable<BoardTask> tasks, Guid userUid, CancellationToken ct)
    {
        if (tasks == null || !tasks.Any())
            throw new Exception("Пустой список задач");

        // The project is taken from the stored row of the first task in the batch.
        var projectUid = await GetStoredProjectUid(tasks.First().Id, ct);

        if (!projectUid.HasValue || !CanEdit(projectUid.Value, userUid))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        // The batch must be exactly the project's task set. For project tasks 1, 2, 3, a batch of
        // 1, 2 leaves 3 in exceptTasks, and a batch of 1, 2, 3, 9 puts 9 in foreignTasks; either
        // one throws.
        var projectTasks = await _sphereContext.BoardTask.AsNoTracking().Where(x => x.ProjectUid == projectUid).ToListAsync(ct);
        var exceptTasks = projectTasks.Select(x => x.Id).Except(tasks.Select(x => x.Id));
        var foreignTasks = tasks.Select(x => x.Id).Except(projectTasks.Select(x => x.Id));

        if (exceptTasks.Count() != 0 || foreignTasks.Any() ||
            tasks.Any(x => x.ProjectUid.HasValue && x.ProjectUid.Value != projectUid.Value))
            throw new Exception("Список задач не совпадает с количеством задач из проекта");

        // One timestamp is taken so every task in the batch gets the same UpdateDate.
        var currentTimestamp = DateTime.Now.RemoveTimezone();
        tasks.AsParallel().ForAll(x => { x.UpdateDate = currentTimestamp; });

        _sphereContext.BoardTask.UpdateRange(tasks);
        await _sphereContext.TrySaveChangesAsync(ct);
        return true;
    }

    [Obsolete("Использовать отдельно Add и Update методы")]
    public async Task<BoardTask> AddOrUpdateTask(BoardTask task, Guid userUid, CancellationToken ct)
    {
        if (!CanEdit(task.ProjectUid.Value, userUid))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        // Chooses add or update by whether the id exists. Each path runs its own rights check as
        // well.
        var findTask = await _sphereContext.BoardTask.AsNoTracking().FirstOrDefaultAsync(x => x.Id == task.Id);
        if (findTask == null)
        {
            return await AddTask(task, userUid, ct);
        }

        return await UpdateTask(task, userUid, ct);
    }

    public async Task<bool> DeleteTask(BoardTask task, Guid userUid, CancellationToken ct)
    {
        var storedProjectUid = await GetStoredProjectUid(task.Id, ct);
        // Rights are checked on the stored project, not on the project in the passed entity.
        if (!storedProjectUid.HasValue || !CanEdit(storedProjectUid.Value, userUid))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        _sphereContext.BoardTask.Remove(task);

        // The notification is sent after the entity is marked for removal but before the save
        // writes the delete.
        await _notificationsService.SendNotificationWithTemplate(new BoardTaskUpdateNotificationModel(BoardTaskUpdateType.Delete), task);

        await _sphereContext.TrySaveChangesAsync(ct);

        return true;
    }

    /// <summary>
    /// Returns null both for an unknown task and for a task with no project. Callers treat both as
    /// no rights.
    /// </summary>
    private async Task<Guid?> GetStoredProjectUid(int taskId, CancellationToken ct)
    {
        return await _sphereContext.BoardTask
            .AsNoTracking()
            .Where(x => x.Id == taskId)
            .Select(x => x.ProjectUid)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Projects the user sees: those kept to no group, and those of a group the user is in.
    /// </summary>
    private IQueryable<BoardProject> GetProjectsQuery(Guid userUid)
    {
        return _sphereContext.BoardProject
            .Where(x => !x.GroupUid.HasValue || x.GroupBoardProjects.Any(y => y.GroupU.GroupSecUser.Any(z => z.UserUid == userUid)));
    }

    /// <summary>
    /// A new project (no uid) may be made by anyone; a project is edited by those who see it.
    /// </summary>
    private bool CanEdit(Guid? projectUid, Guid userUid)
    {
        // This runs the visibility query synchronously against the database.
        return !projectUid.HasValue || GetProjectsQuery(userUid).Any(x => x.Uid == projectUid.Value);
    }

    /// <summary>
    /// A group is changed by those who can edit every project it is linked to.
    /// </summary>
    private bool CanEditGroup(Guid groupUid, Guid userUid)
    {
        var projects = GetProjectsQuery(userUid);
        // All over no rows is true, so a group linked to no project passes for any user.
        return _sphereContext.GroupBoardProject.Where(x => x.GroupUid == groupUid).All(x => projects.Any(y => y.Uid == x.ProjectUid));
    }

    public async Task<bool> CloseSprint(int closingTaskId, int receivingTaskId, Guid userUid, CancellationToken ct)
    {
        // The receiving sprint must have a positive id and be a top-level task with no RootId;
        // otherwise the method returns false.
        if (receivingTaskId <= 0)
            return false;

        var receivingTask = await _sphereContext.BoardTask.FirstOrDefaultAsync(x => x.Id == receivingTaskId && !x.RootId.HasValue, cancellationToken: ct);
        if (receivingTask == null)
            return false;

        // Open tasks are moved from two levels under the closing sprint. With sprint 10, a task
        // rooted at 10 and a task rooted at that task both move, but a task one level deeper does
        // not. Only RootId changes; ParentId and state stay as they were.
        var tasksToMove = await _sphereContext.BoardTask
            .Include(x => x.State)
            .Where(x => x.RootId == closingTaskId ||
                (x.RootId.HasValue && _sphereContext.BoardTask.Any(y => y.Id == x.RootId.Value && y.RootId == closingTaskId)))
            .Where(x => x.IsClosed != true)
            .ToListAsync(cancellationToken: ct);

        tasksToMove.ForEach(x => { x.RootId = receivingTaskId; });

        // The moves are saved before the history row is added, in a separate save.
        await _sphereContext.TrySaveChangesAsync(ct);

        // The history row records the closed state and the receiving sprint; the closing task's
        // own IsClosed is not changed here.
        await _sphereContext.BoardSprintHistory.AddAsync(new()
        {
            SprintTaskId = closingTaskId,
            MovedToSprintTaskId = receivingTaskId,
            State = BoardTaskStateType.Closed
        }, ct);

        await _sphereContext.TrySaveChangesAsync(ct);

        return true;
    }

    public async Task<bool> CloseSprintWithoutMoving(int closingTaskId, Guid userUid, CancellationToken ct)
    {
        // Only a history row is written here. No task is moved or marked closed.
        await _sphereContext.BoardSprintHistory.AddAsync(new()
        {
            SprintTaskId = closingTaskId,
            State = BoardTaskStateType.Closed
        }, ct);

        await _sphereContext.TrySaveChangesAsync(ct);

        return true;
    }

    public async Task<IEnumerable<BoardTaskState>> GetAllTaskStates(CancellationToken ct)
    {
        var taskStates = await _sphereContext.BoardTaskState.ToListAsync(cancellationToken: ct);

        return taskStates;
    }

    public async Task<IEnumerable<BoardTaskState>> GetTaskStatesForProject(Guid projectUid, CancellationToken ct)
    {
        // States are found through the project-to-state link table, not through
        // BoardTaskState.ProjectUid as GetStatesForProject does.
        var projectTaskStateUids = _sphereContext.BoardProjectBoardTaskState
            .Where(x => x.ProjectUid == projectUid)
            .Select(x => x.TaskStateId);

        var taskStates = await _sphereContext.BoardTaskState
            .Where(x => projectTaskStateUids.Contains(x.Id))
            .ToListAsync(cancellationToken: ct);

        return taskStates;
    }

    public async Task<BoardTaskState> AddTaskState(BoardTaskState state, Guid userUid, CancellationToken ct)
    {
        if (!CanEdit(null, userUid))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        // The entity is added with whatever Id the caller sent, unlike AddState, which resets it.
        var entry = await _sphereContext.BoardTaskState.AddAsync(state, cancellationToken: ct);
        await _sphereContext.TrySaveChangesAsync(ct);

        return entry.Entity;
    }

    public async Task<BoardTaskState> UpdateTaskState(BoardTaskState state, Guid userUid, CancellationToken ct)
    {
        if (!CanEdit(null, userUid))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        // An Id of 0 is refused because Update would treat the state as a new row.
        if (state.Id == 0)
            throw new Exception("Пустой Uid");

        // Update marks every property modified, so the whole state row is overwritten.
        var entry = _sphereContext.Update(state);
        await _sphereContext.TrySaveChangesAsync(ct);

        return entry.Entity;
    }

    public async Task<bool> UpdateTaskStates(IEnumerable<BoardTaskState> taskStates, Guid userUid, CancellationToken ct)
    {
        if (!CanEdit(null, userUid))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        // An empty batch throws rather than returning false.
        if (taskStates == null || !taskStates.Any())
            throw new Exception("Список задач состояний пуст");

        _sphereContext.BoardTaskState.UpdateRange(taskStates);

        await _sphereContext.TrySaveChangesAsync(ct);

        return true;

    }

    [Obsolete("Использовать отдельно Add и Update методы")]
    public async Task<BoardTaskState> AddOrUpdateTaskState(BoardTaskState state, Guid userUid, CancellationToken ct)
    {
        if (!CanEdit(null, userUid))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        // An Id of 0 means a new state; any other Id is updated.
        if (state.Id == 0)
        {
            return await AddTaskState(state, userUid, ct);
        }

        return await UpdateTaskState(state, userUid, ct);
    }

    public async Task<bool> DeleteTaskState(BoardTaskState taskState, Guid userUid, CancellationToken ct)
    {
        if (!CanEdit(null, userUid))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        // An Id of 0 cannot name a stored row, so it is refused before Remove.
        if (taskState.Id == 0)
            throw new Exception("Пустой Uid");

        _sphereContext.BoardTaskState.Remove(taskState);

        await _sphereContext.TrySaveChangesAsync(ct);

        return true;
    }

    public async Task<IEnumerable<Group>> GetAllGroups(CancellationToken ct)
    {
        var groups = await _sphereContext.Group.ToListAsync(cancellationToken: ct);

        return groups;
    }

    public async Task<IEnumerable<Group>> GetAllGroupsLazy(LazyLoadArgs args, CancellationToken ct)
    {
        // Paging and filtering from args run in the database through HandleLazyArgs.
        var groups = _sphereContext.Group.HandleLazyArgs(args);

        return await groups.ToListAsync(ct);
    }

    /// <summary>
    /// The group comes back tracked, which DeleteGroup relies on when it removes it.
    /// </summary>
    public async Task<Group> GetGroup(Guid uid, CancellationToken ct)
    {
        var group = await _sphereContext.Group.FirstOrDefaultAsync(x => x.Uid == uid);

        return group;
    }

    public async Task<IEnumerable<Group>> GetGroupsForProject(Guid projectUid, CancellationToken ct)
    {
        // Because linked uids are used as a subquery, each group appears once even if it is linked
        // twice.
        var availGroupUids = _sphereContext.GroupBoardProject
            .Where(x => x.ProjectUid == projectUid)
            .Select(x => x.GroupUid);

        var groups = await _sphereContext.Group
            .Where(x => availGroupUids.Contains(x.Uid))
            .ToListAsync(cancellationToken: ct);

        return groups;
    }

    public async Task<IEnumerable<SecUser>> GetUsersForBoardProject(Guid projectUid, CancellationToken ct)
    {
        // Distinct collapses a user who belongs to several groups linked to the project.
        var users = await _sphereContext.GroupBoardProject
            .Where(x => x.ProjectUid == projectUid)
            .SelectMany(x => x.GroupU.GroupSecUser)
            .Join(_sphereContext.SecUser, x => x.UserUid, y => y.Uid, (x, y) => y)
            .Distinct()
            .ToListAsync(cancellationToken: ct);

        return users;
    }

    public async Task<IEnumerable<SecUser>> GetReceiversForBoardProject(Guid projectUid, Guid userUid, CancellationToken ct)
    {
        // The project must be visible to the caller, and only groups flagged to receive agent
        // messages count. With no Distinct, a user in two such groups appears twice. Each user is
        // projected to display name, uid and login only.
        var users = await GetProjectsQuery(userUid)
            .Where(x => x.Uid == projectUid)
            .SelectMany(x => x.GroupBoardProjects.Where(y => y.IsReceivingAgentMessages == true))
            .SelectMany(x => x.GroupU.GroupSecUser)
            .Join(_sphereContext.SecUser, x => x.UserUid, y => y.Uid, (x, y) => y)
            .Select(x => new SecUser { Displaytxt = x.Displaytxt, Uid = x.Uid, Login = x.Login })
            .ToListAsync(cancellationToken: ct);

        return users;
    }

    public async Task<Group> AddGroup(Group group, CancellationToken ct)
    {
        // An empty uid gets a new one, and ParentId 0 becomes null, which makes the group
        // top-level.
        if (group.Uid == Guid.Empty)
            group.Uid = Guid.NewGuid();

        if (group.ParentId == 0)
            group.ParentId = null;

        var entry = await _sphereContext.Group.AddAsync(group, cancellationToken: ct);
        await _sphereContext.TrySaveChangesAsync(ct);

        return entry.Entity;
    }

    public async Task<bool> AddUserToGroup(Guid groupUid, Guid userUid, Guid currentUserUid, CancellationToken ct)
    {
        if (!CanEditGroup(groupUid, currentUserUid))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        // An existing membership gives true without a second row, so repeated calls are harmless.
        if (_sphereContext.GroupSecUser.Any(x => x.UserUid == userUid && x.GroupUid == groupUid))
            return true;

        await _sphereContext.GroupSecUser.AddAsync(new()
        {
            GroupUid = groupUid,
            UserUid = userUid
        }, cancellationToken: ct);

        await _sphereContext.TrySaveChangesAsync(ct);

        return true;
    }

    public async Task<bool> AddGroupToProject(Guid groupUid, Guid projectUid, Guid userUid, CancellationToken ct)
    {
        if (!CanEdit(projectUid, userUid))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        // As with memberships, an existing link returns true without inserting another row.
        if (_sphereContext.GroupBoardProject.Any(x => x.ProjectUid == projectUid && x.GroupUid == groupUid))
            return true;

        await _sphereContext.GroupBoardProject.AddAsync(new()
        {
            GroupUid = groupUid,
            ProjectUid = projectUid
        }, cancellationToken: ct);

        await _sphereContext.TrySaveChangesAsync(ct);

        return true;
    }

    public async Task<bool> DeleteGroup(Guid groupUid, Guid userUid, CancellationToken ct)
    {
        if (!CanEditGroup(groupUid, userUid))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        // Project links and memberships are removed and saved first, before any child or the group
        // itself.
        var boardProjectGroups = await _sphereContext.GroupBoardProject
            .Where(x => x.GroupUid == groupUid)
            .ToListAsync();

        _sphereContext.GroupBoardProject.RemoveRange(boardProjectGroups);

        var boardProjectUserGroups = await _sphereContext.GroupSecUser
            .Where(x => x.GroupUid == groupUid)
            .ToListAsync();

        _sphereContext.GroupSecUser.RemoveRange(boardProjectUserGroups);
        await _sphereContext.TrySaveChangesAsync();

        // Children are groups whose ParentId equals the Id of the group with this uid. Each is
        // deleted through a recursive call that checks CanEditGroup again.
        var childGroups = await _sphereContext.Group
            .Where(x => _sphereContext.Group.Any(y => y.Uid == groupUid && y.Id == x.ParentId))
            .Select(x => x.Uid)
            .ToListAsync(cancellationToken: ct);

        if (childGroups.Count > 0)
        {
            foreach (var childGroup in childGroups)
            {
                var isDelete = await DeleteGroup(childGroup, userUid, ct);
                // A child that fails stops the deletion. Rows already removed, including this
                // group's links, stay removed.
                if (!isDelete)
                    return false;
            }
        }

        // A group missing here returns false even though its links and memberships were already
        // removed.
        var group = await GetGroup(groupUid, ct);
        if (group == null)
            return false;

        _sphereContext.Group.Remove(group);
        await _sphereContext.TrySaveChangesAsync(ct);

        return true;
    }
}
