/*
 * Exercises the Board v2 HTTP API through clients signed in as users that each test creates.
 * Results are checked over HTTP and, where the API does not show them, straight in the database or
 * through BoardRepository. NewUser stores the user, and optionally notification settings, directly
 * through sphereContext. NewProject builds a project with a to-do column and a done column, and
 * the tests move tasks between them. The tests cover state changes and their logs, sprint closing,
 * group membership carried into projects, refusals for a user outside the group, notification
 * messages and not-found answers, with Guids in the names so that tests sharing the factory do not
 * collide.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Board.Repository;
using Pelrinor.Sphere.Api.Main.Services.Notifications;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Project boards over HTTP (api/Board/v2), signed in as a user the test makes.
/// </summary>
public class BoardTests : IClassFixture<MainApiFactory>
{
    private const string Api = "/api/Board/v2";
    private readonly MainApiFactory _factory;

    public BoardTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// When settings is given, it is stored as the user's notification settings JSON in the same
    /// save as the user.
    /// </summary>
    private async Task<SecUser> NewUser(string settings = null)
    {
        // The login carries a Guid, so each call makes a distinct user. SphereSignIn signs clients
        // in by this login.
        var user = new SecUser { Uid = Guid.NewGuid(), Login = $"board-{Guid.NewGuid():N}", Displaytxt = "Board user" };
        await _factory.InScope<sphereContext, int>(db =>
        {
            db.Add(user);
            if (settings != null)
                db.Add(new MsgNotificationSettings { UserUid = user.Uid, Settings = settings });
            return db.SaveChangesAsync();
        });
        return user;
    }

    /// <summary>
    /// Posts body as JSON to the named action, fails the test on any status other than 200 OK, and
    /// reads the answer as T. The action may carry its own query string.
    /// </summary>
    private static async Task<T> Post<T>(HttpClient client, string action, object body)
    {
        var response = await client.PostAsJsonAsync($"{Api}/{action}", body);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<T>();
    }

    private static async Task<(BoardProject, BoardTaskState, BoardTaskState)> NewProject(HttpClient client)
    {
        // The project's Uid is chosen here, and the columns below refer to it.
        var project = await Post<BoardProject>(client, "AddOrUpdateProject", new BoardProject { Uid = Guid.NewGuid(), Name = $"Board {Guid.NewGuid():N}" });
        // The finished column is made first: the columns' order is IndexNumber, not that of their rows.
        var done = await Post<BoardTaskState>(client, "AddOrUpdateTaskState",
            new BoardTaskState { Name = "Выполнено", ProjectUid = project.Uid, IndexNumber = 1, CanCloseTasks = true });
        // The to-do column is added without an IndexNumber.
        var todo = await Post<BoardTaskState>(client, "AddOrUpdateTaskState", new BoardTaskState { Name = "Нужно сделать", ProjectUid = project.Uid });
        return (project, todo, done);
    }

    [Fact]
    public async Task A_task_moves_to_the_other_state_and_the_closed_sprint_hands_the_open_task_on()
    {
        var user = await NewUser();
        var client = SphereSignIn.CreateClient(_factory, user.Login);
        var (project, todo, done) = await NewProject(client);
        // Sprints are tasks marked with the sprint System value. The two tasks below sit under the
        // first sprint through both RootId and ParentId.
        var sprint = await Post<BoardTask>(client, "AddTask", new BoardTask { Name = "Спринт 1", ProjectUid = project.Uid, System = BoardTaskValue.SprintSystem });
        var nextSprint = await Post<BoardTask>(client, "AddTask", new BoardTask { Name = "Спринт 2", ProjectUid = project.Uid, System = BoardTaskValue.SprintSystem });
        var first = await Post<BoardTask>(client, "AddTask", new BoardTask { Name = "Первая", ProjectUid = project.Uid, StateId = todo.Id, RootId = sprint.Id, ParentId = sprint.Id });
        var second = await Post<BoardTask>(client, "AddTask", new BoardTask { Name = "Вторая", ProjectUid = project.Uid, StateId = todo.Id, RootId = sprint.Id, ParentId = sprint.Id });
        // IdInProject goes up by one for each task added to the project, and GetProject finds the
        // project by its Uid.
        Assert.Equal((first.IdInProject + 1, project.Uid), (second.IdInProject, (await client.GetFromJsonAsync<BoardProject>($"{Api}/GetProject?projectUid={project.Uid}")).Uid));

        // Moves the first task into the done column, the one marked CanCloseTasks.
        first.StateId = done.Id;
        Assert.Equal(done.Id, (await Post<BoardTask>(client, "UpdateTask", first)).StateId);
        // CloseSprint is a PATCH with no body that hands the closing sprint's open tasks to the
        // receiving sprint.
        var closing = await client.PatchAsync($"{Api}/CloseSprint?closingTaskId={sprint.Id}&receivingTaskId={nextSprint.Id}", null);
        Assert.Equal(HttpStatusCode.OK, closing.StatusCode);

        // Only the second task, which is still open, was moved, and its parent is now nextSprint.
        var moved = Assert.Single(await client.GetFromJsonAsync<BoardTask[]>($"{Api}/GetTasksForRootTask?rootTaskId={nextSprint.Id}"));
        Assert.Equal((second.Id, nextSprint.Id), (moved.Id, moved.ParentId));
        // The first task stayed behind and is now closed.
        Assert.True((await client.GetFromJsonAsync<BoardTask>($"{Api}/GetTaskById?taskId={first.Id}")).IsClosed);
        // Once closed, the first sprint drops out of the project's sprint list, in both the plain
        // and the lazy listing.
        Assert.Equal(nextSprint.Id, Assert.Single(await client.GetFromJsonAsync<BoardTask[]>($"{Api}/GetSprintsForProject?projectName={project.Name}")).Id);
        Assert.Equal(nextSprint.Id, Assert.Single(await Post<BoardTask[]>(client, $"GetSprintsForProjectLazy?projectName={project.Name}", new { })).Id);

        // The single log entry records the state change by column names, with the signed-in user
        // as its author.
        var log = Assert.Single(await client.GetFromJsonAsync<BoardTaskLogs[]>($"{Api}/GetLogsForTaskById?taskId={first.Id}"));
        Assert.Equal(("Состояние", "Нужно сделать", "Выполнено", user.Uid), (log.PropertyName, log.OldValue, log.NewValue, log.AuthorU.Uid));
    }

    [Fact]
    public async Task A_group_linked_to_the_project_brings_its_user_in()
    {
        var user = await NewUser();
        var member = await NewUser();
        var client = SphereSignIn.CreateClient(_factory, user.Login);
        var (project, _, _) = await NewProject(client);
        // The group starts with no members, and AddUserToGroup puts member in.
        var group = await Post<Group>(client, "AddGroup", new Group { Name = $"Group {Guid.NewGuid():N}" });

        Assert.Equal(HttpStatusCode.OK, (await client.PatchAsync($"{Api}/AddUserToGroup?groupUid={group.Uid}&userUid={member.Uid}", null)).StatusCode);
        // Linking the group to the project makes the group's members the project's users.
        Assert.Equal(HttpStatusCode.OK, (await client.PatchAsync($"{Api}/AddGroupToProject?groupUid={group.Uid}&projectUid={project.Uid}", null)).StatusCode);

        Assert.Equal(member.Uid, Assert.Single(await client.GetFromJsonAsync<SecUser[]>($"{Api}/GetUsersForGroup?groupUid={group.Uid}")).Uid);
        Assert.Equal(member.Uid, Assert.Single(await client.GetFromJsonAsync<SecUser[]>($"{Api}/GetUsersForBoardProject?projectUid={project.Uid}")).Uid);
        // BoardRepository, called directly in its own scope, agrees with the HTTP answer.
        Assert.Equal(member.Uid, Assert.Single(await _factory.InScope<BoardRepository, IEnumerable<SecUser>>(r => r.GetUsersForProject(project.Uid, default))).Uid);
        Assert.Equal(group.Uid, Assert.Single(await client.GetFromJsonAsync<Group[]>($"{Api}/GetGroupsForProject?projectUid={project.Uid}")).Uid);
    }

    [Fact]
    public async Task An_outsider_neither_closes_a_groups_project_nor_joins_links_or_deletes_its_group()
    {
        var (owner, outsider) = (await NewUser(), await NewUser());
        var (client, stranger) = (SphereSignIn.CreateClient(_factory, owner.Login), SphereSignIn.CreateClient(_factory, outsider.Login));
        var group = await Post<Group>(client, "AddGroup", new Group { Name = $"Group {Guid.NewGuid():N}" });
        // The owner joins the group before the project is made for it, so the owner counts as a
        // project user.
        Assert.Equal(HttpStatusCode.OK, (await client.PatchAsync($"{Api}/AddUserToGroup?groupUid={group.Uid}&userUid={owner.Uid}", null)).StatusCode);
        var project = await Post<BoardProject>(client, "AddProject", new BoardProject { Name = $"Board {Guid.NewGuid():N}", GroupUid = group.Uid });
        // The outsider's own group, used below to try linking it to the owner's project.
        var own = await Post<Group>(stranger, "AddGroup", new Group { Name = $"Group {Guid.NewGuid():N}" });

        // Each refusal shows up as an exception from the test client, not as a status code.
        await Assert.ThrowsAnyAsync<Exception>(() => stranger.PatchAsync($"{Api}/CloseProject?projectUid={project.Uid}", null));
        await Assert.ThrowsAnyAsync<Exception>(() => stranger.PatchAsync($"{Api}/AddUserToGroup?groupUid={group.Uid}&userUid={outsider.Uid}", null));
        await Assert.ThrowsAnyAsync<Exception>(() => stranger.PatchAsync($"{Api}/AddGroupToProject?groupUid={own.Uid}&projectUid={project.Uid}", null));
        await Assert.ThrowsAnyAsync<Exception>(() => stranger.PatchAsync($"{Api}/DeleteGroup?groupUid={group.Uid}", null));

        // None of the outsider's attempts took effect: the owner is still the project's only user
        // and can still close the project.
        Assert.Equal(owner.Uid, Assert.Single(await client.GetFromJsonAsync<SecUser[]>($"{Api}/GetUsersForBoardProject?projectUid={project.Uid}")).Uid);
        Assert.True(await (await client.PatchAsync($"{Api}/CloseProject?projectUid={project.Uid}", null)).Content.ReadFromJsonAsync<bool>());
    }

    [Fact]
    public async Task A_task_change_is_stored_as_a_message_to_its_responsible_unless_its_settings_turn_the_app_off()
    {
        var user = await NewUser();
        var responsible = await NewUser();
        // The settings JSON holds one entry, for the BoardTask type, with App set to false.
        var silent = await NewUser(JsonSerializer.Serialize(new[] { new { MsgTypeId = (int)NotificationType.BoardTask, App = false } }));
        var client = SphereSignIn.CreateClient(_factory, user.Login);
        var (project, todo, done) = await NewProject(client);
        // The signed-in user makes the tasks, and someone else is responsible for each, so
        // messages go from one user to the other.
        var task = await Post<BoardTask>(client, "AddTask", new BoardTask { Name = "Задача", ProjectUid = project.Uid, StateId = todo.Id, ResponsibleUid = responsible.Uid });
        var quiet = await Post<BoardTask>(client, "AddTask", new BoardTask { Name = "Тихая", ProjectUid = project.Uid, StateId = todo.Id, ResponsibleUid = silent.Uid });

        // One update changes three fields: the state, the closed flag and the close date.
        task.StateId = done.Id;
        task.IsClosed = true;
        task.CloseDate = new DateTimeOffset(2027, 1, 15, 0, 0, 0, TimeSpan.Zero);
        await Post<BoardTask>(client, "UpdateTask", task);
        var logs = await client.GetFromJsonAsync<BoardTaskLogs[]>($"{Api}/GetLogsForTaskById?taskId={task.Id}");
        // Ordering by the length of the property name gives the three log entries a fixed order.
        // The close date is logged in day.month.year form, with an empty old value.
        Assert.Equal(new[] { ("Закрыто", "", "Закрыто"), ("Состояние", "Нужно сделать", "Выполнено"), ("Срок выполнения", "", "15.01.2027") },
            logs.Select(x => (x.PropertyName, x.OldValue, x.NewValue)).OrderBy(x => x.PropertyName.Length));

        // Messages for both tasks are read straight from the database, in Id order.
        var messages = await _factory.InScope<sphereContext, List<MsgMessage>>(db => db.MsgMessage
            .Where(x => x.ObjectUid == task.Uid || x.ObjectUid == quiet.Uid).OrderBy(x => x.Id).ToListAsync());
        // Both messages are about task. None is stored for quiet, whose responsible has the app
        // turned off.
        Assert.Equal(new[] { "Новая задача", "Задача изменена" }, messages.Select(x => x.Name));
        // Every message goes from the signed-in user to responsible and has the BoardTask type.
        Assert.All(messages, x => Assert.Equal((user.Uid, responsible.Uid, (int)NotificationType.BoardTask), (x.SenderUid, x.RecieverUid, x.TypeId)));
    }

    [Fact]
    public async Task An_unknown_project_or_task_is_not_found()
    {
        var user = await NewUser();
        var client = SphereSignIn.CreateClient(_factory, user.Login);

        // An unknown project Uid, task id -1 and unknown sprints each answer 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Api}/GetProject?projectUid={Guid.NewGuid()}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Api}/GetTaskById?taskId=-1")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Api}/GetLogsForTaskById?taskId=-1")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PatchAsync($"{Api}/CloseSprint?closingTaskId=-1&receivingTaskId=-2", null)).StatusCode);
        // Adding a task to a project that does not exist fails with an exception through the
        // client rather than with a status code.
        await Assert.ThrowsAnyAsync<Exception>(() => client.PostAsJsonAsync($"{Api}/AddTask", new BoardTask { Name = "Ничья", ProjectUid = Guid.NewGuid() }));
    }
}
