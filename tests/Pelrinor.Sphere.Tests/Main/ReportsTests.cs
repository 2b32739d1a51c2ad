/*
 * Saves documents, document actions, ratification processes and steps, and tasks for a responsible
 * uid of the test's own. It then checks the totals, shares, mean times and late-item lists that
 * ReportsRepository builds from them. xUnit creates a new class instance for each test, so
 * _responsible, _now and _period change per test and each report sees only that test's rows. Rows
 * go in through separate saves in key order (document, version, actions; tasks, then their
 * resources) because later rows need ids generated by earlier ones.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Reports;
using Pelrinor.Sphere.Api.Main.Services.Reports.Repository;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Reports through ReportsRepository as the Main API's container builds it, over rows of a
/// responsible person of the test's own; the period is the last ten days.
/// </summary>
public class ReportsTests : IClassFixture<MainApiFactory>
{
    private readonly MainApiFactory _factory;
    /// <summary>
    /// Each report is filtered by this uid, so a fresh one keeps the test's rows apart from every
    /// other row in the database.
    /// </summary>
    private readonly Guid _responsible = Guid.NewGuid();
    /// <summary>
    /// Taken once, so every seeded date and the period share one reference time.
    /// </summary>
    private readonly DateTime _now = DateTime.Now;
    private readonly Period _period;

    public ReportsTests(MainApiFactory factory)
    {
        _factory = factory;
        // The period runs from ten days back to one hour after _now, so rows stamped exactly at
        // _now, such as DateSaved, fall inside it.
        _period = new Period(_now.AddDays(-10), _now.AddHours(1));
    }

    private Task<T> Reports<T>(Func<ReportsRepository, Task<T>> call) => _factory.InScope(call);

    /// <summary>
    /// Adds any mix of entities in one save. A row whose generated key another row needs has to be
    /// saved in an earlier call.
    /// </summary>
    private Task Add(params object[] rows) => _factory.InScope<sphereContext, int>(db =>
    {
        db.AddRange(rows);
        return db.SaveChangesAsync();
    });

    /// <summary>
    /// The version needs the document's Id, and the document's ActualVersionId needs the version's
    /// Id. So the document and the version are saved apart, and the document is then updated in a
    /// third scope.
    /// </summary>
    private async Task<DocDocumentVersion> AddReadyVersion()
    {
        var document = new DocDocument { Name = "Report document", TypeId = 1, SubtypeId = 1, KindId = 1, IsReady = true };
        await Add(document);
        var version = new DocDocumentVersion { DocumentId = document.Id, DateCreate = _now, IsReady = true };
        await Add(version);
        document.ActualVersionId = version.Id;
        await _factory.InScope<sphereContext, int>(db => { db.Update(document); return db.SaveChangesAsync(); });
        return version;
    }

    [Fact]
    public async Task Discipline_reports_count_the_actions_steps_and_tasks_of_the_responsible()
    {
        var version = await AddReadyVersion();
        // One action done by the responsible himself in 4 hours, one done as the acceptor, late
        await Add(new DocDocumentVersionAction { DocumentVersionId = version.Id, ResponsibleUid = _responsible, IsDone = true, IsReady = true,
                DateSaved = _now, DateBegin = _now.AddHours(-6), DateDone = _now.AddHours(-2), DateEnd = _now.AddDays(1) },
            new DocDocumentVersionAction { DocumentVersionId = version.Id, AcceptorUid = _responsible, IsDone = true,
                DateSaved = _now, DateBegin = _now.AddDays(-3), DateDone = _now.AddHours(-1), DateEnd = _now.AddDays(-2) });
        // Both actions are done, giving a total and a done count of 2. The first was done by the
        // responsible himself and the second as acceptor, which the report counts as a substitute.
        // Only the second finished after its DateEnd (done at -1 h, due at -2 days), so one action
        // is expired.
        var actions = await Reports(r => r.GetDocActionsDisciplineReportTemplate(_period, _responsible, CancellationToken.None));
        Assert.Equal((2, 2, 1, 1, 1), (actions.DocActionsTotal, actions.DocActionsDone, actions.DocActionsDoneSelfCount,
            actions.DocActionsDoneSubstituteCount, actions.DocActionsTotalExpired));
        // DoneSelf is the self share, 1 of 2 = 0.5. The mean self time is DateDone minus DateBegin
        // of the first action: -2 h minus -6 h gives 4 hours.
        Assert.Equal((0.5, 4.0), (actions.DocActionsDoneSelf, actions.DocActionsMeanProcessingTimeSelf));

        // A step closed in 30 minutes, a step to read that is still unread past its end
        var process = new RatProcess { Uid = Guid.NewGuid(), DateAdd = _now.AddDays(-2) };
        // The responsible-list row links the process to the responsible, and it is what the
        // created-count call below finds.
        await Add(process, new RatProcessXtResponsiblelist { Uid = Guid.NewGuid(), ProcUid = process.Uid.Value, ResponsibleUid = _responsible },
            new RatProcessStep { Uid = Guid.NewGuid(), ProcUid = process.Uid, ResponsibleUid = _responsible, BlockTypeId = 1,
                DateAdd = _now.AddDays(-2), DateClose = _now.AddDays(-2).AddMinutes(30), DateEnd = _now.AddDays(-1) },
            new RatProcessStep { Uid = Guid.NewGuid(), ProcUid = process.Uid, ResponsibleUid = _responsible, BlockTypeId = 4,
                DateAdd = _now.AddDays(-2), DateEnd = _now.AddDays(-1) });
        var steps = await Reports(r => r.GetRatificationsDisciplineReport(_responsible, _period, CancellationToken.None));
        // Of the two steps one is closed and one is open. The open one is past its DateEnd of
        // yesterday, so it counts as expired. The mean time of 30 minutes is that of the closed
        // step.
        Assert.Equal((2, 1, 1, 1, 30.0), (steps.RatProcessesTotal, steps.RatProcessesDone, steps.RatProcessesNotDone,
            steps.RatProcessesNotDoneExpired, steps.RatProcessesMeanProcessingTime));
        // A period open at both ends covers every step.
        Assert.Equal(2, (await Reports(r => r.GetRatificationsDisciplineReport(_responsible, new Period(null, null), CancellationToken.None))).RatProcessesTotal);
        // The count is 1, matching the single process added with its responsible-list row.
        Assert.Equal(1, await Reports(r => r.GetRatificationsCreatedCountAsync(_responsible, _period, CancellationToken.None)));

        // A task done late and one given to someone else
        var done = new ProTask { Uid = Guid.NewGuid(), TypeId = (int)ProTaskType.Task, DateSaved = _now,
            BaseDateBegin = _now.AddDays(-5), BaseDateEnd = _now.AddDays(-3), FactDateEnd = _now.AddDays(-2) };
        var entrusted = new ProTask { Uid = Guid.NewGuid(), TypeId = (int)ProTaskType.UrgentTask, DateSaved = _now,
            BaseDateBegin = _now.AddDays(-5), BaseDateEnd = _now.AddDays(3) };
        // The tasks are saved before their resources so that their generated Ids can be copied
        // into TaskId.
        await Add(done, entrusted);
        // Only the first resource names the responsible. The second goes to a new uid with no
        // initiator.
        await Add(new ProTaskResource { ResourceUid = _responsible, TaskId = done.Id, TaskUid = done.Uid },
            new ProTaskResource { ResourceUid = Guid.NewGuid(), InitiatorUid = null, TaskId = entrusted.Id, TaskUid = entrusted.Uid });
        var tasks = await Reports(r => r.GetTasksDisciplineReportData(_responsible, _period, CancellationToken.None));
        // Only the first task is counted, and it is done. Its FactDateEnd of -2 days falls after
        // its BaseDateEnd of -3 days, so it also counts as done late.
        Assert.Equal((1, 1, 1), (tasks.TasksTotal, tasks.TasksDone, tasks.TasksDoneExpired));
    }

    [Fact]
    public async Task Expired_reports_list_the_late_documents_actions_and_steps_of_the_responsible()
    {
        var version = await AddReadyVersion();
        // A late directive, and a late open action on control: the document is late too (views DocActionsView, Documents)
        var directive = new DocDocumentVersionAction { DocumentVersionId = version.Id, TrackTypeId = 2, ResponsibleUid = _responsible, DateSaved = _now,
            DateBegin = _now.AddDays(-4), DateEnd = _now.AddDays(-3), DateReady = _now.AddDays(-1) };
        var control = new DocDocumentVersionAction { DocumentVersionId = version.Id, ControlTypeId = 1, ResponsibleUid = _responsible, DateSaved = _now,
            DateBegin = _now.AddDays(-5), DateEnd = _now.AddDays(-1) };
        // The DocLetter takes the version's Id and Uid, and its NumberSend L-1 is what the late
        // rows below show as the document number.
        await Add(new DocLetter { Id = version.Id, Uid = version.Uid, NumberSend = "L-1" }, directive, control);

        // Both actions are late, yet one row comes back, so the first argument narrows this
        // report.
        var lateAction = Assert.Single(await Reports(r => r.GetDocActionsExpiredReport(2, _period, _responsible, CancellationToken.None)));
        Assert.Equal((version.DocumentId.Value, "L-1", _responsible), (lateAction.DocId, lateAction.DocNum, lateAction.ResponsibleUid));
        Assert.Equal(1, await Reports(r => r.GetDocExpiredCount(_responsible, _period, CancellationToken.None)));
        var lateDocument = Assert.Single(await Reports(r => r.GetDocExpired(_responsible, _period, CancellationToken.None)));
        // The document's expiry date matches the DateEnd of the control action, which is still
        // open and was due yesterday. Only the date parts are compared.
        Assert.Equal(("Report document", "L-1", control.DateEnd?.Date), (lateDocument.DocName, lateDocument.DocRegNumber, lateDocument.DateExpired?.Date));
        var lateActions = await Reports(r => r.GetDocActionsExpiredCount(_responsible, _period, CancellationToken.None));
        // Both late actions are listed here. Ordering by id makes the check independent of the
        // order the query returns.
        Assert.Equal(new[] { (directive.Id, "L-1"), (control.Id, "L-1") }, lateActions.Select(a => (a.Actionid, a.DocRegNumber)).OrderBy(a => a.Item1));

        // RatProcView and RatProcStepView are views of the process and step rows with their users' names
        var process = new RatProcess { Uid = Guid.NewGuid(), Name = "Late process", DateAdd = _now.AddDays(-4) };
        // The SecUser saved under the responsible's uid is what fills ResponsibleName in the step
        // view.
        await Add(new SecUser { Uid = _responsible, Login = $"report-{_responsible:N}", Displaytxt = "Responsible" }, process,
            new RatProcessStep { Uid = Guid.NewGuid(), ProcUid = process.Uid, ResponsibleUid = _responsible,
                DateStepReceived = _now.AddDays(-4), DateEnd = _now.AddDays(-2) });
        // The step was received four days ago, was due two days ago and has no DateClose, so it is
        // the single late step in the period.
        var lateStep = Assert.Single(await Reports(r => r.GetRatProcessStepExpired(_responsible, _period, CancellationToken.None)));
        Assert.Equal(("Late process", "Responsible"), (lateStep.RatProcessName, lateStep.ResponsibleName));
    }
}
