using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Board.Repository;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.Board
{
    /// <summary>
    /// Registered as scoped, so each request gets its own instance together with the repository it
    /// was given.
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public class BoardService
    {
        /// <summary>
        /// Every method here hands its arguments to this repository unchanged and returns its
        /// result as is. Nothing is checked, filtered or cached in this class.
        /// </summary>
        private readonly BoardRepository _repository;

        /// <summary>
        /// The repository comes from the container, and the service never creates or disposes it.
        /// </summary>
        public BoardService(BoardRepository repository) => _repository = repository;

        /// <summary>
        /// Возвращает проект по UID
        /// </summary>
        public async Task<BoardProject?> GetProject(Guid projectUid, Guid userUid, CancellationToken ct)
        {
            // A null result comes straight from the repository. Callers must handle a missing
            // project.
            return await _repository.GetProject(projectUid, userUid, ct);
        }

        /// <summary>
        /// Возвращает проект по имени
        /// </summary>
        public async Task<BoardProject?> GetProjectByName(string projectName, Guid userUid, CancellationToken ct)
        {
            // The name is passed as given, so any trimming or case handling is up to the
            // repository.
            return await _repository.GetProjectByName(projectName, userUid, ct);
        }

        /// <summary>
        /// Получение задачи по UID
        /// </summary>
        /// <param name="taskUid">UID задачи</param>
        public async Task<BoardTask?> GetTask(Guid taskUid, Guid userUid, CancellationToken ct)
        {
            // This overload looks the task up by its global UID, unlike the int and
            // name-plus-number overloads below.
            return await _repository.GetTask(taskUid, userUid, ct);
        }

        /// <summary>
        /// Получение задачи по локальному Id
        /// </summary>
        /// <param name="taskId">Id задачи</param>
        public async Task<BoardTask?> GetTask(int taskId, Guid userUid, CancellationToken ct)
        {
            // The int is the local Id, which is a different key from the number in the project
            // taken by the next overload.
            return await _repository.GetTask(taskId, userUid, ct);
        }

        /// <summary>
        /// Получение задачи по коду проекта и номеру задачи в проекте
        /// </summary>
        /// <param name="projectName">Код проекта</param>
        /// <param name="idInProject">Id задачи в проекте</param>
        public async Task<BoardTask?> GetTask(string projectName, int idInProject, Guid userUid, CancellationToken ct)
        {
            // The task is found by the pair of project code and number in the project. The number
            // alone does not identify a task.
            return await _repository.GetTask(projectName, idInProject, userUid, ct);
        }

        /// <summary>
        /// Возвращает все проекты
        /// </summary>
        public async Task<IEnumerable<BoardProject>> GetAllProjects(CancellationToken ct)
        {
            // This call takes no user UID, so the list does not depend on who calls it.
            var result = await _repository.GetAllProjects(ct);
            return result;
        }

        /// <summary>
        /// Возвращает проекты пользователя
        /// </summary>
        public async Task<IEnumerable<BoardProject>> GetProjects(Guid userUid, CancellationToken ct)
        {
            // Unlike GetAllProjects, this call takes the user UID, and the repository decides
            // which projects are returned for that user.
            var result = await _repository.GetProjects(userUid, ct);
            return result;
        }


        /// <summary>
        /// Возвращает задачи для проекта (без родительских)
        /// </summary>
        /// <param name="projectUid">UID проекта</param>
        public async Task<IEnumerable<BoardTask>> GetTasksForProject(Guid projectUid, Guid userUid, CancellationToken ct)
        {
            // Per the summary, only tasks without a parent are returned. Child tasks come from
            // GetTasksForRootTask.
            return await _repository.GetTasksForProject(projectUid, userUid, ct);
        }

        /// <summary>
        /// Возвращает задачи с переданной родительской
        /// </summary>
        /// <param name="rootTaskId">Id родительской задачи</param>
        public async Task<IEnumerable<BoardTask>> GetTasksForRootTask(int rootTaskId, Guid userUid, CancellationToken ct)
        {
            // The parent is given by its int Id, not by its UID.
            var result = await _repository.GetTasksForRootTask(rootTaskId, userUid, ct);
            return result;
        }

        /// <summary>
        /// Возвращает активные спринты проекта
        /// </summary>
        /// <param name="projectName">Код проекта</param>
        public async Task<IEnumerable<BoardTask>> GetSprintsForProject(string projectName, Guid userUid, CancellationToken ct)
        {
            // Sprints are returned as BoardTask items, and the project is chosen by its code
            // rather than its UID.
            var result = await _repository.GetSprintsForProject(projectName, userUid, ct);
            return result;
        }

        /// <summary>
        /// Возвращает активные спринты проекта. В ответе возвращает только часть спринтов,
        /// согласно переданным параметрам ленивой загрузки
        /// </summary>
        /// <param name="projectName">Код проекта</param>
        /// <param name="args">Аргументы ленивой загрузки</param>
        public async Task<IEnumerable<BoardTask>> GetSprintsForProjectLazy(string projectName, LazyLoadArgs args, Guid userUid, CancellationToken ct)
        {
            // The repository applies the lazy-load arguments. This method does not check or change
            // them.
            var result = await _repository.GetSprintsForProjectLazy(projectName, args, userUid, ct);
            return result;
        }

        /// <summary>
        /// Добавляет новую задачу
        /// </summary>
        public async Task<BoardTask?> AddTask(BoardTask task, Guid userUid, CancellationToken ct)
        {
            // The returned task is what the repository gives back, or null. Callers should use it
            // instead of the object they passed in.
            return await _repository.AddTask(task, userUid, ct);
        }

        /// <summary>
        /// Обновляет задачу
        /// </summary>
        public async Task<BoardTask?> UpdateTask(BoardTask task, Guid userUid, CancellationToken ct = default)
        {
            // The token is optional here, so callers that omit it cannot cancel the update.
            return await _repository.UpdateTask(task, userUid, ct);
        }

        /// <summary>
        /// Создает или обновляет задачу по Uid
        /// </summary>
        /// <param name="task">Задача, которую нужно обновить или создать</param>
        public async Task<BoardTask?> AddOrUpdateTask(BoardTask task, Guid userUid, CancellationToken ct = default)
        {
            // Whether the task is added or updated is decided by its Uid inside the repository.
            return await _repository.AddOrUpdateTask(task, userUid, ct);
        }

        /// <summary>
        /// Добавляет проект
        /// </summary>
        public async Task<BoardProject?> AddProject(BoardProject project, Guid userUid, CancellationToken ct)
        {
            // A null result means the project was not added. The reason is not visible from this
            // layer.
            return await _repository.AddProject(project, userUid, ct);
        }

        /// <summary>
        /// Обновляет проект
        /// </summary>
        public async Task<BoardProject?> UpdateProject(BoardProject project, Guid userUid, CancellationToken ct)
        {
            return await _repository.UpdateProject(project, userUid, ct);
        }

        /// <summary>
        /// Создает или обновляет проект по Uid
        /// </summary>
        public async Task<BoardProject?> AddOrUpdateProject(BoardProject project, Guid userUid, CancellationToken ct)
        {
            // Like AddOrUpdateTask, the choice between adding and updating is made by Uid in the
            // repository.
            return await _repository.AddOrUpdateProject(project, userUid, ct);
        }

        /// <summary>
        /// Закрывает проект. 
        /// Он не отображается в активных проектах, а только в закрытых
        /// </summary>
        public async Task<bool> CloseProject(Guid projectUid, Guid userUid, CancellationToken ct)
        {
            return await _repository.CloseProject(projectUid, userUid, ct);
        }

        /// <summary>
        /// Удаляет задачу
        /// </summary>
        public async Task<bool> DeleteTask(BoardTask task, Guid userUid, CancellationToken ct)
        {
            // The whole task object is passed, not just its key. The bool result reports the
            // outcome from the repository.
            return await _repository.DeleteTask(task, userUid, ct);
        }


        /// <summary>
        /// Закрывает спринт и переносит задачи в другой спринт
        /// </summary>
        public async Task<bool> CloseSprint(int closingTaskId, int receivingTaskId, Guid userUid, CancellationToken ct)
        {
            // Both sprints are given by their int Id, the one being closed first and the one
            // receiving its tasks second.
            return await _repository.CloseSprintAsync(closingTaskId, receivingTaskId, ct);
        }

        /// <summary>
        /// Закрывает спринт, не перенося задачи
        /// </summary>
        public async Task<bool> CloseSprintWithoutMoving(int closingTaskId, Guid userUid, CancellationToken ct)
        {
            // Unlike CloseSprint, no receiving sprint is given, and the tasks are left where they
            // are.
            return await _repository.CloseSprintAsyncOld(closingTaskId, ct);
        }

        /// <summary>
        /// Удаляет состояние задачи 
        /// </summary>
        public async Task<bool> DeleteTaskState(BoardTaskState taskState, Guid userUid, CancellationToken ct)
        {
            // The state is passed as an object together with the user UID, and success is reported
            // as a bool.
            return await _repository.DeleteTaskState(taskState, userUid, ct);
        }

        /// <summary>
        /// Создает или обнавляет состояние задачи (статус)
        /// </summary>
        public async Task<BoardTaskState?> AddOrUpdateTaskState(BoardTaskState state, Guid userUid, CancellationToken ct)
        {
            // The returned state, or null, is what the repository gives back after the save.
            return await _repository.AddOrUpdateTaskState(state, userUid, ct);
        }

        /// <summary>
        /// Обнавляет задачи
        /// </summary>
        /// <param name="tasks">Обновляемые задачи</param>
        public async Task<bool> UpdateTasks(IEnumerable<BoardTask> tasks, Guid userUid, CancellationToken ct)
        {
            // The whole batch goes to the repository in one call, and a single bool reports the
            // result for all of it.
            return await _repository.UpdateTasks(tasks, userUid, ct);
        }

        /// <summary>
        /// Обновляет состояния задач
        /// </summary>
        /// <param name="taskStates">Обновляемые состояния задач</param>
        public async Task<bool> UpdateTaskStates(IEnumerable<BoardTaskState> taskStates, Guid userUid, CancellationToken ct)
        {
            // As with UpdateTasks, one bool covers the whole set of states.
            return await _repository.UpdateTaskStates(taskStates, userUid, ct);
        }

        /// <summary>
        /// Возвращает все состояния задач (статусы)
        /// </summary>
        public async Task<IEnumerable<BoardTaskState>> GetAllTaskStates(CancellationToken ct)
        {
            // No project filter is applied, so states from every project are returned.
            return await _repository.GetAllTaskStates(ct);
        }

        /// <summary>
        /// Возвращает все состояния задач для проекта (статусы)
        /// </summary>
        public async Task<IEnumerable<BoardTaskState>> GetTaskStatesForProject(Guid projectUid, CancellationToken ct)
        {
            // States here take no user UID. Only the project UID selects them.
            return await _repository.GetStatesForProject(projectUid, ct);
        }

        /// <summary>
        /// Возвращает пользователей, привязанных к проекту доски
        /// </summary>
        public async Task<IEnumerable<SecUser>> GetUsersForBoardProject(Guid projectUid, CancellationToken ct)
        {
            // Users are selected by the board project's UID.
            var result = await _repository.GetUsersForBoardProject(projectUid, ct);
            return result;
        }

        /// <summary>
        /// Возвращает пользователей, добавленных в группу
        /// </summary>
        public async Task<IEnumerable<SecUser>> GetUsersForGroup(Guid groupUid, CancellationToken ct)
        {
            // Users are selected by the group's UID.
            var result = await _repository.GetUsersForGroup(groupUid, ct);
            return result;
        }

        /// <summary>
        /// Возвращает все группы
        /// </summary>
        public async Task<IEnumerable<Group>> GetAllGroups(CancellationToken ct)
        {
            var result = await _repository.GetAllGroups(ct);
            return result;
        }

        /// <summary>
        /// Возвращает все группы (с ленивой загрузкой)
        /// </summary>
        public async Task<IEnumerable<Group>> GetAllGroupsLazy(LazyLoadArgs args, CancellationToken ct)
        {
            // The lazy-load arguments are passed unchanged to the repository.
            var result = await _repository.GetAllGroupsLazy(args, ct);
            return result;
        }

        /// <summary>
        /// Возвращает группу по UID
        /// </summary>
        public async Task<Group?> GetGroup(Guid uid, CancellationToken ct)
        {
            // A null result means the repository found no group with this UID.
            var result = await _repository.GetGroup(uid, ct);
            return result;
        }

        /// <summary>
        /// Возвращает группы для проекта доски
        /// </summary>
        public async Task<IEnumerable<Group>> GetGroupsForProject(Guid projectUid, CancellationToken ct)
        {
            var result = await _repository.GetGroupsForProject(projectUid, ct);
            return result;
        }

        /// <summary>
        /// Добавляет группу пользоватлей
        /// </summary>
        public async Task<Group?> AddGroup(Group group, CancellationToken ct)
        {
            // A new group takes no user UID; linking and deleting groups check the current user.
            return await _repository.AddGroup(group, ct);
        }

        /// <summary>
        /// Добавляет пользователя в группу
        /// </summary>
        public async Task<bool> AddUserToGroup(Guid groupUid, Guid userUid, Guid currentUserUid, CancellationToken ct)
        {
            // A user is linked to a group by the two UIDs, in the order group first, then user.
            return await _repository.AddUserToGroup(groupUid, userUid, currentUserUid, ct);
        }

        /// <summary>
        /// Добавляет группу к проекту
        /// </summary>
        public async Task<bool> AddGroupToProject(Guid groupUid, Guid projectUid, Guid userUid, CancellationToken ct)
        {
            // The argument order is group first, then project. Swapping the two Guid values would
            // still compile.
            return await _repository.AddGroupToProject(groupUid, projectUid, userUid, ct);
        }


        /// <summary>
        /// Обновляет группу
        /// </summary>
        public async Task<Group?> UpdateGroup(Group group, CancellationToken ct)
        {
            return await _repository.UpdateGroup(group, ct);
        }

        /// <summary>
        /// Удаляет группу
        /// </summary>
        public async Task<bool> DeleteGroup(Guid groupUid, Guid userUid, CancellationToken ct)
        {
            return await _repository.DeleteGroup(groupUid, userUid, ct);
        }

        /// <summary>
        /// Удаляет пользователя из группы
        /// </summary>
        public async Task<bool> DeleteUserFromGroup(Guid groupUid, Guid userUid, CancellationToken ct)
        {
            // The two Guid parameters are in the order group, then user, the same order as
            // AddUserToGroup.
            return await _repository.DeleteUserFromGroup(groupUid, userUid, ct);
        }

        /// <summary>
        /// Удаляет группу из проекта
        /// </summary>
        public async Task<bool> DeleteGroupFromProject(Guid groupUid, Guid projectUid, CancellationToken ct)
        {
            // The order is group, then project, the same as AddGroupToProject.
            return await _repository.DeleteGroupFromProject(groupUid, projectUid, ct);
        }

        /// <summary>
        /// Возвращает все действия, произведенные пользователем
        /// </summary>
        /// <param name="userUid">UID пользоваетля</param>

        public async Task<IEnumerable<BoardLog>> GetLogsForUser(Guid userUid, CancellationToken ct)
        {
            // Logs are selected by the UID of the user who performed the actions.
            return await _repository.GetLogs(userUid, ct);
        }

        /// <summary>
        /// Получение логов по задаче
        /// </summary>
        /// <param name="taskId">Id задачи</param>
        public async Task<IEnumerable<BoardTaskLogs>> GetLogsForTaskById(int taskId, CancellationToken ct)
        {
            // The task is given by its local int Id, not by its UID.
            return await _repository.GetLogsForTaskById(taskId, ct);
        }

    }
}
