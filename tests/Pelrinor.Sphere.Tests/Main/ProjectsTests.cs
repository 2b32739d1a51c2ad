/*
 * Runs the project and task-manager services against the Main API's database and resolves a new
 * service for each call through MainApiFactory.InScope. Each test saves its own SecUser first, so
 * the rows it checks belong to that user. The first two tests walk a lifecycle in a fixed order:
 * create, grant or link, query, remove. Each assertion relies on the state the step before left
 * behind. The third test checks that missing or unmatched keys are answered with null or false.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Projects;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Projects (ProjectsService) and task manager projects (PmProjectService) as the Main API's
/// container builds them, one request scope a call.
/// </summary>
public class ProjectsTests : IClassFixture<MainApiFactory>
{
    private readonly MainApiFactory _factory;

    public ProjectsTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Reads after a write go through a new call and so a new scope, which means each check
    /// reflects what was saved rather than what one service instance holds in memory.
    /// </summary>
    private Task<T> Projects<T>(Func<ProjectsService, Task<T>> call) => _factory.InScope(call);

    private Task<T> Pm<T>(Func<PmProjectService, Task<T>> call) => _factory.InScope(call);

    /// <summary>
    /// The user is saved in its own scope before any service runs, so the services find it as
    /// stored data.
    /// </summary>
    private async Task<SecUser> AddUser()
    {
        // The login and display text carry a new GUID, so they differ between runs and between
        // tests that share the fixture.
        var user = new SecUser { Uid = Guid.NewGuid(), Login = $"pm-{Guid.NewGuid():N}", Displaytxt = $"Pm user {Guid.NewGuid():N}" };
        await _factory.InScope<sphereContext, int>(db => { db.SecUser.Add(user); return db.SaveChangesAsync(); });
        return user;
    }

    [Fact]
    public async Task A_project_is_listed_for_a_user_given_a_right_and_removed()
    {
        var user = await AddUser();
        // The test keeps the returned project for its Id, which comes from the save, and for its
        // Uid, which the test set itself.
        var project = await Projects(s => s.AddProject(new ProProject { Uid = Guid.NewGuid(), Name = "Project", CatId = 1 }));
        await Projects(s => s.AddProjectRight(new ProProjectRight { ProjectUid = project.Uid, UserUid = user.Uid, AccessMode = 2 }));

        // The right granted above is what lists the project for the user. After ProjectRightDel
        // the same query is empty, while the project itself stays until RemoveProject.
        Assert.Equal(project.Id, Assert.Single(await Projects(s => s.GetProjectsForUser(user.Uid))).Id);
        Assert.True(await Projects(s => s.ProjectRightDel(project.Uid, user.Uid)));
        Assert.Empty(await Projects(s => s.GetProjectsForUser(user.Uid)));
        Assert.True(await Projects(s => s.RemoveProject(project.Uid)));
        Assert.Null(await Projects(s => s.GetProject(project.Uid)));
    }

    [Fact]
    public async Task A_pm_project_with_tasks_follows_their_dates_and_marks()
    {
        var user = await AddUser();
        // ProjectCreateAsync returns only a bool. The test then reads Id and FileRefUid from this
        // same instance, so it relies on the service filling them on the object passed in.
        var project = new PmProject { Name = $"Pm {Guid.NewGuid():N}", InitiatorUid = user.Uid, ChiefUid = user.Uid, DateStart = DateTime.Today };
        Assert.True(await Pm(s => s.ProjectCreateAsync(project)));

        var first = await Pm(s => s.TaskCreateAsync(new PmTaskView
        {
            ProjectId = project.Id, Name = "Design", ResponsibleUid = user.Uid, InitiatorUid = user.Uid,
            DateStart = DateTime.Today, DateEnd = DateTime.Today.AddDays(5), CompleteMark = 100
        }));
        // ResponsibleName comes back as the user's Displaytxt, so the created task is returned as
        // a view joined to SecUser.
        Assert.Equal(user.Displaytxt, first.ResponsibleName);
        // The second task has no dates, which is why TasksGetDateNotSpecifiedAsync lists it.
        // Picking it out by Id keeps other dateless tasks in the database out of the check.
        var second = await Pm(s => s.TaskCreateAsync(new PmTaskView { ProjectId = project.Id, Name = "Build", ResponsibleUid = user.Uid, CompleteMark = 0 }));
        Assert.Equal(second.Name, Assert.Single(await Pm(s => s.TasksGetDateNotSpecifiedAsync()), x => x.Id == second.Id).Name);

        // The second task follows the first one, and ends later
        Assert.True(await Pm(s => s.UpsertDateTimeAsync([new PmDateByTask { LeadTaskUid = first.FileRefUid, FollowTaskUid = second.FileRefUid, DependentValue = true }])));
        // A single dependency row comes back for the project, holding the lead task's uid and the
        // follower's name.
        var depends = Assert.Single(await Pm(s => s.TaskGetDependsAsync(project.Id)));
        Assert.Equal((first.FileRefUid, second.Name), (depends.LeadTaskUid, depends.Name));
        var dateEnd = DateTime.Today.AddDays(20);
        // The follower's end is moved to today plus 20 days. The project's DateEnd read below
        // follows it.
        Assert.True(await Pm(s => s.TaskMoveDateEndAsync(second.Id.Value, dateEnd)));

        // The marks are 100 and 0, so the expected project mark of 50 equals their mean, (100 + 0)
        // / 2.
        Assert.True(await Pm(s => s.ProjectUpdateCompleteMarkAsync(first.Id.Value)));
        var updated = await Pm(s => s.ProjectGetByUIDAsync(project.FileRefUid.Value));
        Assert.Equal((project.Id, dateEnd, (int?)50), (updated.Id, updated.DateEnd, updated.CompleteMark));

        // Only the first task has CompleteMark 100, so it is the only one listed as done for the
        // user.
        Assert.Equal(new[] { first.Id }, (await Pm(s => s.TasksGetDoneForMeAsync(user.Uid))).Select(x => x.Id));
        var rows = await Pm(s => s.ProjectsGetByUserNotDoneAsync(user.Uid));
        // The user is responsible for both tasks, and the second is unfinished, so one not-done
        // row comes back with him as TaskResp.
        Assert.Equal(user.Uid, Assert.Single(rows).TaskResp);
        // Once the read mark is set for the user, every project row returned for him carries his
        // uid as CheckedUserUid.
        Assert.True(await Pm(s => s.ProjectSetReadMarkAsync(new PmProjectTaskResponsibleView { FileRefUid = project.FileRefUid, CheckedUserUid = user.Uid })));
        Assert.All(await Pm(s => s.ProjectsGetByUserAsync(user.Uid)), x => Assert.Equal(user.Uid, x.CheckedUserUid));

        // The deleted project drops out of the user's list but is still returned by
        // ProjectsGetDeletedAsync.
        Assert.True(await Pm(s => s.ProjectDeleteAsync(project.Id)));
        Assert.Empty(await Pm(s => s.ProjectsGetByUserAsync(user.Uid)));
        Assert.Contains(await Pm(s => s.ProjectsGetDeletedAsync()), x => x.Id == project.Id);
    }

    [Fact]
    public async Task Calls_without_a_project_or_task_are_refused()
    {
        // Guid.Empty, a null entity, a null user uid and ids such as int.MaxValue that match no
        // row are each expected to return null or false.
        Assert.Null(await Projects(s => s.GetProjectsForUser(Guid.Empty)));
        Assert.Null(await Projects(s => s.AddProject(null)));
        Assert.False(await Projects(s => s.ProjectRightDel(Guid.NewGuid(), null)));
        // A new ProProject with no key set is expected to make UpdateProject return null.
        Assert.Null(await Projects(s => s.UpdateProject(new ProProject())));
        Assert.False(await Pm(s => s.ProjectUpdateCompleteMarkAsync(int.MaxValue)));
        Assert.False(await Pm(s => s.ProjectSetReadMarkAsync(new PmProjectTaskResponsibleView { CheckedUserUid = Guid.NewGuid() })));
        Assert.Null(await Pm(s => s.TaskUpdateAsync(new PmTask())));
        Assert.False(await Pm(s => s.TaskMoveDateEndAsync(int.MaxValue, DateTime.Today)));
    }
}
