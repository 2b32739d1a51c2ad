using System.Threading;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Abstract;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Main.Dto.Users;
using Microsoft.Extensions.Logging;
using Pelrinor.Sphere.RabbitMq;
using Pelrinor.Sphere.Api.Main.Services.Notifications;

namespace Pelrinor.Sphere.Api.Main.Services.Board.Repository;

[SphereService(ServiceLifetime.Scoped)]
public partial class BoardRepository
{
    private readonly sphereContext _sphereContext;
    private readonly NotificationsService _notificationsService;
    private readonly ILogger<BoardRepository> _logger;

    public BoardRepository(sphereContext sphereContext, ILogger<BoardRepository> logger, NotificationsService notificationsService)
    {
        _sphereContext = sphereContext;
        _notificationsService = notificationsService;
        _logger = logger;
    }

    public async Task<BoardProject> GetProject(Guid projectUid, Guid userUid, CancellationToken ct)
    {
        var project = await _sphereContext.BoardProject
            .FirstOrDefaultAsync(x => x.Uid == projectUid && (!x.GroupUid.HasValue || x.BoardProjectGroup.Any(y => y.Group.BoardProjectUserGroup.Any(x => x.UserUid == userUid))));

        return project;
    }

    public async Task<BoardProject> GetProjectByName(string projectName, Guid userUid, CancellationToken ct)
    {
        var project = await _sphereContext.BoardProject
            .FirstOrDefaultAsync(x => x.Name == projectName && (!x.GroupUid.HasValue || x.BoardProjectGroup.Any(y => y.Group.BoardProjectUserGroup.Any(x => x.UserUid == userUid))));

        return project;
    }

    public async Task<IEnumerable<BoardProject>> GetAllProjects(CancellationToken ct)
    {
        var projects = await _sphereContext.BoardProject.ToListAsync(cancellationToken: ct);

        return projects;
    }

    public async Task<IEnumerable<BoardProject>> GetProjects(Guid userUid, CancellationToken ct)
    {
        var user = await _sphereContext.SecUsers
            .FirstOrDefaultAsync(x => x.Uid == userUid, cancellationToken: ct);

        if (user == null)
            return new List<BoardProject>();

        IQueryable<BoardProject> q;
        if (user.Role == SecRole.Admin)
        {
            q = _sphereContext.BoardProject;
        }
        else
        {
            q = _sphereContext.BoardProject
                .Where(x => _sphereContext.AvailableBoardProjectsBySecUser.Where(y => y.UserUid == userUid).Select(y => y.Uid)
                    .Contains(x.Uid));
        }

        var projects = await q.AsNoTracking()
            .OrderByDescending(x => x.OnHistory)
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

        if (project.Uid == Guid.Empty)
            project.Uid = Guid.NewGuid();
        if (project.DateCreate == DateTime.MinValue)
            project.DateCreate = DateTime.Now.RemoveTimezone();
        if (project.CreatorUid == Guid.Empty)
            project.CreatorUid = userUid;

        var entry = await _sphereContext.BoardProject.AddAsync(project, cancellationToken: ct);
        await _sphereContext.TrySaveChangesAsync(ct);

        if (project.GroupUid.HasValue)
        {
            await _sphereContext.BoardProject_Group.AddAsync(new()
            {
                Uid = Guid.NewGuid(),
                BoardProjectUid = project.Uid,
                GroupUid = project.GroupUid.Value
            }, cancellationToken: ct);
        }

        await _sphereContext.TrySaveChangesAsync(ct);

        return entry.Entity;
    }

    public async Task<BoardProject> UpdateProject(BoardProject project, Guid userUid, CancellationToken ct)
    {
        if (!CanEdit(project.Uid, userUid))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        var entry = _sphereContext.BoardProject.Update(project);

        await _sphereContext.TrySaveChangesAsync(ct);

        return entry.Entity;
    }

    [Obsolete("Использовать отдельно Add и Update методы")]
    public async Task<BoardProject> AddOrUpdateProject(BoardProject project, Guid userUid, CancellationToken ct)
    {
        if (!CanEdit(project.Uid, userUid))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        var findProject = await _sphereContext.BoardProject.AsNoTracking().FirstOrDefaultAsync(x => x.Uid == project.Uid, ct);
        if (findProject == null)
        {
            return await AddProject(project, userUid, ct);
        }

        return await UpdateProject(project, userUid, ct);
    }


    public async Task<bool> CloseProject(Guid projectUid, CancellationToken ct)
    {
        var badTask = await _sphereContext.BoardTask
            .Where(x => x.ProjectUid == projectUid && x.BoardTaskState.State != "Closed" && x.BoardTaskState.State != "Shutdown")
            .FirstOrDefaultAsync(cancellationToken: ct);

        var openSprintCount = await _sphereContext.BoardTask
            .Where(x => x.ProjectUid == projectUid && x.BoardTaskState.State != "Closed" && x.BoardTaskState.State != "Shutdown" && x.System == BoardTaskValue.SprintSystem)
            .CountAsync(ct);

        if (badTask != null || openSprintCount > 0)
            return false;

        var project = await _sphereContext.BoardProject.FirstOrDefaultAsync(x => x.Uid == projectUid, cancellationToken: ct);
        if (project == null)
            return false;

        project.OnHistory = true;
        await _sphereContext.TrySaveChangesAsync(ct);

        return true;
    }

    public async Task<BoardTask> GetTask(Guid taskUid, Guid userUid, CancellationToken ct)
    {
        var task = await _sphereContext.BoardTask
            .OrderByDescending(x => x.DateCreate)
            .ThenByDescending(x => x.Id)
            .FirstOrDefaultAsync(x => x.Uid == taskUid &&
                                      (
                                        (x.Project != null && (!x.Project.GroupUid.HasValue ||
                                            x.Project.BoardProjectGroup.Any(y => y.Group.BoardProjectUserGroup.Any(x => x.UserUid == userUid))))
                                      )
        , cancellationToken: ct);

        return task;
    }

    public async Task<BoardTask> GetTask(int taskId, Guid userUid, CancellationToken ct)
    {
        var task = await _sphereContext.BoardTask
            .OrderByDescending(x => x.DateCreate)
            .ThenByDescending(x => x.Id)
            .FirstOrDefaultAsync(x => x.Id == taskId &&
                                           (
                                                (x.Project != null && (!x.Project.GroupUid.HasValue ||
                                                    x.Project.BoardProjectGroup.Any(y => y.Group.BoardProjectUserGroup.Any(x => x.UserUid == userUid))))
                                           )
            , cancellationToken: ct);

        return task;
    }

    public async Task<BoardTask> GetTask(string projectName, int idInProject, Guid userUid, CancellationToken ct)
    {
        var task = await _sphereContext.BoardTask
            .OrderByDescending(x => x.DateCreate)
            .ThenByDescending(x => x.Id)
            .FirstOrDefaultAsync(x => x.IdInProject == idInProject && x.Project != null &&
                                      x.Project.Name == projectName && (!x.Project.GroupUid.HasValue ||
                                                  x.Project.BoardProjectGroup.Any(y => y.Group.BoardProjectUserGroup.Any(x => x.UserUid == userUid))), cancellationToken: ct);

        return task;
    }

    public async Task<IEnumerable<BoardTask>> GetTasksForProject(Guid projectUid, Guid userUid, CancellationToken ct)
    {
        var tasks = await _sphereContext.BoardTask.Where(x => x.ProjectUid == projectUid &&
                                                                        (
                                                                           (x.Project != null && (!x.Project.GroupUid.HasValue || x.Project.BoardProjectGroup.Any(y => y.Group.BoardProjectUserGroup.Any(x => x.UserUid == userUid))))
                                                                        ))
                                                    .ToListAsync(cancellationToken: ct);

        return tasks;
    }

    public async Task<IEnumerable<BoardTask>> GetTasksForRootTask(int rootTaskId, Guid userUid, CancellationToken ct)
    {
        var tasks = await _sphereContext.BoardTask.Where(x => x.RootTaskId == rootTaskId &&
                                                                        (
                                                                           (x.Project != null && (!x.Project.GroupUid.HasValue ||
                                                                                                       x.Project.BoardProjectGroup.Any(y => y.Group.BoardProjectUserGroup.Any(x => x.UserUid == userUid))))
                                                                        ))
                                                    .ToListAsync(cancellationToken: ct);

        return tasks;
    }

    public async Task<IEnumerable<BoardTask>> GetSprintsForProject(string projectName, Guid userUid, CancellationToken ct)
    {
        var tasks = await _sphereContext.BoardTask.Where(x =>
                                            x.BoardTaskState.State != BoardTaskStateType.Closed &&
                                            x.System == BoardTaskValue.SprintSystem &&
                                            x.Project != null &&
                                            x.Project.Name == projectName &&
                                            (!x.Project.GroupUid.HasValue || x.Project.BoardProjectGroup.Any(y => y.Group.BoardProjectUserGroup.Any(x => x.UserUid == userUid)))
                                            )
                                                .ToListAsync(cancellationToken: ct);

        return tasks;
    }

    public async Task<IEnumerable<BoardTask>> GetSprintsForProjectLazy(string projectName, LazyLoadArgs args, Guid userUid, CancellationToken ct)
    {
        var tasksq = _sphereContext.BoardTask.Where(x =>
                                            x.System == BoardTaskValue.SprintSystem &&
                                            x.Project != null &&
                                            x.Project.Name == projectName &&
                                            (!x.Project.GroupUid.HasValue || x.Project.BoardProjectGroup.Any(y => y.Group.BoardProjectUserGroup.Any(x => x.UserUid == userUid)))
                                            );

        tasksq = LazyOptionsApplier.Apply(tasksq, args);
        var tasks = await tasksq.ToListAsync(ct);

        return tasks;
    }

    public async Task<BoardTask> AddTask(BoardTask task, Guid userUid, CancellationToken ct)
    {
        task.Id = 0;

        if (!task.ProjectUid.HasValue && task.RootTaskId.HasValue && !task.ProjectId.HasValue)
        {
            var rootTask = await _sphereContext.BoardTask.FirstOrDefaultAsync(x => x.Id == task.RootTaskId.Value);
            task.ProjectUid = rootTask.ProjectUid;
            task.ProjectId = rootTask.ProjectId;
        }

        if (!CanEdit(task.ProjectUid.Value, userUid))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        if (!task.ProjectId.HasValue)
        {
            var project = await _sphereContext.BoardProject.FirstOrDefaultAsync(x => x.Uid == task.ProjectUid, ct);
            if (project == null)
                throw new Exception("Не найден проект");
            task.ProjectId = project.Id;
        }

        task.DateCreate = DateTime.Now.RemoveTimezone();
        task.DateUpdate = DateTime.Now.RemoveTimezone();
        task.CreatorUid = userUid;

        var maxInProject = await _sphereContext.BoardTask.Where(x => x.ProjectId == task.ProjectId).MaxAsync(x => (int?)x.IdInProject);
        task.IdInProject = maxInProject.HasValue ? maxInProject.Value + 1 : 1;

        var fieldValues = task.BoardFieldValue;
        task.BoardFieldValue = null;
        task.ChildTasks = null;
        task.BoardTaskState = null;
        task.BoardTaskType = null;
        task.Parent = null;
        task.Executor = null;
        task.Initiator = null;
        task.Project = null;

        var entry = await _sphereContext.BoardTask.AddAsync(task, cancellationToken: ct);
        await _sphereContext.TrySaveChangesAsync(ct);

        if (fieldValues != null)
        {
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

        await _notificationsService.SendNotificationWithTemplate(new BoardTaskUpdateNotificationModel(BoardTaskUpdateType.Create), entry.Entity);

        await _sphereContext.TrySaveChangesAsync(ct);

        return entry.Entity;
    }

    public async Task<BoardTask> UpdateTask(BoardTask task, Guid userUid, CancellationToken ct)
    {
        task.DateUpdate = DateTime.Now.RemoveTimezone();

        var storedProjectUid = await GetStoredProjectUid(task.Id, ct);
        if (!storedProjectUid.HasValue || !CanEdit(storedProjectUid.Value, userUid) ||
            (task.ProjectUid.HasValue && task.ProjectUid.Value != storedProjectUid.Value && !CanEdit(task.ProjectUid.Value, userUid)))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        _sphereContext.BoardTask.Update(task);
        await _sphereContext.TrySaveChangesAsync(ct);

        task = await _sphereContext.BoardTask
            .OrderByDescending(x => x.DateCreate)
            .ThenByDescending(x => x.Id)
            .FirstOrDefaultAsync(x => x.Id == task.Id);

        await _notificationsService.SendNotificationWithTemplate(new BoardTaskUpdateNotificationModel(BoardTaskUpdateType.Update), task);

        return task;
    }

    public async Task<bool> UpdateTasks(IEnumerable<BoardTask> tasks, Guid userUid, CancellationToken ct)
    {
        if (tasks == null || !tasks.Any())
            throw new Exception("Пустой список задач");

        var projectUid = await GetStoredProjectUid(tasks.First().Id, ct);

        if (!projectUid.HasValue || !CanEdit(projectUid.Value, userUid))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        var projectTasks = await _sphereContext.BoardTask.AsNoTracking().Where(x => x.ProjectUid == projectUid).ToListAsync(ct);
        var exceptTasks = projectTasks.Select(x => x.Id).Except(tasks.Select(x => x.Id));
        var foreignTasks = tasks.Select(x => x.Id).Except(projectTasks.Select(x => x.Id));

        if (exceptTasks.Count() != 0 || foreignTasks.Any() ||
            tasks.Any(x => x.ProjectUid.HasValue && x.ProjectUid.Value != projectUid.Value))
            throw new Exception("Список задач не совпадает с количеством задач из проекта");

        var currentTimestamp = DateTime.Now.RemoveTimezone();
        tasks.AsParallel().ForAll(x => { x.DateUpdate = currentTimestamp; });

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
        if (!storedProjectUid.HasValue || !CanEdit(storedProjectUid.Value, userUid))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        _sphereContext.BoardTask.Remove(task);

        await _notificationsService.SendNotificationWithTemplate(new BoardTaskUpdateNotificationModel(BoardTaskUpdateType.Delete), task);

        await _sphereContext.TrySaveChangesAsync(ct);

        return true;
    }

    private async Task<Guid?> GetStoredProjectUid(int taskId, CancellationToken ct)
    {
        return await _sphereContext.BoardTask
            .AsNoTracking()
            .Where(x => x.Id == taskId)
            .Select(x => x.ProjectUid)
            .FirstOrDefaultAsync(ct);
    }

    public async Task<bool> CloseSprint(int closingTaskId, int receivingTaskId, Guid userUid, CancellationToken ct)
    {
        if (receivingTaskId <= 0)
            return false;

        var receivingTask = await _sphereContext.BoardTask.FirstOrDefaultAsync(x => x.Id == receivingTaskId && !x.RootTaskId.HasValue, cancellationToken: ct);
        if (receivingTask == null)
            return false;

        var tasksToMove = await _sphereContext.BoardTask
            .Include(x => x.BoardTaskState)
            .Where(x => x.RootTaskId == closingTaskId ||
                (x.RootTaskId.HasValue && _sphereContext.BoardTask.Any(y => y.Id == x.RootTaskId.Value && y.RootTaskId == closingTaskId)))
            .Where(x => x.BoardTaskState.State != BoardTaskStateType.Closed)
            .ToListAsync(cancellationToken: ct);

        tasksToMove.ForEach(x => { x.RootTaskId = receivingTaskId; });

        await _sphereContext.TrySaveChangesAsync(ct);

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
        var projectTaskStateUids = _sphereContext.BoardProject_TaskState
            .Where(x => x.ProjectUid == projectUid)
            .Select(x => x.TaskStateUid);

        var taskStates = await _sphereContext.BoardTaskState
            .Where(x => projectTaskStateUids.Contains(x.Uid))
            .ToListAsync(cancellationToken: ct);

        return taskStates;
    }

    public async Task<BoardTaskState> AddTaskState(BoardTaskState state, Guid userUid, CancellationToken ct)
    {
        if (!CanEdit(null, userUid))
        {
            throw new Exception("У пользователя нет прав на редактирование");
        }

        if (state.Uid == Guid.Empty)
            state.Uid = Guid.NewGuid();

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

        if (state.Uid == Guid.Empty)
            throw new Exception("Пустой Uid");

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

        if (state.Uid == Guid.Empty)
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

        if (taskState.Uid == Guid.Empty)
            throw new Exception("Пустой Uid");

        _sphereContext.BoardTaskState.Remove(taskState);

        await _sphereContext.TrySaveChangesAsync(ct);

        return true;
    }

    public async Task<IEnumerable<Group>> GetAllGroups(CancellationToken ct)
    {
        var groups = await _sphereContext.Groups.ToListAsync(cancellationToken: ct);

        return groups;
    }

    public async Task<IEnumerable<Group>> GetAllGroupsLazy(LazyLoadArgs args, CancellationToken ct)
    {
        var groups = LazyOptionsApplier.Apply(_sphereContext.Groups, args);

        return await groups.ToListAsync(ct);
    }

    public async Task<Group> GetGroup(Guid uid, CancellationToken ct)
    {
        var group = await _sphereContext.Groups.FirstOrDefaultAsync(x => x.Uid == uid);

        return group;
    }

    public async Task<IEnumerable<Group>> GetGroupsForProject(Guid projectUid, CancellationToken ct)
    {
        var availGroupUids = _sphereContext.BoardProject_Group
            .Where(x => x.BoardProjectUid == projectUid)
            .Select(x => x.GroupUid);

        var groups = await _sphereContext.Groups
            .Where(x => availGroupUids.Contains(x.Uid))
            .ToListAsync(cancellationToken: ct);

        return groups;
    }
    public async Task<IEnumerable<SecUser>> GetUsersForGroup(Guid groupUid, CancellationToken ct)
    {
        var users = await _sphereContext.BoardProjectUserGroup
            .Where(x => x.GroupUid == groupUid)
            .Select(x => x.User)
            .ToListAsync(cancellationToken: ct);

        return users;
    }

    public async Task<IEnumerable<SecUser>> GetUsersForBoardProject(Guid projectUid, CancellationToken ct)
    {
        var users = await _sphereContext.AvailableBoardProjectsBySecUser
            .Where(x => x.Uid == projectUid)
            .Select(x => x.SecUser)
            .ToListAsync(cancellationToken: ct);

        return users;
    }

    public async Task<IEnumerable<SecUser>> GetReceiversForBoardProject(Guid projectUid, Guid userUid, CancellationToken ct)
    {
        var users = await _sphereContext.AvailableReceiversByBoardProject
            .Where(x => x.Uid == projectUid && x.SecUserUid == userUid)
            .Select(x => new SecUser { Name = x.Name, Uid = x.Uid, Login = x.Login })
            .ToListAsync(cancellationToken: ct);

        return users;
    }

    public async Task<Group> AddGroup(Group group, CancellationToken ct)
    {
        if (group.Uid == Guid.Empty)
            group.Uid = Guid.NewGuid();

        if (group.ParentUid == Guid.Empty)
            group.ParentUid = null;

        var entry = await _sphereContext.Groups.AddAsync(group, cancellationToken: ct);
        await _sphereContext.TrySaveChangesAsync(ct);

        return entry.Entity;
    }

    public async Task<bool> AddUserToGroup(Guid groupUid, Guid userUid, CancellationToken ct)
    {
        if (_sphereContext.BoardProjectUserGroup.Any(x => x.UserUid == userUid && x.GroupUid == groupUid))
            return true;

        await _sphereContext.BoardProjectUserGroup.AddAsync(new()
        {
            Uid = Guid.NewGuid(),
            GroupUid = groupUid,
            UserUid = userUid
        }, cancellationToken: ct);

        await _sphereContext.TrySaveChangesAsync(ct);

        return true;
    }

    public async Task<bool> AddGroupToProject(Guid groupUid, Guid projectUid, CancellationToken ct)
    {
        if (_sphereContext.BoardProject_Group.Any(x => x.BoardProjectUid == projectUid && x.GroupUid == groupUid))
            return true;

        await _sphereContext.BoardProject_Group.AddAsync(new()
        {
            Uid = Guid.NewGuid(),
            GroupUid = groupUid,
            BoardProjectUid = projectUid
        }, cancellationToken: ct);

        await _sphereContext.TrySaveChangesAsync(ct);

        return true;
    }

    public async Task<Group> UpdateGroup(Group group, CancellationToken ct)
    {
        if (group.ParentUid == Guid.Empty)
            group.ParentUid = null;

        var entry = _sphereContext.Update(group);
        await _sphereContext.TrySaveChangesAsync(ct);

        return entry.Entity;
    }

    public async Task<bool> DeleteGroup(Guid groupUid, CancellationToken ct)
    {
        var boardProjectGroups = await _sphereContext.BoardProject_Group
            .Where(x => x.GroupUid == groupUid)
            .ToListAsync();

        _sphereContext.BoardProject_Group.RemoveRange(boardProjectGroups);

        var boardProjectUserGroups = await _sphereContext.BoardProjectUserGroup
            .Where(x => x.GroupUid == groupUid)
            .ToListAsync();

        _sphereContext.BoardProjectUserGroup.RemoveRange(boardProjectUserGroups);
        await _sphereContext.TrySaveChangesAsync();

        var childGroups = await _sphereContext.Groups
            .Where(x => x.ParentUid == groupUid)
            .Select(x => x.Uid)
            .ToListAsync(cancellationToken: ct);

        if (childGroups.Count > 0)
        {
            foreach (var childGroup in childGroups)
            {
                var isDelete = await DeleteGroup(childGroup, ct);
                if (!isDelete)
                    return false;
            }
        }

        var group = await GetGroup(groupUid, ct);
        if (group == null)
            return false;

        _sphereContext.Groups.Remove(group);
        await _sphereContext.TrySaveChangesAsync(ct);

        return true;
    }
}
