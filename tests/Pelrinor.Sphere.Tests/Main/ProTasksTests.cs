/*
 * Exercises ProTasksRepository resolved from the Main API's own container, with each call made
 * through Tasks so that it runs in a fresh request scope. A later call therefore reads what
 * earlier calls saved, not entities still tracked by one shared context. Each test first makes its
 * own user and project with a random suffix, so tests sharing the class fixture and its database
 * never find each other's rows. The user is written straight through sphereContext and the project
 * through ProjectsService. Tasks are then added, changed and removed in the order each assertion
 * depends on.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.ProTasks.Repository;
using Pelrinor.Sphere.Api.Main.Services.Projects;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Project tasks through ProTasksRepository as the Main API's container builds it, one request
/// scope a call.
/// </summary>
public class ProTasksTests : IClassFixture<MainApiFactory>
{
    /// <summary>
    /// Shared by every test in the class through IClassFixture, so all of them use one host and one
    /// database.
    /// </summary>
    private readonly MainApiFactory _factory;

    public ProTasksTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Opens a new scope for every call, so the repository and its context never carry tracked
    /// entities between two calls of the same test.
    /// </summary>
    private Task<T> Tasks<T>(Func<ProTasksRepository, Task<T>> call) => _factory.InScope(call);

    /// <summary>
    /// A user and a project (added by ProjectsService) to put tasks in.
    /// </summary>
    private async Task<(SecUser, ProProject)> AddUserAndProject()
    {
        // The "N" format gives 32 hex digits with no hyphens, which keeps logins and names unique
        // across runs on the same database.
        var suffix = Guid.NewGuid().ToString("N");
        var user = new SecUser { Uid = Guid.NewGuid(), Login = $"task-{suffix}", Displaytxt = $"Task user {suffix}" };
        // Saves in its own scope, and SaveChangesAsync returns the count of written rows, which is
        // why the scope's result type is int.
        await _factory.InScope<sphereContext, int>(db => { db.SecUser.Add(user); return db.SaveChangesAsync(); });
        // The project goes through ProjectsService rather than the context, and the returned
        // project, with its Id, is what tasks point to.
        var project = await _factory.InScope<ProjectsService, ProProject>(s =>
            s.AddProject(new ProProject { Uid = Guid.NewGuid(), Name = $"Project {suffix}", CatId = 1 }));
        return (user, project);
    }

    /// <summary>
    /// Builds an open task planned from today to three days later and lets the repository fill its
    /// Id and the joined names.
    /// </summary>
    private Task<ProTaskView> AddTask(SecUser user, ProProject project, params ProTaskResourceView[] resources)
    {
        var task = new ProTaskView
        {
            Uid = Guid.NewGuid(), Name = $"Task {Guid.NewGuid():N}", ProjectId = project.Id, InitiatorUid = user.Uid,
            StatusId = (int)TaskStatusEnum.Open, PlanDateBegin = DateTime.Today, PlanDateEnd = DateTime.Today.AddDays(3)
        };
        foreach (var resource in resources)
        {
            // Each resource is tied to the task by its Uid before the task is added, and the
            // caller's resource objects are changed in place.
            resource.TaskUid = task.Uid;
            task.Resources.Add(resource);
        }
        // The view returned by Add is what callers keep, so its Id and Uid must be filled for the
        // later calls that use Id.Value and Uid.Value.
        return Tasks(r => r.Add(task, default));
    }

    /// <summary>
    /// Runs one task through check list, resource, comment, close, reopen and removal, each step
    /// reading back what the step before it saved.
    /// </summary>
    [Fact]
    public async Task A_task_with_a_check_list_a_resource_and_a_comment_is_closed_listed_by_a_filter_and_removed()
    {
        var (user, project) = await AddUserAndProject();
        var task = await AddTask(user, project,
            new ProTaskResourceView { ResourceUid = user.Uid, ResourceType = 1, RoleId = 1, InitiatorUid = user.Uid, Progress = 10 });
        // The added task comes back with the project name and the initiator's display text joined
        // in, not only their ids.
        Assert.Equal((project.Name, user.Displaytxt), (task.Projectname, task.InitiatorName));
        // Throws if Add returned no Uid, which would stop the test before any lookup by Uid.
        var taskUid = task.Uid.Value;

        var checkList = new CheckList { CheckListItems = { new CheckListItem { Uid = Guid.NewGuid(), Name = "Draw", BeginDate = DateTime.Today } } };
        // UpdateCheckList returns null for an unknown task (see the last test), so a non-null
        // result shows the task was found.
        Assert.NotNull(await Tasks(r => r.UpdateCheckList(taskUid, checkList, default)));
        Assert.Equal("Draw", Assert.Single((await Tasks(r => r.GetCheckList(taskUid, default))).CheckListItems).Name);

        // The resource's name is read back from the user's Displaytxt, given only ResourceUid.
        Assert.Equal(user.Displaytxt, Assert.Single(await Tasks(r => r.GetResourcesAsync(taskUid))).ResourceName);
        // The comment is tied to the task by its int Id but read back below by the task's Uid.
        await Tasks(r => r.AddComment(new ProTaskCommentView { ElemId = task.Id, Name = "Checked", AuthorUid = user.Uid, DateSaved = DateTime.Now }, default));
        var comment = Assert.Single(await Tasks(r => r.GetCommentsAsync(taskUid)));
        Assert.Equal((user.Displaytxt, "Checked"), (comment.AuthorName, comment.Name));

        // Closing the task closes it for its executors too
        Assert.True(await Tasks(r => r.UpdateTaskStatus(task.Id.Value, user.Uid, 1, (int)TaskStatusEnum.Closed, default)));
        // Single works here because the project is new and holds only this task.
        var closed = Assert.Single(await Tasks(r => r.GetTasks(new ProTaskFilter { ProjectId = project.Id, Status = (int)TaskStatusEnum.Closed }, default)));
        // Closing sets progress to 100, takes the closing user as acceptor and marks the task
        // done.
        Assert.Equal((task.Id, 100, user.Uid, true), (closed.Id, closed.Progress, closed.AcceptorUid, closed.IsDone));
        Assert.NotNull(closed.FactDateEnd);
        // The resource added with progress 10 is raised to 100 along with the task.
        Assert.Equal(100, Assert.Single(closed.Resources).Progress);
        // The closed task no longer matches an open-status filter on the same project.
        Assert.Empty(await Tasks(r => r.GetTasks(new ProTaskFilter { ProjectId = project.Id, Status = (int)TaskStatusEnum.Open }, default)));

        // Reopened, it is not done and its progress starts again
        Assert.True(await Tasks(r => r.UpdateTaskStatus(task.Id.Value, user.Uid, 1, (int)TaskStatusEnum.Open, default)));
        var reopened = await Tasks(r => r.GetTask(taskUid, default));
        // Reopening clears IsDone and resets progress to 0, not back to 10.
        Assert.Equal((false, 0), (reopened.IsDone, reopened.Progress));

        // The comment and the resource go with the task
        Assert.True(await Tasks(r => r.RemoveTask(task.Id.Value, default)));
        // GetTask returns null, rather than throwing, once the task is removed.
        Assert.Null(await Tasks(r => r.GetTask(taskUid, default)));
        Assert.Empty(await Tasks(r => r.GetCommentsAsync(taskUid)));
        Assert.Empty(await Tasks(r => r.GetResourcesAsync(taskUid)));
    }

    [Fact]
    public async Task A_task_is_renamed_and_set_as_a_draft()
    {
        var (user, project) = await AddUserAndProject();
        var task = await AddTask(user, project);

        task.Name = $"Renamed {task.Uid}";
        // UpdateTask returns the saved view, so its Name shows the rename was written.
        Assert.Equal(task.Name, (await Tasks(r => r.UpdateTask(task, user.Uid, default))).Name);

        Assert.True(await Tasks(r => r.SetTaskAsDraft(task.Id.Value, default)));
        // Reads by the int Id overload of GetTask, while other tests read by Uid.
        var draft = await Tasks(r => r.GetTask(task.Id.Value, default));
        Assert.Equal(((int?)TaskStatusEnum.Draft, task.Name), (draft.StatusId, draft.Name));
    }

    [Fact]
    public async Task Categories_count_tasks_of_their_subcategories_and_tasks_are_related()
    {
        var (user, project) = await AddUserAndProject();
        var parent = await Tasks(r => r.AddTaskCat(new ProTaskCat { Name = "Parent", ProjectId = project.Id }, default));
        // The child points to the parent through CatId, which forms a two-level category tree in
        // the project.
        var child = await Tasks(r => r.AddTaskCat(new ProTaskCat { Name = "Child", ProjectId = project.Id, CatId = parent.Id }, default));
        // Before any task is placed, the parent reports no tasks.
        Assert.False(await Tasks(r => r.CheckTasksExists(parent.Id, default)));

        var first = await AddTask(user, project);
        // A resource given without an initiator is saved without one
        var second = await AddTask(user, project, new ProTaskResourceView { ResourceUid = user.Uid, ResourceType = 1, RoleId = 1 });
        first.CatId = child.Id;
        await Tasks(r => r.UpdateTask(first, user.Uid, default));
        // The task sits only in the child, yet CheckTasksExists on the parent is true, so the
        // check also covers subcategories.
        Assert.True(await Tasks(r => r.CheckTasksExists(parent.Id, default)));

        // Links the first task to the second as its relation parent, carrying both the ids and the
        // Uids.
        var relation = await Tasks(r => r.AddRelation(new ProTaskRelation
        {
            TaskId = first.Id.Value, TaskUid = first.Uid.Value, RelationParentId = second.Id.Value,
            RelationParentUid = second.Uid.Value, RelationUid = Guid.NewGuid(), InitiatorUid = user.Uid, RelationType = 1
        }, default));
        Assert.Equal(second.Id, Assert.Single(await Tasks(r => r.GetRelationsAsync(first.Uid.Value))).RelationParentId);
        // The link is removed by the relation's own Id, not by either task's.
        Assert.True(await Tasks(r => r.RemoveLink(relation.Id, default)));
        Assert.Empty(await Tasks(r => r.GetRelationsAsync(first.Uid.Value)));

        // The parent category goes with its subcategory, once its task is gone
        Assert.True(await Tasks(r => r.RemoveTask(first.Id.Value, default)));
        // The task is removed first, so the parent category holds no tasks when it is removed.
        Assert.True(await Tasks(r => r.RemoveTaskCat(parent.Id, default)));
        // An empty list shows that removing the parent also removed the child.
        Assert.Empty(await Tasks(r => r.Cats(project.Id, default)));
    }

    [Fact]
    public async Task Unknown_tasks_and_resources_are_refused()
    {
        var unknownUid = Guid.NewGuid();
        // int.MaxValue and fresh Guids are used as ids this test expects to match no row.
        Assert.False(await Tasks(r => r.UpdateTaskStatus(int.MaxValue, Guid.NewGuid(), 1, (int)TaskStatusEnum.Closed, default)));
        Assert.False(await Tasks(r => r.SetTaskAsDraft(int.MaxValue, default)));
        Assert.Null(await Tasks(r => r.UpdateTask(new ProTaskView { Id = int.MaxValue, Name = "None" }, Guid.NewGuid(), default)));
        Assert.Null(await Tasks(r => r.UpdateCheckList(unknownUid, new CheckList(), default)));
        Assert.Null(await Tasks(r => r.GetCheckList(unknownUid, default)));
        // A resource view with every field left at its default is refused with null.
        Assert.Null(await Tasks(r => r.UpdateResource(new ProTaskResourceView(), default)));
    }
}
