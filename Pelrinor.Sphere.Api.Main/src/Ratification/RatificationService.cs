/*
 * Exposes approval workflows to callers and forwards almost every call unchanged to
 * RatificationRepository. Only process and step creation and updates add work of their own: after
 * a successful save they call NotifyNextSteps for the affected process. The user's lists build
 * step predicates as expression trees and pass them to GetProcessesOfSteps with an archive filter
 * and a limit. The rights checks load a step or process and compare its responsible or author
 * fields with the users returned by SubstitutionsService for the Ratification type. The admonition
 * and comment methods pick receivers and send through
 * NotificationsService.ProcessMessageNotification.
 */
using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Notifications;
using Pelrinor.Sphere.Api.Main.Services.Ratification.Repository;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.Extensions.DependencyInjection;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification;

/// <summary>
/// Процессы согласования: шаблоны, процессы, шаги, замечания, списки пользователя и проверки его прав.
/// Each member hands on to RatificationRepository; a step whose turn comes is stamped received and
/// its responsible notified, admonitions and comments are notified through NotificationsService.
/// A step is current when it is received and neither closed nor continued; the user acts on it
/// when he, or one he substitutes in ratifications, is its responsible or in its responsible list.
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class RatificationService
{
    /// <summary>
    /// Every read and write goes through this repository. Step-queue notifications also go through
    /// it, via NotifyNextSteps.
    /// </summary>
    private readonly RatificationRepository _repository;
    /// <summary>
    /// Used only by Substituted, which queries it again on every call, so substitutions are never
    /// cached inside this service.
    /// </summary>
    private readonly SubstitutionsService _substitutionsService;
    /// <summary>
    /// Sends the admonition and comment messages; step notifications never pass through here.
    /// </summary>
    private readonly NotificationsService _notificationsService;

    /// <summary>
    /// The service is registered as scoped through SphereService, so one instance and its three
    /// dependencies live for one scope.
    /// </summary>
    public RatificationService(RatificationRepository repository, SubstitutionsService substitutionsService,
        NotificationsService notificationsService)
    {
        _repository = repository;
        _substitutionsService = substitutionsService;
        _notificationsService = notificationsService;
    }

    #region Templates

    public Task<IEnumerable<RatProcessTemplate>> GetRatProcessTemplatesAll(CancellationToken ct)
        => _repository.GetRatProcessTemplate(ct);

    public Task<RatProcessTemplate> CreateRatProcessTemplate(RatProcessTemplate templ, CancellationToken ct)
        => _repository.CreateProcessTemplate(templ, ct);

    public Task<RatProcessTemplate> CopyRatProcessTemplate(Guid uid, CancellationToken ct)
        => _repository.CopyRatProcessTemplate(uid, ct);

    public Task<RatProcessTemplate> UpdateRatProcessTemplate(RatProcessTemplate templ, CancellationToken ct)
        => _repository.UpdateTemplate(templ, ct);

    /// <summary>
    /// Deletion takes the numeric id while copy and parent assignment take Guid uids; the bool?
    /// result is returned as the repository gives it.
    /// </summary>
    public Task<bool?> DeleteRatProcessTemplate(int id, CancellationToken ct)
        => _repository.DeleteTemplate(id, ct);

    /// <summary>
    /// Links a template to a parent template by uid; the argument order matches the repository
    /// call.
    /// </summary>
    public Task<bool?> SetRatProcessTemplateParent(Guid templUid, Guid parentUid, CancellationToken ct)
        => _repository.SetParentUid(templUid, parentUid, ct);

    #endregion

    #region Processes

    /// <summary>
    /// The uid and id overloads return the same view type and differ only in the key they look up.
    /// </summary>
    public Task<RatProcView> GetRatProcess(Guid uid, CancellationToken ct) => _repository.Get(uid, ct);

    public Task<RatProcView> GetRatProcess(int id, CancellationToken ct) => _repository.Get(id, ct);

    public Task<IEnumerable<RatProcView>> GetRatProcesses(CancellationToken ct) => _repository.GetRatProcList(ct);

    /// <summary>
    /// This and the count below form a pair for paged lists. Pass the same LazyLoadArgs to both so
    /// the count describes the same filter. The repository takes the token before the args.
    /// </summary>
    public Task<IEnumerable<RatProcView>> GetRatProcessesLazy(LazyLoadArgs args, CancellationToken ct)
        => _repository.GetRatProcCop(ct, args);

    public Task<int?> GetRatProcessesLazyCount(LazyLoadArgs args, CancellationToken ct)
        => _repository.GetRatProcCopCount(ct, args);

    public Task<int?> GetRatProcessesCount(CancellationToken ct) => _repository.GetRatProcessesCountAsync(ct);

    /// <summary>
    /// searchLimit is handed on unchanged, so any capping of the result happens in the repository.
    /// </summary>
    public Task<IEnumerable<RatProcView>> GetRatProcessesByName(string name, int searchLimit, CancellationToken ct)
        => _repository.GetRatProcListByName(name, searchLimit, ct);

    public Task<IEnumerable<RatProcView>> GetRatProcessesByObj(Guid objUid, CancellationToken ct)
        => _repository.GetRatificationProcessesAsync(objUid, ct);

    public Task<IEnumerable<RatProcessDeadlockReport>> GetRatProcessesDeadlock(CancellationToken ct)
        => _repository.GetRatProcessDeadlockReportsAsync(ct);

    /// <summary>
    /// Создать процесс для документа; шагам, до которых дошла очередь, уходят уведомления
    /// </summary>
    public async Task<RatProcView> CreateRatProcess(RatProcView process, CancellationToken ct)
    {
        // The process is saved first, and only the saved result can trigger notifications.
        var result = await _repository.CreateProcess(process, ct);
        // A null result or a result without Uid skips NotifyNextSteps and is returned to the
        // caller as is, without an exception.
        if (result?.Uid != null)
            await _repository.NotifyNextSteps(result.Uid.Value, ct);
        return result;
    }

    /// <summary>
    /// Изменить процесс: закрывая его, пользователь записывается закрывшим; в открытом процессе
    /// очередь переходит к следующим шагам
    /// </summary>
    public async Task<RatProcView> UpdateRatProcess(RatProcView process, SecUser user, CancellationToken ct, bool isAdminEdit)
    {
        // The closer is stamped only when the process is being closed and no closer is recorded
        // yet. Re-saving an already closed process therefore keeps the original closer. The
        // passed-in object itself is changed before it is saved.
        if (process.IsArchive == (int)ProcessArchiveTypeEnum.Closed && process.UserCloseUid == null)
        {
            process.UserCloseUid = user.Uid;
            process.UserCloseDisplaytxt = user.Displaytxt;
            // ??= keeps a close date the caller already set; otherwise the local time is used, not
            // UTC.
            process.DateClose ??= DateTime.Now;
        }

        // isAdminEdit comes before the token here, unlike in this method's own parameter list.
        var result = await _repository.UpdateRatProcess(process, isAdminEdit, ct);
        // The state checked is the saved result's, not the input's. A process that comes back
        // closed or in another archive state triggers no NotifyNextSteps.
        if (result?.Uid != null && result.IsArchive == (int)ProcessArchiveTypeEnum.Opened)
            await _repository.NotifyNextSteps(result.Uid.Value, ct);
        return result;
    }

    public Task<bool?> RemoveRatProcess(Guid procUid, CancellationToken ct) => _repository.DeleteProcess(procUid, ct);

    /// <summary>
    /// Вернуть закрытый процесс в работу
    /// </summary>
    public Task<RatProcView> RestoreRatProcess(int ratId, CancellationToken ct) => _repository.CloseProcess(ratId, ct);

    /// <summary>
    /// Перезапустить процесс новым процессом по версии документа
    /// </summary>
    public Task<RatProcView> ResetRatProcess(Guid procUid, Guid docVersUid, Guid objUid, Guid userUid, CancellationToken ct)
        => _repository.ReRunNonVetoProc(procUid, docVersUid, objUid, userUid, ct);

    /// <summary>
    /// A null state is passed through as well; the repository decides what it means.
    /// </summary>
    public Task<bool?> SetDocRatState(Guid docUid, int? state, CancellationToken ct)
        => _repository.SetDocumentState(docUid, state, ct);

    /// <summary>
    /// Returns the earliest add date among processes of the given object, or null as the repository
    /// reports it.
    /// </summary>
    public Task<DateTime?> GetRatProcessFirstDate(Guid ratObjUid, CancellationToken ct)
        => _repository.GetMinDateAddByRatObjUid(ratObjUid, ct);

    /// <summary>
    /// The repository expects parentUid before procUid, the reverse of this method's order.
    /// </summary>
    public Task<RatProcessObject> GetRatProcessObject(Guid procUid, Guid? parentUid, CancellationToken ct)
        => _repository.GetRatProcessObjectForProcess(parentUid, procUid, ct);

    public Task<IEnumerable<RatProcessObject>> GetRatificationObjectsByObj(Guid objUid, CancellationToken ct)
        => _repository.GetObjects(objUid, ct);

    public Task<IEnumerable<RatProcessObject>> GetRatificationObjectsByProc(Guid procUid, CancellationToken ct)
        => _repository.GetObjectsForRat(procUid, ct);

    #endregion

    #region Steps

    public Task<IEnumerable<RatProcStepView>> GetRatProcessSteps(Guid processUid, CancellationToken ct)
        => _repository.GetRatProcSteps(processUid, ct);

    public Task<RatProcStepView> GetRatProcessStep(Guid stepUid, CancellationToken ct)
        => _repository.GetRatProcStepView(stepUid, ct);

    public Task<RatProcStepView> GetRatProcessStep(int id, CancellationToken ct) => _repository.GetRatProcStepView(id, ct);

    /// <summary>
    /// Изменить шаг с его списком ответственных (взять в работу, согласовать, вернуть на доработку);
    /// закрытый шаг передаёт очередь следующим
    /// </summary>
    public async Task<RatProcStepView> UpdateRatProcessStep(RatProcStepView step, CancellationToken ct)
    {
        // NotifyNextSteps runs after any successful save of a step that has a ProcUid, not only
        // after closing. The repository decides which steps' turn has come.
        var result = await _repository.Set(step, ct);
        if (result?.ProcUid != null)
            await _repository.NotifyNextSteps(result.ProcUid.Value, ct);
        return result;
    }

    public async Task<RatProcStepView> AddRatProcessStep(RatProcStepView step, CancellationToken ct)
    {
        // Adding one step also re-checks the queue of its process right away.
        var result = await _repository.AddRatProcStepAsync(step, ct);
        if (result?.ProcUid != null)
            await _repository.NotifyNextSteps(result.ProcUid.Value, ct);
        return result;
    }

    /// <summary>
    /// Steps are added one at a time in array order. The first null result returns null at once;
    /// steps already added stay, and no notifications are sent for them.
    /// </summary>
    public async Task<bool?> AddRatProcessSteps(RatProcStepView[] steps, CancellationToken ct)
    {
        foreach (var step in steps)
        {
            if (await _repository.AddRatProcStepAsync(step, ct) == null)
                return null;
        }

        // Notification runs only after every step is in, once per distinct process. Example: steps
        // for processes A, A and B give two NotifyNextSteps calls. Steps without ProcUid are
        // skipped. An empty array makes no calls and returns true.
        foreach (var procUid in steps.Where(x => x.ProcUid != null).Select(x => x.ProcUid.Value).Distinct())
            await _repository.NotifyNextSteps(procUid, ct);
        return true;
    }

    public Task<bool?> RemoveRatProcessStep(Guid stepUid, CancellationToken ct) => _repository.DeleteProcessStep(stepUid, ct);

    /// <summary>
    /// Продолжить шаг, возвращённый на доработку, новым шагом с новым названием
    /// </summary>
    public Task<bool?> ContinueRatProcessStepWithNewName(RatProcStepView newStepData, CancellationToken ct)
        => _repository.ContinueStep(newStepData, ct);

    /// <summary>
    /// Продолжить процесс после доработки: каждый возвращённый и не продолженный шаг продолжается
    /// новым шагом под своим названием, решения согласованных шагов остаются
    /// </summary>
    public async Task<bool?> ContinueRatProcessWithResolutions(Guid procUid, CancellationToken ct)
    {
        // A null step list gives null, which callers can tell apart from false.
        var steps = await _repository.GetRatProcSteps(procUid, ct);
        if (steps == null)
            return null;

        // Each step is continued with its own data, so the new step keeps its name. The first
        // failure returns null and leaves earlier continuations in place. When no step matches,
        // the result is still true.
        foreach (var step in steps.Where(x => x.StateId == (int)ProcessStepStateEnum.ForRevision && x.Iscontinued != true))
        {
            if (await _repository.ContinueStep(step, ct) == null)
                return null;
        }

        return true;
    }

    /// <summary>
    /// Шаги процесса в порядке их очереди
    /// </summary>
    public async Task<IEnumerable<RatProcStepView>> GetOrderedSteps(Guid userUid, Guid procUid, CancellationToken ct)
        => (await _repository.GetRatProcSteps(procUid, ct))?.OrderBy(x => x.OrderFlow).ThenBy(x => x.DateAdd).ToArray();

    /// <summary>
    /// Текущие шаги процесса, по которым пользователь принимает решение
    /// </summary>
    public async Task<IEnumerable<RatProcStepView>> GetStepsForActionsForMeCurrent(Guid userUid, Guid procUid, CancellationToken ct)
    {
        // A null list gives null, unlike an empty list, which yields an empty result.
        var steps = await _repository.GetRatProcSteps(procUid, ct);
        if (steps == null)
            return null;

        // The user is matched against the array returned for the Ratification substitution type,
        // fetched once for the whole filter.
        var users = await Substituted(userUid, ct);
        // Example: a step with DateStepReceived set, DateClose null and Iscontinued null is
        // current. The same step with Iscontinued true is dropped even if the user is its
        // responsible.
        return steps.Where(x => IsCurrent(x) && IsResponsible(users, x)).ToArray();
    }

    /// <summary>
    /// Открытые шаги процесса, по которым пользователь принимает решение, с их подшагами
    /// </summary>
    public async Task<IEnumerable<RatProcStepView>> GetStepsForActionsForMeWithChilds(Guid userUid, Guid procUid, CancellationToken ct)
    {
        // A null list gives null before any substitution lookup is made.
        var steps = await _repository.GetRatProcSteps(procUid, ct);
        if (steps == null)
            return null;

        var users = await Substituted(userUid, ct);
        // IsOpen is used here, not IsCurrent, so the user's steps that have not been received yet
        // are included too. Their Uids go into a set for the lookups below.
        var mine = steps.Where(x => IsOpen(x) && IsResponsible(users, x)).Select(x => x.Uid).ToHashSet();
        // Because && binds tighter than ||, a step qualifies by its own Uid or by a non-null
        // parent in the set. Only direct children are added, whatever their own state: if A is the
        // user's, B is a child of A and C is a child of B, then A and B are returned, and C only
        // if it qualifies itself.
        return steps.Where(x => mine.Contains(x.Uid) || x.ParentStepUid != null && mine.Contains(x.ParentStepUid)).ToArray();
    }

    #endregion

    #region Admonitions

    public Task<IEnumerable<RatProcessAdmonition>> GetRatProcessAdmonitions(Guid procUid, CancellationToken ct)
        => _repository.GetAdmonitions(procUid, ct);

    /// <summary>
    /// Add and save below are plain passthroughs; sending notifications about them is left to the
    /// Notify methods, which callers invoke separately.
    /// </summary>
    public Task<RatProcessAdmonition> AddRatProcessAdmonition(RatProcessAdmonition data, CancellationToken ct)
        => _repository.AddAdmonition(data, ct);

    public Task<RatProcessAdmonition> SaveRatProcessAdmonition(RatProcessAdmonition data, CancellationToken ct)
        => _repository.UpdateAdmonition(data, ct);

    /// <summary>
    /// Уведомить автора процесса о новом замечании
    /// </summary>
    public Task<bool> NotifyRatProcessAdmonitionAdd(Guid procUid, string procName, RatProcessAdmonition data, CancellationToken ct)
        => NotifyAuthor(procUid, data.AdmonitionAuthorUid, "Новое замечание",
            $"Процесс «{procName}»: замечание «{data.AdmonitionText}»", ct);

    /// <summary>
    /// Уведомить автора процесса об изменении замечания
    /// </summary>
    public Task<bool> NotifyAuthorRatProcessAdmonitionUpdate(Guid procUid, string procName, RatProcessAdmonition data, CancellationToken ct)
        => NotifyAuthor(procUid, data.AdmonitionResolverUid ?? data.AdmonitionAuthorUid, "Замечание изменено",
            $"Процесс «{procName}»: замечание «{data.AdmonitionText}» изменено", ct);

    /// <summary>
    /// Уведомить ответственного, оставившего замечание, об изменении замечания автором процесса
    /// </summary>
    public async Task<bool> NotifyRespRatProcessAdmonitionUpdate(Guid procUid, string procName, RatProcessAdmonition data, CancellationToken ct)
    {
        // Without an admonition author there is no receiver, so false is returned and nothing is
        // sent.
        if (data.AdmonitionAuthorUid == null)
            return false;

        // The receiver is the admonition's author. The sender is the resolver, or Guid.Empty when
        // no resolver is set.
        return await _notificationsService.ProcessMessageNotification(data.AdmonitionResolverUid ?? Guid.Empty, data.AdmonitionAuthorUid.Value,
            procUid, "Замечание изменено", $"Процесс «{procName}»: замечание «{data.AdmonitionText}» изменено", ct);
    }

    /// <summary>
    /// Уведомить автора и ответственных процесса о новом комментарии
    /// </summary>
    public async Task<bool> NotifyRatProcessCommentAdd(RatProcView proc, string authorName, CancellationToken ct)
    {
        // Receivers are the responsibles whose IsNotify is not false (null counts as notify), plus
        // the process author, with nulls dropped and duplicates removed. A null list counts as
        // empty. Example: u1 (IsNotify null), u2 (false) and u1 again, with author u3, gives u1
        // and u3.
        var receivers = (proc.RatProcessXtResponsiblelist ?? new List<RatProcessXtResponsiblelistView>())
            .Where(x => x.IsNotify != false)
            .Select(x => x.ResponsibleUid)
            .Append(proc.AuthorUid)
            .Where(x => x != null)
            .Distinct();

        // Starts at true, so an empty receiver list returns true.
        var sent = true;
        foreach (var receiver in receivers)
        {
            // The awaited send on the right side always runs, so one failed send makes the result
            // false but does not stop the remaining ones. receiver.Value is non-null because nulls
            // were filtered above.
            sent &= await _notificationsService.ProcessMessageNotification(Guid.Empty, receiver.Value, proc.Uid, "Новый комментарий",
                $"Процесс «{proc.Name}»: комментарий от {authorName}", ct);
        }

        return sent;
    }

    /// <summary>
    /// Loads the process again by uid just to find its author, and returns false when the process
    /// or its author is missing. The add notification passes the admonition author as sender; the
    /// update notification passes the resolver, falling back to the author. A null sender becomes
    /// Guid.Empty.
    /// </summary>
    private async Task<bool> NotifyAuthor(Guid procUid, Guid? senderUid, string subject, string body, CancellationToken ct)
    {
        // The result depends on the repository's current data, not on any view the caller holds.
        var proc = await _repository.Get(procUid, ct);
        if (proc?.AuthorUid == null)
            return false;

        return await _notificationsService.ProcessMessageNotification(senderUid ?? Guid.Empty, proc.AuthorUid.Value, procUid,
            subject, body, ct);
    }

    #endregion

    #region Lists of the user

    /// <summary>
    /// Процессы, в которых пользователь - ответственный по шагу; открытые
    /// </summary>
    public Task<IEnumerable<RatProcView>> GetRatProcessesMyCommon(Guid userUid, int searchLimit, CancellationToken ct)
        => _repository.GetProcessesOfSteps(userUid, s => true, (int)ProcessArchiveTypeEnum.Opened, searchLimit, ct);

    /// <summary>
    /// Поступившие и ещё не прочитанные шаги
    /// </summary>
    public Task<IEnumerable<RatProcView>> GetRatProcessesMyNew(Guid userUid, int searchLimit, CancellationToken ct)
        => _repository.GetProcessesOfSteps(userUid,
            s => s.DateStepReceived != null && s.DateClose == null && s.Iscontinued != true && s.DateRead == null,
            (int)ProcessArchiveTypeEnum.Opened, searchLimit, ct);

    /// <summary>
    /// Текущие шаги
    /// </summary>
    public Task<IEnumerable<RatProcView>> GetRatProcessesMyCurrent(Guid userUid, int searchLimit, CancellationToken ct)
        => _repository.GetProcessesOfSteps(userUid,
            s => s.DateStepReceived != null && s.DateClose == null && s.Iscontinued != true,
            (int)ProcessArchiveTypeEnum.Opened, searchLimit, ct);

    /// <summary>
    /// Текущие шаги, взятые в работу
    /// </summary>
    public Task<IEnumerable<RatProcView>> GetRatProcessesMyInWork(Guid userUid, int searchLimit, CancellationToken ct)
        => _repository.GetProcessesOfSteps(userUid,
            s => s.DateStepReceived != null && s.DateClose == null && s.Iscontinued != true && s.ActualUserHandledUid != null,
            (int)ProcessArchiveTypeEnum.Opened, searchLimit, ct);

    /// <summary>
    /// Текущие шаги, которые никто не взял в работу
    /// </summary>
    public Task<IEnumerable<RatProcView>> GetRatProcessesMyUnassigned(Guid userUid, CancellationToken ct, int searchLimit)
        => _repository.GetProcessesOfSteps(userUid,
            s => s.DateStepReceived != null && s.DateClose == null && s.Iscontinued != true && s.ActualUserHandledUid == null,
            (int)ProcessArchiveTypeEnum.Opened, searchLimit, ct);

    /// <summary>
    /// Текущие шаги с истёкшим сроком
    /// </summary>
    public Task<IEnumerable<RatProcView>> GetRatProcessesMyExp(Guid userUid, int searchLimit, CancellationToken ct)
        => _repository.GetProcessesOfSteps(userUid,
            s => s.DateStepReceived != null && s.DateClose == null && s.Iscontinued != true && s.DateEnd < DateTime.Now,
            (int)ProcessArchiveTypeEnum.Opened, searchLimit, ct);

    /// <summary>
    /// Шаги, возвращённые на доработку и ещё не продолженные
    /// </summary>
    public Task<IEnumerable<RatProcView>> GetRatProcessesMyOnRevision(Guid userUid, int searchLimit, CancellationToken ct)
        => _repository.GetProcessesOfSteps(userUid,
            s => s.StateId == (int)ProcessStepStateEnum.ForRevision && s.Iscontinued != true,
            (int)ProcessArchiveTypeEnum.Opened, searchLimit, ct);

    /// <summary>
    /// Отменённые процессы
    /// </summary>
    public Task<IEnumerable<RatProcView>> GetRatProcessesMyCanceled(Guid userUid, int searchLimit, CancellationToken ct)
        => _repository.GetProcessesOfSteps(userUid, s => s.ProcU.StateId == (int)ProcessStateEnum.Canceled, null, searchLimit, ct);

    /// <summary>
    /// Успешно завершённые процессы
    /// </summary>
    public Task<IEnumerable<RatProcView>> GetRatProcessesMyReady(Guid userUid, int searchLimit, CancellationToken ct)
        => _repository.GetProcessesOfSteps(userUid, s => s.ProcU.StateId == (int)ProcessStateEnum.Completed, null, searchLimit, ct);

    /// <summary>
    /// Шаги, согласованные за период; isArchive 2 - открытые и закрытые процессы
    /// </summary>
    public Task<IEnumerable<RatProcView>> GetRatProcessesMyAccepted(Guid userUid, Period period, int isArchive, int searchLimit, CancellationToken ct)
    {
        // Period bounds are turned into local DateTime values and captured as plain locals for the
        // expression. A null bound leaves that side open, and both bounds are inclusive. When a
        // bound is given, a step without DateClose fails that comparison and is left out.
        var from = period.Start?.LocalDateTime;
        var to = period.End?.LocalDateTime;
        // Unlike the open-only lists above, the archive state comes from the caller through
        // ArchiveFilter.
        return _repository.GetProcessesOfSteps(userUid,
            s => (s.StateId == (int)ProcessStepStateEnum.Agreed || s.StateId == (int)ProcessStepStateEnum.AgreedWithComment)
                 && (from == null || s.DateClose >= from) && (to == null || s.DateClose <= to),
            ArchiveFilter(isArchive), searchLimit, ct);
    }

    /// <summary>
    /// The lazy pair shares the static Accepted predicate and has no period filter; give the page
    /// and the count the same args.
    /// </summary>
    public Task<IEnumerable<RatProcView>> GetRatProcessesMyAcceptedLazy(Guid userUid, LazyLoadArgs args, CancellationToken ct)
        => _repository.GetProcessesOfStepsLazy(userUid, Accepted, args, ct);

    public Task<int?> GetRatProcessesMyAcceptedCount(Guid userUid, LazyLoadArgs args, CancellationToken ct)
        => _repository.GetProcessesOfStepsCount(userUid, Accepted, args, ct);

    /// <summary>
    /// Согласованные основные шаги, без подшагов
    /// </summary>
    public Task<IEnumerable<RatProcView>> GetRatProcessesMyAcceptedNoSubstep(Guid userUid, int searchLimit, CancellationToken ct)
        => _repository.GetProcessesOfSteps(userUid,
            s => (s.StateId == (int)ProcessStepStateEnum.Agreed || s.StateId == (int)ProcessStepStateEnum.AgreedWithComment)
                 && s.ParentStepUid == null,
            null, searchLimit, ct);

    /// <summary>
    /// Шаги в состояниях stepState процессов в состояниях procState (наборы флагов)
    /// </summary>
    [Obsolete]
    public Task<IEnumerable<RatProcView>> GetRatProcessesMy(Guid userUid, int procState, int stepState, int isArchive, int searchLimit,
        CancellationToken ct)
    {
        // procState and stepState are expanded by EnumExt.GetEnumList into enum values. The arrays
        // let Contains be used inside the expression.
        var procStates = EnumExt.GetEnumList<ProcessStateEnum>(procState).ToArray();
        var stepStates = EnumExt.GetEnumList<ProcessStepStateEnum>(stepState).ToArray();
        // A step with null StateId, or whose process has null StateId, never matches.
        return _repository.GetProcessesOfSteps(userUid,
            s => s.StateId != null && stepStates.Contains(s.StateId.Value) && s.ProcU.StateId != null && procStates.Contains(s.ProcU.StateId.Value),
            ArchiveFilter(isArchive), searchLimit, ct);
    }

    /// <summary>
    /// Закрытые процессы пользователя: автор или ответственный
    /// </summary>
    public Task<IEnumerable<RatProcView>> GetRatProcessesMyClosed(Guid userUid, int searchLimit, CancellationToken ct)
        => _repository.GetArchive(userUid, new LazyLoadArgs { Count = searchLimit }, ct);

    /// <summary>
    /// Closed processes are read through GetArchive, the same call GetRatProcessesMyClosed makes
    /// with only Count set.
    /// </summary>
    public Task<IEnumerable<RatProcView>> GetClosedRatProcessesLazy(Guid userUid, LazyLoadArgs args, CancellationToken ct)
        => _repository.GetArchive(userUid, args, ct);

    /// <summary>
    /// The count takes no LazyLoadArgs, so it does not follow any filter the paged call gets.
    /// </summary>
    public Task<int?> GetClosedRatProcessesCount(Guid userUid, CancellationToken ct) => _repository.GetClousedCountRat(userUid, ct);

    /// <summary>
    /// The repository takes the token before searchLimit.
    /// </summary>
    public Task<IEnumerable<RatProcView>> GetRatProcessesRespUser(Guid userUid, int searchLimit, CancellationToken ct)
        => _repository.GetProcessWithTasks(userUid, ct, searchLimit);

    /// <summary>
    /// procState is forwarded raw; the non-obsolete From-me lists below fix it to specific states.
    /// </summary>
    [Obsolete]
    public Task<IEnumerable<RatProcView>> GetRatProcessesFromUser(Guid userUid, int procState, int searchLimit, CancellationToken ct)
        => _repository.GetMyRatificationAsync(userUid, procState, searchLimit, ct);

    /// <summary>
    /// ProcessStateEnum.All asks for the user's processes in every state.
    /// </summary>
    public Task<IEnumerable<RatProcView>> GetRatProcessesFromMeCommon(Guid userUid, int searchLimit, CancellationToken ct)
        => _repository.GetMyRatificationAsync(userUid, (int)ProcessStateEnum.All, searchLimit, ct);

    /// <summary>
    /// New and InProgress are combined with | into one int, so this call takes several states as
    /// flags.
    /// </summary>
    public Task<IEnumerable<RatProcView>> GetRatProcessesFromMeInProgress(Guid userUid, int searchLimit, CancellationToken ct)
        => _repository.GetCurrentProcessesList(userUid, ct, (int)(ProcessStateEnum.New | ProcessStateEnum.InProgress), searchLimit);

    public Task<IEnumerable<RatProcView>> GetRatProcessesFromMeAccepted(Guid userUid, int searchLimit, CancellationToken ct)
        => _repository.GetMyRatificationAsync(userUid, (int)ProcessStateEnum.Completed, searchLimit, ct);

    public Task<IEnumerable<RatProcView>> GetRatProcessesFromMeRejected(Guid userUid, int searchLimit, CancellationToken ct)
        => _repository.GetMyRatificationAsync(userUid, (int)ProcessStateEnum.Rejected, searchLimit, ct);

    /// <summary>
    /// Процессы пользователя, шаг которых возвращён на доработку
    /// </summary>
    public Task<IEnumerable<RatProcView>> GetRatProcessesFromMeReturned(Guid userUid, int searchLimit, CancellationToken ct)
        => _repository.GetRatProc(userUid, ct, searchLimit);

    /// <summary>
    /// The two favorite lists differ only in the FavoriteTypeEnum value sent to
    /// GetFavoriteProcesses.
    /// </summary>
    public Task<IEnumerable<RatProcView>> GetRatProcessesFavoriteMy(Guid userUid, int searchLimit, CancellationToken ct)
        => _repository.GetFavoriteProcesses(userUid, (int)FavoriteTypeEnum.RatificationsForMe, searchLimit, ct);

    public Task<IEnumerable<RatProcView>> GetRatProcessesFavoriteFromMe(Guid userUid, int searchLimit, CancellationToken ct)
        => _repository.GetFavoriteProcesses(userUid, (int)FavoriteTypeEnum.RatificationsFromMe, searchLimit, ct);

    /// <summary>
    /// The three admonition lists differ only in the two flags: (true, true) here, (true, false)
    /// for My and (false, true) for FromMe. The repository gives them their meaning.
    /// </summary>
    public Task<IEnumerable<RatProcView>> GetRatProcessesWithAdmonitionsAll(Guid userUid, int searchLimit, CancellationToken ct)
        => _repository.GetProcessesWithAdmonitions(userUid, true, true, searchLimit, ct);

    public Task<IEnumerable<RatProcView>> GetRatProcessesWithAdmonitionsMy(Guid userUid, int searchLimit, CancellationToken ct)
        => _repository.GetProcessesWithAdmonitions(userUid, true, false, searchLimit, ct);

    public Task<IEnumerable<RatProcView>> GetRatProcessesWithAdmonitionsFromMe(Guid userUid, int searchLimit, CancellationToken ct)
        => _repository.GetProcessesWithAdmonitions(userUid, false, true, searchLimit, ct);

    /// <summary>
    /// An expression tree, not a delegate, like the inline predicates above. It matches Agreed or
    /// AgreedWithComment steps and is shared by the lazy accepted page and count.
    /// </summary>
    private static readonly Expression<Func<RatProcessStep, bool>> Accepted =
        s => s.StateId == (int)ProcessStepStateEnum.Agreed || s.StateId == (int)ProcessStepStateEnum.AgreedWithComment;

    /// <summary>
    /// ALL becomes null, so the archive state is not filtered. Any other value is passed as is:
    /// Opened stays Opened.
    /// </summary>
    private static int? ArchiveFilter(int isArchive) => isArchive == (int)ProcessArchiveTypeEnum.ALL ? null : isArchive;

    #endregion

    #region Rights

    /// <summary>
    /// Пользователь может принять решение по текущему шагу, если он его ответственный и шаг не взят
    /// в работу другим; решение (commandName) любое
    /// </summary>
    public async Task<bool?> CanRatificateCommon(Guid userUid, Guid stepUid, string commandName, CancellationToken ct)
    {
        // A missing step gives null, so callers can tell "not found" from "not allowed".
        var step = await _repository.GetRatProcStepView(stepUid, ct);
        if (step == null)
            return null;

        // One substitution lookup serves both the responsible check and the taken-in-work check.
        var users = await Substituted(userUid, ct);
        // A step taken in work is still open to the user who took it, or to whoever substitutes
        // for that user. Example: the step is held by X; a caller whose set holds X passes, and
        // any other caller is denied.
        return IsCurrent(step) && IsResponsible(users, step)
               && (step.ActualUserHandledUid == null || users.Contains(step.ActualUserHandledUid.Value));
    }

    /// <summary>
    /// Решение вне очереди: шаг открыт, пользователь - его ответственный
    /// </summary>
    public async Task<bool?> CanRatificateNoOrder(Guid userUid, Guid stepUid, CancellationToken ct)
    {
        // Null for a missing step, as in the other checks.
        var step = await _repository.GetRatProcStepView(stepUid, ct);
        if (step == null)
            return null;

        // IsOpen lets steps that have not been received yet pass. The && short-circuits, so the
        // substitution lookup runs only for an open step.
        return IsOpen(step) && IsResponsible(await Substituted(userUid, ct), step);
    }

    /// <summary>
    /// Взять в работу: шаг текущий, никем не взят, пользователь - его ответственный
    /// </summary>
    public async Task<bool?> CanTakeInWork(Guid userUid, Guid stepUid, CancellationToken ct)
    {
        // Null for a missing step, before any substitution lookup.
        var step = await _repository.GetRatProcStepView(stepUid, ct);
        if (step == null)
            return null;

        // The substitution lookup runs last and only when the step is current and nobody has taken
        // it.
        return IsCurrent(step) && step.ActualUserHandledUid == null && IsResponsible(await Substituted(userUid, ct), step);
    }

    /// <summary>
    /// Вернуть на доработку можно текущий шаг, кроме последнего
    /// </summary>
    public async Task<bool?> CanRejectRedo(Guid stepUid, CancellationToken ct)
    {
        // No user is checked here; any caller gets the same answer for a step.
        var step = await _repository.GetRatProcStepView(stepUid, ct);
        if (step == null)
            return null;

        // IsLastStep null counts as not last, so such a step may be returned.
        return IsCurrent(step) && step.IsLastStep != true;
    }

    /// <summary>
    /// Закрыть процесс может его автор, пока процесс открыт
    /// </summary>
    public async Task<bool?> CanEditCloseProcess(Guid userUid, Guid procUid, CancellationToken ct)
    {
        // A missing process gives null.
        var proc = await _repository.Get(procUid, ct);
        if (proc == null)
            return null;

        // IsAuthor, and so its substitution lookup, is awaited only for an open process.
        return proc.IsArchive == (int)ProcessArchiveTypeEnum.Opened && await IsAuthor(userUid, proc, ct);
    }

    /// <summary>
    /// Продолжить процесс после доработки может его автор, когда шаг возвращён и не продолжен
    /// </summary>
    public async Task<bool?> CanEditRestartProcess(Guid userUid, Guid procUid, CancellationToken ct)
    {
        // Both loads run before the null check; if either is missing the result is null.
        var proc = await _repository.Get(procUid, ct);
        var steps = await _repository.GetRatProcSteps(procUid, ct);
        if (proc == null || steps == null)
            return null;

        // Uses the same filter as ContinueRatProcessWithResolutions. Any short-circuits the && so
        // authorship is checked only when such a step exists.
        return steps.Any(x => x.StateId == (int)ProcessStepStateEnum.ForRevision && x.Iscontinued != true)
               && await IsAuthor(userUid, proc, ct);
    }

    /// <summary>
    /// Перезапустить процесс может его автор, если никто по нему не отказал
    /// </summary>
    public async Task<bool?> CanResetProcess(Guid userUid, Guid procUid, CancellationToken ct)
    {
        // Both process and steps must load, or the result is null.
        var proc = await _repository.Get(procUid, ct);
        var steps = await _repository.GetRatProcSteps(procUid, ct);
        if (proc == null || steps == null)
            return null;

        // All is true for an empty step list, so a process without steps passes the first part.
        // One Denied step blocks the reset whoever asks.
        return steps.All(x => x.StateId != (int)ProcessStepStateEnum.Denied) && await IsAuthor(userUid, proc, ct);
    }

    /// <summary>
    /// Materialised to an array so the Contains checks in the helpers reuse one result. Each call
    /// hits SubstitutionsService again.
    /// </summary>
    private async Task<Guid[]> Substituted(Guid userUid, CancellationToken ct)
        => (await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Ratification, ct)).ToArray();

    /// <summary>
    /// A process without author returns false before any lookup. Otherwise the author must be in
    /// the caller's substitution set.
    /// </summary>
    private async Task<bool> IsAuthor(Guid userUid, RatProcView proc, CancellationToken ct)
        => proc.AuthorUid != null && (await Substituted(userUid, ct)).Contains(proc.AuthorUid.Value);

    /// <summary>
    /// Precedence makes this (main responsible in set) || (any list entry in set). Entries with
    /// null ResponsibleUid never match.
    /// </summary>
    private static bool IsResponsible(Guid[] users, RatProcStepView step)
        => step.ResponsibleUid != null && users.Contains(step.ResponsibleUid.Value)
           || step.StepResponsibleList.Any(x => x.ResponsibleUid != null && users.Contains(x.ResponsibleUid.Value));

    /// <summary>
    /// A null Iscontinued counts as not continued; only an explicit true closes the step off.
    /// </summary>
    private static bool IsOpen(RatProcStepView step) => step.DateClose == null && step.Iscontinued != true;

    /// <summary>
    /// Current adds the received stamp to open: an open step whose turn has not come, with
    /// DateStepReceived null, is not current.
    /// </summary>
    private static bool IsCurrent(RatProcStepView step) => step.DateStepReceived != null && IsOpen(step);

    #endregion
}
