/*
 * Drives approval processes over HTTP against api/Ratification/v2. Each user is written straight
 * to the database with a unique login and given a client that sends that user's sign-in cookie, so
 * every request runs as that user. Templates are made through the API and read back from the full
 * template list, and processes are built from their steps by ProcessFrom. Side effects the API
 * does not return, such as the document's RatState, messages and file links, are checked by
 * querying sphereContext in a separate scope. Timestamps are moved into the past with
 * ExecuteUpdateAsync to reach date-based results.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Ratification.Repository;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Approval processes over HTTP (api/Ratification/v2): an author, two responsibles and a stranger
/// the test makes, each signed in with his own client.
/// </summary>
public class RatificationTests : IClassFixture<MainApiFactory>
{
    /// <summary>
    /// The base path that every Post, Get and Listed call is built on.
    /// </summary>
    private const string Api = "/api/Ratification/v2";
    private readonly MainApiFactory _factory;

    public RatificationTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// The login gets a random suffix so it is unique, while the display name is what assertions on
    /// returned names compare against.
    /// </summary>
    private async Task<(SecUser User, HttpClient Client)> NewUser(string name)
    {
        var user = new SecUser { Uid = Guid.NewGuid(), Login = $"rat-{Guid.NewGuid():N}", Displaytxt = name };
        await _factory.InScope<sphereContext, int>(db =>
        {
            db.Add(user);
            return db.SaveChangesAsync();
        });
        // The client is signed in by login, so the API sees requests from it as coming from this
        // user.
        return (user, SphereSignIn.CreateClient(_factory, user.Login));
    }

    private async Task<DocDocument> NewDocument()
    {
        // The document is saved directly, so later calls only need its Uid and Id, and its
        // RatState starts unset.
        var document = new DocDocument { Uid = Guid.NewGuid(), Name = "Договор на согласование", TypeId = 1, SubtypeId = 1, KindId = 1 };
        await _factory.InScope<sphereContext, int>(db =>
        {
            db.Add(document);
            return db.SaveChangesAsync();
        });
        return document;
    }

    /// <summary>
    /// Reads RatState straight from the table, and FirstAsync throws if the document is missing.
    /// </summary>
    private Task<int?> RatState(Guid docUid) => _factory.InScope<sphereContext, int?>(db =>
        db.DocDocument.Where(x => x.Uid == docUid).Select(x => x.RatState).FirstAsync());

    /// <summary>
    /// Asserts status 200 before reading the body, so a failing endpoint shows up as a status
    /// mismatch rather than a JSON error.
    /// </summary>
    private static async Task<T> Post<T>(HttpClient client, string action, object body)
    {
        var response = await client.PostAsJsonAsync($"{Api}/{action}", body);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<T>();
    }

    /// <summary>
    /// GetFromJsonAsync throws on any non-success status, so tests that expect 404 call GetAsync
    /// instead.
    /// </summary>
    private static Task<T> Get<T>(HttpClient client, string query) => client.GetFromJsonAsync<T>($"{Api}/{query}");

    /// <summary>
    /// Keeps only the process Uids, so callers can check with Contains whether one process is in a
    /// user's list.
    /// </summary>
    private static async Task<Guid?[]> Listed(HttpClient client, string list, Guid userUid)
        => (await Get<RatProcView[]>(client, $"{list}?userUid={userUid}&searchLimit=50")).Select(x => x.Uid).ToArray();

    /// <summary>
    /// Builds a step with one sub-responsible, the same user, at SubOrderFlow 1, and names its tag
    /// after the order.
    /// </summary>
    private static RatProcessTemplateXtStepView TemplateStep(double order, SecUser responsible) => new()
    {
        StepTag = $"Этап {order}", TypeId = 1, OrderFlow = order, BlockTypeId = 1, ResponsibleUid = responsible.Uid,
        StepResponsibleList = new() { new() { ResponsibleUid = responsible.Uid, SubOrderFlow = 1 } }
    };

    /// <summary>
    /// A process for the document from the template's steps, as the client makes it.
    /// </summary>
    private static RatProcView ProcessFrom(RatProcessTemplate template, SecUser author, DocDocument document) => new()
    {
        Name = $"Согласование {Guid.NewGuid():N}", AuthorUid = author.Uid, TypeId = 1, StateId = 1, TemplateUid = template.Uid,
        RatificationObjectUid = document.Uid,
        RatProcessXtResponsiblelist = template.ListOfSteps
            .Select(x => new RatProcessXtResponsiblelistView { ResponsibleUid = x.ResponsibleUid, IsNotify = true }).ToList(),
        RatProcessSteps = template.ListOfSteps.Select(x => new RatProcStepView
        {
            Name = x.StepTag, OrderFlow = x.OrderFlow, TypeId = x.TypeId, BlockTypeId = x.BlockTypeId, StateId = 1,
            AuthorUid = author.Uid, InitiatorUid = author.Uid, ResponsibleUid = x.ResponsibleUid, IsFromTemplate = true,
            StepResponsibleList = x.StepResponsibleList
                .Select(r => new RatProcessStepXtResponsiblelistView { ResponsibleUid = r.ResponsibleUid, SubOrderFlow = r.SubOrderFlow }).ToList()
        }).ToList()
    };

    /// <summary>
    /// Numbers the steps i + 1, so responsibles (a, b, c) get OrderFlow 1, 2 and 3.
    /// </summary>
    private static async Task<RatProcessTemplate> NewTemplate(HttpClient client, params SecUser[] responsibles)
    {
        var created = await Post<RatProcessTemplate>(client, "CreateRatProcessTemplate", new RatProcessTemplate
        {
            Name = $"Шаблон {Guid.NewGuid():N}", TypeId = 1,
            ListOfSteps = responsibles.Select((x, i) => TemplateStep(i + 1, x)).ToList()
        });
        // Reads the template back from the full list, because only that copy is used for
        // ResponsibleName and the stored steps.
        return (await Get<RatProcessTemplate[]>(client, "GetRatProcessTemplatesAll")).Single(x => x.Uid == created.Uid);
    }

    /// <summary>
    /// Walks a three-step process through taking in work, approval, return, notices, continuation
    /// and a stall check, with each user seeing it through his own lists.
    /// </summary>
    [Fact]
    public async Task A_process_from_a_two_step_template_is_ratified_by_the_first_and_returned_for_revision_by_the_second()
    {
        var (author, authorClient) = await NewUser("Автор");
        var (first, firstClient) = await NewUser("Первый согласующий");
        var (second, secondClient) = await NewUser("Второй согласующий");
        var (third, thirdClient) = await NewUser("Третий согласующий");
        var (stranger, _) = await NewUser("Посторонний");
        var document = await NewDocument();

        var template = await NewTemplate(authorClient, first, second, third);
        Assert.Equal(new[] { "Первый согласующий", "Второй согласующий", "Третий согласующий" },
            template.ListOfSteps.OrderBy(x => x.OrderFlow).Select(x => x.ResponsibleName));
        // Each stored step keeps exactly one sub-responsible, the step's own responsible.
        Assert.All(template.ListOfSteps, x => Assert.Equal(x.ResponsibleUid, Assert.Single(x.StepResponsibleList).ResponsibleUid));

        var process = await Post<RatProcView>(authorClient, "CreateRatProcess", ProcessFrom(template, author, document));
        // The returned process carries the author's display name and one responsible per template
        // step.
        Assert.Equal(("Автор", 3), (process.AuthorName, process.RatProcessXtResponsiblelist.Count));
        // Making the process sets the document's RatState to 1.
        Assert.Equal(1, await RatState(document.Uid));
        // The process is found by the Uid of the document it was made for.
        Assert.Equal(process.Uid, Assert.Single(await Get<RatProcView[]>(authorClient, $"GetRatProcessesByObj?objUid={document.Uid}")).Uid);

        // The first step's turn has come: its responsible sees the process among his current ones, the second does not yet
        Assert.Contains(process.Uid, await Listed(firstClient, "GetRatProcessesMyCurrent", first.Uid));
        Assert.DoesNotContain(process.Uid, await Listed(secondClient, "GetRatProcessesMyCurrent", second.Uid));
        // Sorts by OrderFlow so steps[0] is the first step whatever order the API returns them in.
        var steps = (await Get<RatProcStepView[]>(authorClient, $"GetRatProcessSteps?processUid={process.Uid}")).OrderBy(x => x.OrderFlow).ToArray();
        var step = steps[0];
        Assert.Equal(("Первый согласующий", false), (step.ResponsibleName, step.Iscontinued));
        // Only the step whose turn has come has a received date, and the second step's is still
        // null.
        Assert.NotNull(step.DateStepReceived);
        Assert.Null(steps[1].DateStepReceived);

        Assert.True(await Get<bool>(firstClient, $"CanTakeInWork?userUid={first.Uid}&stepUid={step.Uid}"));
        // CanTakeInWork takes the user from the query, not from the caller, so the first's client
        // can ask about the stranger.
        Assert.False(await Get<bool>(firstClient, $"CanTakeInWork?userUid={stranger.Uid}&stepUid={step.Uid}"));
        // The second step's responsible cannot approve the first step.
        Assert.False(await Get<bool>(firstClient, $"CanRatificateCommon?userUid={second.Uid}&stepUid={step.Uid}"));

        // Taking in work means posting the step back with its handler, state 2 and its
        // sub-responsible set as in work.
        step.ActualUserHandledUid = first.Uid;
        step.StateId = 2;
        step.StepResponsibleList[0].IsCurrentlyInWork = true;
        step = await Post<RatProcStepView>(firstClient, "UpdateRatProcessStep", step);
        Assert.Equal(("Первый согласующий", true), (step.ActualUserHandledName, step.StepResponsibleList[0].IsCurrentlyInWork));
        Assert.Contains(process.Uid, await Listed(firstClient, "GetRatProcessesMyInWork", first.Uid));
        // After the step is taken, it cannot be taken again, but its handler may now approve it.
        Assert.False(await Get<bool>(firstClient, $"CanTakeInWork?userUid={first.Uid}&stepUid={step.Uid}"));
        Assert.True(await Get<bool>(firstClient, $"CanRatificateCommon?userUid={first.Uid}&stepUid={step.Uid}"));

        // Approving means posting state 4 together with acceptor, resolution and close date.
        step.StateId = 4;
        step.AcceptorUid = first.Uid;
        step.Resolution = "Согласовано";
        step.DateClose = DateTime.Now;
        await Post<RatProcStepView>(firstClient, "UpdateRatProcessStep", step);
        // After approval the process leaves the first's current list, shows among his accepted
        // ones and becomes current for the second.
        Assert.DoesNotContain(process.Uid, await Listed(firstClient, "GetRatProcessesMyCurrent", first.Uid));
        Assert.Contains(process.Uid, await Listed(firstClient, "GetRatProcessesMyAcceptedNoSubstep", first.Uid));
        Assert.Contains(process.Uid, await Listed(secondClient, "GetRatProcessesMyCurrent", second.Uid));
        // ... who keeps it among his favourites
        Assert.Equal(HttpStatusCode.OK,
            (await secondClient.PostAsJsonAsync($"/api/Favorites/v2/AddToFavorites?favoriteObjUid={process.Uid}&favoriteObjType=3", true)).StatusCode);
        Assert.Contains(process.Uid, await Listed(secondClient, "GetRatProcessesFavoriteMy", second.Uid));

        // The second returns it for revision with an admonition
        var admonition = await Post<RatProcessAdmonition>(secondClient, "AddRatProcessAdmonition", new RatProcessAdmonition
        {
            ProcUid = process.Uid, AdmonitionText = "Уточнить сроки", AdmonitionAuthorUid = second.Uid, AdmonitionStateId = 1, AdmonitionTypeId = 1
        });
        // The admonition is posted first and then the notice is sent, and the author later gets
        // exactly one message for it.
        Assert.True(await Post<bool>(secondClient, $"NotifyRatProcessAdmonitionAdd?procUid={process.Uid}&procName={process.Name}", admonition));
        // Re-reads the second step, because the array loaded earlier holds it as it was before the
        // first step closed.
        step = await Get<RatProcStepView>(secondClient, $"GetRatProcessStep?stepUid={steps[1].Uid}");
        // State 64 is the same value later written to the document's RatState.
        step.StateId = 64;
        step.Resolution = "На доработку";
        step.DateClose = DateTime.Now;
        await Post<RatProcStepView>(secondClient, "UpdateRatProcessStep", step);
        // The third waits for the revision
        Assert.DoesNotContain(process.Uid, await Listed(thirdClient, "GetRatProcessesMyCurrent", third.Uid));
        // The author's change of the admonition goes to the second who raised it
        admonition.AdmonitionResolverUid = author.Uid;
        // The resolver is set to the author before notifying, and the message that follows is
        // addressed to the second.
        Assert.True(await Post<bool>(authorClient, $"NotifyRespRatProcessAdmonitionUpdate?procUid={process.Uid}&procName={process.Name}", admonition));
        Assert.True(await _factory.InScope<sphereContext, bool>(db => db.MsgMessage
            .AnyAsync(x => x.ObjectUid == process.Uid && x.RecieverUid == second.Uid && x.Name == "Замечание изменено")));

        // The admonition is stored and listed for the process.
        Assert.Equal("Уточнить сроки", Assert.Single(await Get<RatProcessAdmonition[]>(authorClient, $"GetRatProcessAdmonitions?procUid={process.Uid}")).AdmonitionText);
        Assert.Contains(process.Uid, await Listed(secondClient, "GetRatProcessesMyOnRevision", second.Uid));
        Assert.Contains(process.Uid, await Listed(secondClient, "GetRatProcessesWithAdmonitionsMy", second.Uid));
        // Each of these author-side lists must contain the returned process, and the accepted one
        // must not.
        foreach (var list in new[] { "GetRatProcessesFromMeReturned", "GetRatProcessesFromMeInProgress", "GetRatProcessesWithAdmonitionsFromMe" })
            Assert.Contains(process.Uid, await Listed(authorClient, list, author.Uid));
        Assert.DoesNotContain(process.Uid, await Listed(authorClient, "GetRatProcessesFromMeAccepted", author.Uid));
        var notified = await _factory.InScope<sphereContext, string[]>(db => db.MsgMessage
            .Where(x => x.ObjectUid == process.Uid && x.RecieverUid == author.Uid).Select(x => x.Name).ToArrayAsync());
        // Exactly one message to the author proves the change notice went only to the second.
        Assert.Equal("Новое замечание", Assert.Single(notified));

        Assert.True(await Get<bool>(authorClient, $"CanEditRestartProcess?userUid={author.Uid}&procUid={process.Uid}"));
        // CanEditRestartProcess is true for the author and false for the second on the same
        // process.
        Assert.False(await Get<bool>(authorClient, $"CanEditRestartProcess?userUid={second.Uid}&procUid={process.Uid}"));
        // SetDocRatState writes the given state to the document, checked through the database
        // below.
        Assert.True(await Get<bool>(authorClient, $"SetDocRatState?docUid={document.Uid}&state=64"));
        Assert.Equal(64, await RatState(document.Uid));

        // The author continues the returned step: it is the second's again, no longer on revision
        step.Name = "Этап 2 после доработки";
        // Continuing under a new name takes the process off the author's returned list and makes
        // it current for the second again, but not for the third.
        Assert.True(await Post<bool>(authorClient, "ContinueRatProcessStepWithNewName", step));
        Assert.DoesNotContain(process.Uid, await Listed(authorClient, "GetRatProcessesFromMeReturned", author.Uid));
        Assert.Contains(process.Uid, await Listed(secondClient, "GetRatProcessesMyCurrent", second.Uid));
        Assert.DoesNotContain(process.Uid, await Listed(thirdClient, "GetRatProcessesMyCurrent", third.Uid));

        // No movement for 30 days is counted from the return, not from the making of the process
        async Task<bool> Deadlocked() => (await Get<RatProcessDeadlockReport[]>(authorClient, "GetRatProcessesDeadlock")).Any(x => x.RatProcessUid == process.Uid);
        // Backdates the process by 40 days with state 4, but the second step closed just now, so
        // it is not yet stalled.
        await _factory.InScope<sphereContext, int>(db => db.RatProcess.Where(x => x.Uid == process.Uid)
            .ExecuteUpdateAsync(x => x.SetProperty(p => p.DateAdd, DateTime.Now.AddDays(-40)).SetProperty(p => p.StateId, 4)));
        Assert.False(await Deadlocked());
        // Moving the second step's close date 40 days back pushes the last movement past 30 days,
        // and only then is the process reported.
        await _factory.InScope<sphereContext, int>(db => db.RatProcessStep.Where(x => x.Uid == steps[1].Uid)
            .ExecuteUpdateAsync(x => x.SetProperty(p => p.DateClose, DateTime.Now.AddDays(-40))));
        Assert.True(await Deadlocked());
    }

    /// <summary>
    /// Closes a one-step process, restores it, partly updates it, then removes it.
    /// </summary>
    [Fact]
    public async Task A_closed_process_is_restored()
    {
        var (author, authorClient) = await NewUser("Автор");
        var (responsible, _) = await NewUser("Согласующий");
        var template = await NewTemplate(authorClient, responsible);
        var process = await Post<RatProcView>(authorClient, "CreateRatProcess", ProcessFrom(template, author, await NewDocument()));
        // Only the author may close the process while it is open.
        Assert.True(await Get<bool>(authorClient, $"CanEditCloseProcess?userUid={author.Uid}&procUid={process.Uid}"));
        Assert.False(await Get<bool>(authorClient, $"CanEditCloseProcess?userUid={responsible.Uid}&procUid={process.Uid}"));

        process.IsArchive = 1;
        process.ProcessCloseComment = "Не актуально";
        // Posting IsArchive 1 with a comment closes it, and the API records the posting user as
        // the one who closed it.
        var closed = await Post<RatProcView>(authorClient, "UpdateRatProcess", process);
        Assert.Equal((author.Uid, "Автор"), (closed.UserCloseUid, closed.UserCloseDisplaytxt));
        // The test expects exactly one closed process here, the one just closed.
        Assert.Equal(1, await Get<int>(authorClient, "GetClosedRatProcessesCount"));
        Assert.Contains(process.Uid, await Listed(authorClient, "GetRatProcessesMyClosed", author.Uid));
        // Once closed, the process can no longer be closed again, even by its author.
        Assert.False(await Get<bool>(authorClient, $"CanEditCloseProcess?userUid={author.Uid}&procUid={process.Uid}"));

        // Restoring goes by the int Id, and it clears the archive flag, the closing user and the
        // closing comment.
        var restored = await Get<RatProcView>(authorClient, $"RestoreRatProcess?ratId={process.Id}");
        Assert.Equal((0, null, null), (restored.IsArchive, restored.UserCloseUid, restored.ProcessCloseComment));
        Assert.Equal(0, await Get<int>(authorClient, "GetClosedRatProcessesCount"));
        Assert.True(await Get<bool>(authorClient, $"CanEditCloseProcess?userUid={author.Uid}&procUid={process.Uid}"));

        // A partial update changes only the fields that it fills.
        var commented = await _factory.InScope<RatificationRepository, RatProcView?>(r => r.PartialUpdate(new RatProcView { Uid = process.Uid, Comment = "Частично" }));
        // Name and AuthorUid keep their saved values, so fields left null in the update are not
        // written.
        Assert.Equal((process.Name, process.AuthorUid, "Частично"), (commented?.Name, commented?.AuthorUid, commented?.Comment));

        Assert.True(await Get<bool>(authorClient, $"RemoveRatProcess?procUid={process.Uid}"));
        // After removal, GetRatProcess answers 404 for its Uid.
        Assert.Equal(HttpStatusCode.NotFound, (await authorClient.GetAsync($"{Api}/GetRatProcess?uid={process.Uid}")).StatusCode);
    }

    /// <summary>
    /// Restarts a process for a new document version and checks that the step and file link move
    /// with it.
    /// </summary>
    [Fact]
    public async Task A_process_is_restarted_for_a_new_version_of_the_document()
    {
        var (author, authorClient) = await NewUser("Автор");
        var (responsible, responsibleClient) = await NewUser("Согласующий");
        var document = await NewDocument();
        var process = await Post<RatProcView>(authorClient, "CreateRatProcess", ProcessFrom(await NewTemplate(authorClient, responsible), author, document));
        // A new version, and a file linked to the process
        var version = new DocDocumentVersion { Uid = Guid.NewGuid(), DocumentId = document.Id, DateCreate = DateTime.Now };
        var file = new DocFile { Uid = Guid.NewGuid(), Name = "Договор.docx", DateSaved = DateTime.Now };
        await _factory.InScope<sphereContext, int>(db =>
        {
            // The version, the file and the file's link to the old process are written directly,
            // and the restart must carry the link over.
            db.AddRange(version, file, new AppObjectFile { ObjectUid = process.Uid, FileUid = file.Uid, DateCreate = DateTime.Now });
            return db.SaveChangesAsync();
        });

        var restarted = await Get<RatProcView>(authorClient,
            $"ResetRatProcess?procUid={process.Uid}&docVersUid={version.Uid}&objUid={document.Uid}&userUid={author.Uid}");
        // The new process points back to the old one and to the version, and it names the user who
        // restarted it.
        Assert.Equal((process.Uid, version.Uid, "Автор"), (restarted.PrevProcUid, restarted.DocVersionUid, restarted.UserRestartedContinuedProcess));
        var step = Assert.Single(await Get<RatProcStepView[]>(authorClient, $"GetRatProcessSteps?processUid={restarted.Uid}"));
        // Its single step has a received date at once, so it is current for the responsible.
        Assert.NotNull(step.DateStepReceived);
        Assert.Contains(restarted.Uid, await Listed(responsibleClient, "GetRatProcessesMyCurrent", responsible.Uid));
        // SingleAsync shows that exactly one file link was made for the new process, and that it
        // is to the same file.
        Assert.Equal(file.Uid, await _factory.InScope<sphereContext, Guid?>(db =>
            db.AppObjectFile.Where(x => x.ObjectUid == restarted.Uid).Select(x => x.FileUid).SingleAsync()));
    }

    /// <summary>
    /// Copies a template, adds a step and a parent to the copy, then deletes the copy.
    /// </summary>
    [Fact]
    public async Task A_template_is_copied_changed_and_removed()
    {
        var (_, client) = await NewUser("Автор шаблона");
        var (responsible, _) = await NewUser("Согласующий");
        var (other, _) = await NewUser("Другой согласующий");
        var template = await NewTemplate(client, responsible);

        var copy = await Get<RatProcessTemplate>(client, $"CopyRatProcessTemplate?uid={template.Uid}");
        copy = (await Get<RatProcessTemplate[]>(client, "GetRatProcessTemplatesAll")).Single(x => x.Uid == copy.Uid);
        // The copy keeps the name with a suffix appended, and its step gets a new Uid but the same
        // responsible.
        Assert.Equal(template.Name + " Копия", copy.Name);
        var copiedStep = Assert.Single(copy.ListOfSteps);
        Assert.NotEqual(template.ListOfSteps[0].Uid, copiedStep.Uid);
        Assert.Equal(responsible.Uid, Assert.Single(copiedStep.StepResponsibleList).ResponsibleUid);

        // The new step gets OrderFlow 2, so it sorts after the copied step.
        copy.ListOfSteps.Add(TemplateStep(2, other));
        Assert.True(await Get<bool>(client, $"SetRatProcessTemplateParent?templUid={copy.Uid}&parentUid={template.Uid}"));
        // The parent is also set on the object posted next, so the update carries the same
        // ParentUid.
        copy.ParentUid = template.Uid;
        await Post<RatProcessTemplate>(client, "UpdateRatProcessTemplate", copy);
        copy = (await Get<RatProcessTemplate[]>(client, "GetRatProcessTemplatesAll")).Single(x => x.Uid == copy.Uid);
        Assert.Equal(template.Uid, copy.ParentUid);
        // The added step is stored and read back with its responsible's name, after the copied
        // one.
        Assert.Equal(new[] { "Согласующий", "Другой согласующий" }, copy.ListOfSteps.OrderBy(x => x.OrderFlow).Select(x => x.ResponsibleName));

        // Deletion goes by the int Id, after which the copy is absent from the full list.
        Assert.True(await Get<bool>(client, $"DeleteRatProcessTemplate?id={copy.Id}"));
        Assert.DoesNotContain(copy.Uid, (await Get<RatProcessTemplate[]>(client, "GetRatProcessTemplatesAll")).Select(x => x.Uid));
    }

    [Fact]
    public async Task A_process_for_an_unknown_document_is_refused_and_not_written()
    {
        var (author, client) = await NewUser("Автор");
        var (responsible, _) = await NewUser("Согласующий");
        // This document Uid was never saved, so the process points to nothing.
        var process = ProcessFrom(await NewTemplate(client, responsible), author, new DocDocument { Uid = Guid.NewGuid() });

        var response = await client.PostAsJsonAsync($"{Api}/CreateRatProcess", process);
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        // Besides the 404, no process row with this name was written.
        Assert.False(await _factory.InScope<sphereContext, bool>(db => db.RatProcess.AnyAsync(x => x.Name == process.Name)));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Api}/GetRatProcess?uid={Guid.NewGuid()}")).StatusCode);
    }
}
