/*
 * Exposes the board's projects, tasks, sprints, task states, groups and logs as HTTP endpoints,
 * and each action forwards to a single BoardService method. Most actions first resolve the
 * signed-in caller through UsersService by the identity name. They answer 401 when no user comes
 * back, and otherwise pass that user's Uid into the service call. The remaining actions call the
 * service without any caller Uid. Every service task is awaited through the GetResultAsync
 * controller extension, and the ActionResult it produces is returned unchanged, so turning a
 * service outcome into a response happens there rather than in this controller.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Main.Services.Board;
using Pelrinor.Sphere.Api.Main.Services.Users;

namespace Pelrinor.Sphere.Api.Main.Controllers.v2;

/// <summary>
/// The [controller] token becomes Board, so routes read api/Board/v2/ followed by the action's
/// route. [Authorize] covers every action, including those that never look up the caller.
/// [ApiController] binds complex parameters such as BoardTask from the body and simple ones such as
/// Guid or int from the query string unless an attribute says otherwise. It also answers 400 on
/// failed model validation before the action body runs.
/// </summary>
[Authorize, ApiController, Route("api/[controller]/v2")]
public class BoardController : ControllerBase
{
    /// <summary>
    /// Holds every board operation; each action below calls exactly one of its methods.
    /// </summary>
    private readonly BoardService _boardService;
    /// <summary>
    /// Used only to map the authenticated identity name to a user record whose Uid is handed to
    /// BoardService.
    /// </summary>
    private readonly UsersService _usersService;
    private readonly ILogger<BoardController> _logger;

    public BoardController(BoardService boardService, UsersService usersService, ILogger<BoardController> logger)
    {
        _boardService = boardService;
        _usersService = usersService;
        _logger = logger;
    }

    [HttpGet, Route("GetProject")]
    public async Task<ActionResult<BoardProject>> GetProject(Guid projectUid, CancellationToken ct)
    {
        // The lookup is keyed by the principal's identity name and receives default instead of ct,
        // so ct reaches only the later service call and aborting the request is not passed to this
        // lookup. The same two-step lookup heads every action that needs a caller Uid.
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        // A null user yields 401 before BoardService is called, even though [Authorize] already
        // admitted the request; for example, an authenticated principal whose name maps to no user
        // record stops here.
        if (user == null)
        {
            return Unauthorized();
        }

        // GetResultAsync receives the service task before it is awaited, and the action awaits the
        // wrapped result, so both the service outcome and its conversion into a response come from
        // that extension.
        var result = await this.GetResultAsync(_boardService.GetProject(projectUid, user.Uid, ct));
        return result;
    }

    [HttpGet, Route("GetProjectByName")]
    public async Task<ActionResult<BoardProject>> GetProjectByName(string projectName, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        // Same flow as GetProject, but the project is located by its name for this caller instead
        // of by Uid.
        var result = await this.GetResultAsync(_boardService.GetProjectByName(projectName, user.Uid, ct));
        return result;
    }

    /// <summary>
    /// Three GetTask overloads share one method name, and routing tells them apart only by the
    /// templates GetTaskByUid, GetTaskById and GetTask. Giving two of them the same template would
    /// leave both matching the same GET request.
    /// </summary>
    [HttpGet, Route("GetTaskByUid")]
    public async Task<ActionResult<BoardTask>> GetTask(Guid taskUid, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        var result = await this.GetResultAsync(_boardService.GetTask(taskUid, user.Uid, ct));
        return result;
    }

    [HttpGet, Route("GetTaskById")]
    public async Task<ActionResult<BoardTask>> GetTask(int taskId, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        var result = await this.GetResultAsync(_boardService.GetTask(taskId, user.Uid, ct));
        return result;
    }

    /// <summary>
    /// Addresses a task by project name plus its number within that project. For example,
    /// ?projectName=Alpha&amp;idInProject=7 passes "Alpha", 7 and the caller's Uid to
    /// BoardService.GetTask.
    /// </summary>
    [HttpGet, Route("GetTask")]
    public async Task<ActionResult<BoardTask>> GetTask(string projectName, int idInProject, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        var result = await this.GetResultAsync(_boardService.GetTask(projectName, idInProject, user.Uid, ct));
        return result;
    }

    [HttpGet, Route("GetAllProjects")]
    public async Task<ActionResult<IEnumerable<BoardProject>>> GetAllProjects(CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        // The caller lookup here only gates the request: GetAllProjects receives no Uid, whereas
        // GetProjects below passes the caller's Uid.
        var result = await this.GetResultAsync(_boardService.GetAllProjects(ct));
        return result;
    }

    [HttpGet, Route("GetProjects")]
    public async Task<ActionResult<IEnumerable<BoardProject>>> GetProjects(CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        // Only the caller's Uid is passed, so which projects come back depends on BoardService's
        // handling of that user.
        var result = await this.GetResultAsync(_boardService.GetProjects(user.Uid, ct));
        return result;
    }

    [HttpGet, Route("GetTasksForProject")]
    public async Task<ActionResult<IEnumerable<BoardTask>>> GetTasksForProject(Guid projectUid, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        var result = await this.GetResultAsync(_boardService.GetTasksForProject(projectUid, user.Uid, ct));
        return result;
    }

    [HttpGet, Route("GetTasksForRootTask")]
    public async Task<ActionResult<IEnumerable<BoardTask>>> GetTasksForRootTask(int rootTaskId, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        // rootTaskId is an integer task id from the query, forwarded together with the caller's
        // Uid.
        var result = await this.GetResultAsync(_boardService.GetTasksForRootTask(rootTaskId, user.Uid, ct));
        return result;
    }

    [HttpGet, Route("GetSprintsForProject")]
    public async Task<ActionResult<IEnumerable<BoardTask>>> GetSprintsForProject([FromQuery]string projectName, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        var result = await this.GetResultAsync(_boardService.GetSprintsForProject(projectName, user.Uid, ct));
        return result;
    }

    /// <summary>
    /// Uses POST so that LazyLoadArgs can be read from the request body, while projectName still
    /// comes from the query string.
    /// </summary>
    [HttpPost, Route("GetSprintsForProjectLazy")]
    public async Task<ActionResult<IEnumerable<BoardTask>>> GetSprintsForProjectLazy([FromQuery]string projectName, [FromBody]LazyLoadArgs args, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        var result = await this.GetResultAsync(_boardService.GetSprintsForProjectLazy(projectName, args, user.Uid, ct));
        return result;
    }

    /// <summary>
    /// Has no binding attribute, yet [ApiController] still binds the complex BoardTask from the
    /// body, the same as UpdateTask's explicit [FromBody].
    /// </summary>
    [HttpPost, Route("AddTask")]
    public async Task<ActionResult<BoardTask>> AddTask(BoardTask task, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        var result = await this.GetResultAsync(_boardService.AddTask(task, user.Uid, ct));
        return result;
    }

    [HttpPost, Route("UpdateTask")]
    public async Task<ActionResult<BoardTask>> UpdateTask([FromBody] BoardTask task, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        var result = await this.GetResultAsync(_boardService.UpdateTask(task, user.Uid, ct));
        return result;
    }

    /// <summary>
    /// One endpoint for both cases; whether the task is inserted or updated is decided inside
    /// BoardService.AddOrUpdateTask, not here.
    /// </summary>
    [HttpPost, Route("AddOrUpdateTask")]
    public async Task<ActionResult<BoardTask>> AddOrUpdateTask(BoardTask task, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        var result = await this.GetResultAsync(_boardService.AddOrUpdateTask(task, user.Uid, ct));
        return result;
    }

    [HttpPost, Route("AddProject")]
    public async Task<ActionResult<BoardProject>> AddProject(BoardProject project, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        var result = await this.GetResultAsync(_boardService.AddProject(project, user.Uid, ct));
        return result;
    }

    [HttpPost, Route("UpdateProject")]
    public async Task<ActionResult<BoardProject>> UpdateProject(BoardProject project, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        var result = await this.GetResultAsync(_boardService.UpdateProject(project, user.Uid, ct));
        return result;
    }

    [HttpPost, Route("AddOrUpdateProject")]
    public async Task<ActionResult<BoardProject>> AddOrUpdateProject(BoardProject project, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        var result = await this.GetResultAsync(_boardService.AddOrUpdateProject(project, user.Uid, ct));
        return result;
    }

    /// <summary>
    /// PATCH with only projectUid from the query; the bool result comes straight from
    /// BoardService.CloseProject.
    /// </summary>
    [HttpPatch, Route("CloseProject")]
    public async Task<ActionResult<bool>> CloseProject(Guid projectUid, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        var result = await this.GetResultAsync(_boardService.CloseProject(projectUid, user.Uid, ct));
        return result;
    }

    /// <summary>
    /// Deletion is a POST that takes the whole BoardTask from the body rather than just an id;
    /// DeleteTaskState below follows the same pattern.
    /// </summary>
    [HttpPost, Route("DeleteTask")]
    public async Task<ActionResult<bool>> DeleteTask(BoardTask task, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        var result = await this.GetResultAsync(_boardService.DeleteTask(task, user.Uid, ct));
        return result;
    }

    /// <summary>
    /// Both ids come from the query and are forwarded in the order closingTaskId, receivingTaskId,
    /// so swapping the query values swaps their roles in the service call.
    /// </summary>
    [HttpPatch, Route("CloseSprint")]
    public async Task<ActionResult<bool>> CloseSprint(int closingTaskId, int receivingTaskId, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        var result = await this.GetResultAsync(_boardService.CloseSprint(closingTaskId, receivingTaskId, user.Uid, ct));
        return result;
    }

    /// <summary>
    /// Takes only the closing task id; CloseSprint above also names a receiving task.
    /// </summary>
    [HttpPatch, Route("CloseSprintWithoutMoving")]
    public async Task<ActionResult<bool>> CloseSprintWithoutMoving(int closingTaskId, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        var result = await this.GetResultAsync(_boardService.CloseSprintWithoutMoving(closingTaskId, user.Uid, ct));
        return result;
    }

    [HttpPost, Route("DeleteTaskState")]
    public async Task<ActionResult<bool>> DeleteTaskState(BoardTaskState taskState, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        var result = await this.GetResultAsync(_boardService.DeleteTaskState(taskState, user.Uid, ct));
        return result;
    }

    [HttpPost, Route("AddOrUpdateTaskState")]
    public async Task<ActionResult<BoardTaskState>> AddOrUpdateTaskState(BoardTaskState state, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        var result = await this.GetResultAsync(_boardService.AddOrUpdateTaskState(state, user.Uid, ct));
        return result;
    }

    /// <summary>
    /// The whole collection goes to the service in a single call. An empty JSON array binds to an
    /// empty sequence and still reaches the service once the user check passes.
    /// </summary>
    [HttpPost, Route("UpdateTasks")]
    public async Task<ActionResult<bool>> UpdateTasks(IEnumerable<BoardTask> tasks, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        var result = await this.GetResultAsync(_boardService.UpdateTasks(tasks, user.Uid, ct));
        return result;
    }

    [HttpPost, Route("UpdateTaskStates")]
    public async Task<ActionResult<bool>> UpdateTaskStates(IEnumerable<BoardTaskState> taskStates, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        var result = await this.GetResultAsync(_boardService.UpdateTaskStates(taskStates, user.Uid, ct));
        return result;
    }

    /// <summary>
    /// From here on, several actions skip the user lookup. They rely on [Authorize] alone, and
    /// BoardService receives no caller Uid, so any authenticated principal reaches the service even
    /// without a user record.
    /// </summary>
    [HttpGet, Route("GetAllTaskStates")]
    public async Task<ActionResult<IEnumerable<BoardTaskState>>> GetAllTaskStates(CancellationToken ct)
    {
        var result = await this.GetResultAsync(_boardService.GetAllTaskStates(ct));
        return result;
    }

    [HttpGet, Route("GetTaskStatesForProject")]
    public async Task<ActionResult<IEnumerable<BoardTaskState>>> GetTaskStatesForProject(Guid projectUid, CancellationToken ct)
    {
        var result = await this.GetResultAsync(_boardService.GetTaskStatesForProject(projectUid, ct));
        return result;
    }

    [HttpGet, Route("GetUsersForBoardProject")]
    public async Task<ActionResult<IEnumerable<SecUser>>> GetUsersForBoardProject(Guid projectUid, CancellationToken ct)
    {
        var result = await this.GetResultAsync(_boardService.GetUsersForBoardProject(projectUid, ct));
        return result;
    }

    [HttpGet, Route("GetUsersForGroup")]
    public async Task<ActionResult<IEnumerable<SecUser>>> GetUsersForGroup(Guid groupUid, CancellationToken ct)
    {
        var result = await this.GetResultAsync(_boardService.GetUsersForGroup(groupUid, ct));
        return result;
    }

    [HttpGet, Route("GetAllGroups")]
    public async Task<ActionResult<IEnumerable<Group>>> GetAllGroups(CancellationToken ct)
    {
        var result = await this.GetResultAsync(_boardService.GetAllGroups(ct));
        return result;
    }

    /// <summary>
    /// Uses POST so that LazyLoadArgs can travel in the body; the plain GetAllGroups above takes no
    /// arguments besides ct.
    /// </summary>
    [HttpPost, Route("GetAllGroupsLazy")]
    public async Task<ActionResult<IEnumerable<Group>>> GetAllGroupsLazy([FromBody]LazyLoadArgs args, CancellationToken ct)
    {
        var result = await this.GetResultAsync(_boardService.GetAllGroupsLazy(args, ct));
        return result;
    }

    [HttpGet, Route("GetGroupByUid")]
    public async Task<ActionResult<Group>> GetGroup(Guid uid, CancellationToken ct)
    {
        var result = await this.GetResultAsync(_boardService.GetGroup(uid, ct));
        return result;
    }

    [HttpGet, Route("GetGroupsForProject")]
    public async Task<ActionResult<IEnumerable<Group>>> GetGroupsForProject(Guid projectUid, CancellationToken ct)
    {
        var result = await this.GetResultAsync(_boardService.GetGroupsForProject(projectUid, ct));
        return result;
    }

    /// <summary>
    /// Group creation and UpdateGroup run without a caller Uid, whereas AddUserToGroup,
    /// AddGroupToProject and DeleteGroup below do look up the caller and pass its Uid.
    /// </summary>
    [HttpPost, Route("AddGroup")]
    public async Task<ActionResult<Group>> AddGroup([FromBody]Group group, CancellationToken ct)
    {
        var result = await this.GetResultAsync(_boardService.AddGroup(group, ct));
        return result;
    }

    /// <summary>
    /// userUid from the query and the caller's own Uid are separate arguments to the service and
    /// may name different users.
    /// </summary>
    [HttpPatch, Route("AddUserToGroup")]
    public async Task<ActionResult<bool>> AddUserToGroup([FromQuery]Guid groupUid, [FromQuery]Guid userUid, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        var result = await this.GetResultAsync(_boardService.AddUserToGroup(groupUid, userUid, user.Uid, ct));
        return result;
    }

    [HttpPatch, Route("AddGroupToProject")]
    public async Task<ActionResult<bool>> AddGroupToProject([FromQuery]Guid groupUid, [FromQuery]Guid projectUid, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        var result = await this.GetResultAsync(_boardService.AddGroupToProject(groupUid, projectUid, user.Uid, ct));
        return result;
    }

    [HttpPost, Route("UpdateGroup")]
    public async Task<ActionResult<Group>> UpdateGroup([FromBody]Group group, CancellationToken ct)
    {
        var result = await this.GetResultAsync(_boardService.UpdateGroup(group, ct));
        return result;
    }

    /// <summary>
    /// Deletion uses PATCH with the group Uid in the query, and the caller's Uid goes along as a
    /// third argument.
    /// </summary>
    [HttpPatch, Route("DeleteGroup")]
    public async Task<ActionResult<bool>> DeleteGroup([FromQuery]Guid groupUid, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext!.User?.Identity?.Name, default);
        if (user == null)
        {
            return Unauthorized();
        }

        var result = await this.GetResultAsync(_boardService.DeleteGroup(groupUid, user.Uid, ct));
        return result;
    }

    /// <summary>
    /// Unlike AddUserToGroup, removal passes no caller Uid, only the group and user taken from the
    /// query.
    /// </summary>
    [HttpPatch, Route("DeleteUserFromGroup")]
    public async Task<ActionResult<bool>> DeleteUserFromGroup([FromQuery]Guid groupUid, [FromQuery]Guid userUid, CancellationToken ct)
    {
        var result = await this.GetResultAsync(_boardService.DeleteUserFromGroup(groupUid, userUid, ct));
        return result;
    }

    /// <summary>
    /// Has no [FromQuery] attributes, but as simple Guid values both parameters still bind from the
    /// query string under [ApiController].
    /// </summary>
    [HttpPatch, Route("DeleteGroupFromProject")]
    public async Task<ActionResult<bool>> DeleteGroupFromProject(Guid groupUid, Guid projectUid, CancellationToken ct)
    {
        var result = await this.GetResultAsync(_boardService.DeleteGroupFromProject(groupUid, projectUid, ct));
        return result;
    }

    /// <summary>
    /// userUid is whichever user the query names, not the caller, and no lookup of the signed-in
    /// user happens.
    /// </summary>
    [HttpGet, Route("GetLogsForUser")]
    public async Task<ActionResult<IEnumerable<BoardLog>>> GetLogsForUser(Guid userUid, CancellationToken ct)
    {
        var result = await this.GetResultAsync(_boardService.GetLogsForUser(userUid, ct));
        return result;
    }

    /// <summary>
    /// Returns BoardTaskLogs entries for the task with the given integer id; no caller Uid is
    /// passed to the service.
    /// </summary>
    [HttpGet, Route("GetLogsForTaskById")]
    public async Task<ActionResult<IEnumerable<BoardTaskLogs>>> GetLogsForTaskById(int taskId, CancellationToken ct)
    {
        var result = await this.GetResultAsync(_boardService.GetLogsForTaskById(taskId, ct));
        return result;
    }
}
