/*
 * Reads and changes the tasks attached to document versions. Reads go through the untracked
 * DocVersionActionView view, and writes go to DocDocumentVersionAction, either by loading a
 * tracked entity and calling SaveChangesAsync or by a direct ExecuteUpdateAsync. After a tracked
 * save, most writers iterate GetInvalidateRollUpTasks, which starts cache invalidation for
 * roll-ups of the people linked to the task. UpdateAction then re-reads the view row and, when
 * asked and CheckPublished agrees, notifies the responsible user. The batch methods first collect
 * ids, then call a single-task method for each id and count the calls that returned true.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Pelrinor.Sphere.Api.Data.Context;
using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.Data.Models;
using System.Collections.Generic;
using Pelrinor.Sphere.Api.Main.Services.Roles;
using Pelrinor.Sphere.Api.Main.Services.Users;
using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Main.Services.RollUp;
using Pelrinor.Sphere.Api.Main.Services.Notifications;
using Pelrinor.Sphere.Api.Data.Enums;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.LazyLoad;
using Pelrinor.Sphere.Api.Main.Services.OrgUnits;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Pelrinor.Sphere.Api.Main.Services.Letters;

namespace Pelrinor.Sphere.Api.Main.Services.Actions.Repository;

[SphereService(lifetime: ServiceLifetime.Scoped)]
public partial class ActionsRepository
{
    /// <summary>
    /// The one context shared by all methods of an instance: entities loaded tracked in a method
    /// are written by that method's SaveChangesAsync.
    /// </summary>
    private readonly sphereContext _sphereContext;
    private readonly RolesService _rolesService;
    private readonly UsersService _usersService;
    private readonly RollUpService _rollUpService;
    private readonly NotificationsService _notificationsService;
    private readonly OrgUnitsService _orgUnitsService;
    private readonly SubstitutionsService _substitutionsService;
    private readonly LettersService _lettersService;
    private readonly ILogger<ActionsRepository> _logger;

    public ActionsRepository(
        sphereContext context,
        RolesService rolesService,
        UsersService usersService,
        RollUpService rollUpService,
        NotificationsService notificationsService,
        OrgUnitsService orgUnitsService,
        SubstitutionsService substitutionsService,
        LettersService lettersService,
        ILogger<ActionsRepository> logger
        )
    {
        _sphereContext = context;
        _rolesService = rolesService;
        _usersService = usersService;
        _rollUpService = rollUpService;
        _notificationsService = notificationsService;
        _orgUnitsService = orgUnitsService;
        _substitutionsService = substitutionsService;
        _lettersService = lettersService;
        _logger = logger;
    }

    /// <summary>
    /// Действия с именами участников (представление DocVersionActionView), без отслеживания
    /// </summary>
    private IQueryable<DocVersionActionView> GetDocVersionActionViews() =>
        _sphereContext.DocVersionActionView.AsNoTracking();

    public async Task<IEnumerable<DocVersionActionView>> GetActions(int docVersId, CancellationToken ct)
    {
        // Returns every task of the version in database order, or an empty list when it has none.
        var actions = await GetDocVersionActionViews()
            .Where(x => x.DocVersionId == docVersId)
            .Cast<DocVersionActionView>()
            .ToListAsync(ct);
        return actions;
    }

    public async Task<DocVersionActionView> GetAction(int actionId, CancellationToken ct)
    {
        // Yields null when no view row has this Id.
        var act = await GetDocVersionActionViews()
                .FirstOrDefaultAsync(x => (x as DocVersionActionView)!.Id == actionId, ct);
        return act;
    }

    public async Task<IEnumerable<DocVersionActionView>> GetAllMyActionsLazy(LazyLoadArgs args, Guid userUid, bool? isDone,
        bool? isRead, CancellationToken ct)
    {
        // Only open tasks, those with no DateEnd, where the user is the direct responsible;
        // substitutions are not widened here, unlike GetActionsForFilter.
        var _act = GetDocVersionActionViews()
            .Where(x => x.ResponsibleUid == userUid && x.DateEnd == null);
        // A null isDone or isRead leaves that flag unfiltered; a value keeps only matching rows.
        if (isDone != null)
        {
            _act = _act.Where(x => x.IsDone == isDone);
        }

        if (isRead != null)
        {
            _act = _act.Where(x => x.IsRead == isRead);
        }

        // Not-done rows sort first because false orders before true, and newest DateBegin comes
        // first within each group; ordering happens before HandleLazyArgs so paging cuts this
        // fixed order.
        _act = _act
                .OrderBy(x => x.IsDone)
                .ThenByDescending(x => x.DateBegin);
        _act = _act.HandleLazyArgs(args);
        
        
        var act = await _act.Cast<DocVersionActionView>()
            .ToListAsync(ct);
        return act;
    }

    public async Task<IEnumerable<DocVersionActionView>> GetNotDoneActionsForUser(Guid userUid, CancellationToken ct)
    {
        // IsReady = false narrows this list further than only not-done, and since ResponsibleUid
        // is set, tasks of users this user substitutes for are included too.
        var filter = new DocActionFilter
        {
            ResponsibleUid = userUid,
            IsDone = false,
            IsReady = false
        };
        var act = await GetActionsForFilter(filter, ct);

        return act;
    }
    
    /// <summary>
    /// Without a ResponsibleUid the filter covers every task. With one, it widens to everyone the
    /// user substitutes for, and to the user.
    /// </summary>
    public async Task<IEnumerable<DocVersionActionView>> GetActionsForFilter(DocActionFilter filter, CancellationToken ct)
    {

        // A predicate that is always true lets each optional condition be ANDed on; with every
        // filter field null the query returns all tasks.
        Expression<Func<DocVersionActionView, bool>> filterAct = x => true;
        if (filter.ResponsibleUid != null)
        {
            // The returned set is used in Contains, which EF turns into an IN list over the
            // responsible Uids.
            var withSubs = await _substitutionsService.GetSubstitutionsForUserWithSelf(filter.ResponsibleUid.Value, ct);
            filterAct = filterAct.AndAlso(x => withSubs.Contains(x.ResponsibleUid.Value));
        }
        if (filter.IsDone != null)
        {
            // filter.IsDone is captured by the expression, so it is read as a query parameter when
            // the query runs.
            filterAct = filterAct.AndAlso(x => x.IsDone == filter.IsDone);
        }
        if (filter.IsReady != null)
        {
            filterAct = filterAct.AndAlso(x => x.IsReady == filter.IsReady);
        }

        // Newest tasks first by Id.
        var res = await GetDocVersionActionViews()
            .Where(filterAct)
            .OrderByDescending(x => x.Id)
            .Cast<DocVersionActionView>()
            .ToListAsync(ct);
        return res;
    }

    public async Task<IEnumerable<DocVersionActionView>> GetActionsLazy(LazyLoadArgs args, CancellationToken ct)
    {
        // Ordering by descending Id before HandleLazyArgs keeps page boundaries stable between
        // calls.
        var act = await GetDocVersionActionViews()
            .OrderByDescending(x => x.Id)
            .HandleLazyArgs(args)
            .Cast<DocVersionActionView>()
            .ToListAsync(ct);
        return act;
    }

    /// <summary>
    /// Counts the rows the filters of args keep, not only the page.
    /// </summary>
    public async Task<int?> GetActionsCount(LazyLoadArgs args, CancellationToken ct)
    {
        var act = await GetDocVersionActionViews()
            .LazyGetCountAsync(args, ct);
        return act;
    }
    public async Task<int?> GetMyActionsCountLazy(LazyLoadArgs args, Guid userUid, bool? isDone, bool? isRead, CancellationToken ct)
    {
        // Uses the same base conditions and flag filters as GetAllMyActionsLazy so the count
        // matches that list; ordering is left out because it does not change a count.
        var _act = GetDocVersionActionViews()
            .Where(x => x.ResponsibleUid == userUid && x.DateEnd == null);
        if (isDone != null)
        {
            _act = _act.Where(x => x.IsDone == isDone);
        }

        if (isRead != null)
        {
            _act = _act.Where(x => x.IsRead == isRead);
        }

        var count = await _act
            .LazyGetCountAsync(args, ct);
        return count;
    }

    private async Task NotifyAddActionResponsible(DocVersionActionView action)
    {
        // The document version row gives the name, type, subtype and readiness used in the
        // message.
        var doc = await _sphereContext.DocDocumentVersionViewBase
                .AsNoTracking()
                .Where(x => x.VersId == action.DocVersionId.GetValueOrDefault())
                .FirstOrDefaultAsync()
            ;

        // No notification is sent for a missing version or one that is not ready.
        if (doc == null || doc.IsReady != true)
        {
            return;
        }

        // The letter row is looked up with the version id as its Id; when none matches, the
        // default priority is passed.
        var priority = await _sphereContext.DocLetter
            .AsNoTracking()
            .Where(x => x.Id == action.DocVersionId)
            .Select(x => x.LetterPriority)
            .FirstOrDefaultAsync();

        // A null initiator or responsible is passed as Guid.Empty through GetValueOrDefault.
        await _notificationsService.ActionAddNotification(action.InitiatorUid.GetValueOrDefault(), action.ResponsibleUid.GetValueOrDefault(), action, doc.Name, doc.TypeId, doc.SubtypeId, priority);
    }

    private async Task NotifyUpdateActionResponsible(DocVersionActionView action)
    {
        // Same lookups as NotifyAddActionResponsible, but run synchronously; here priority becomes
        // null when no letter row matches.
        var doc =  _sphereContext.DocDocumentVersionViewBase
                .AsNoTracking()
                .FirstOrDefault(x => x.VersId == action.DocVersionId.GetValueOrDefault());

        if (doc == null || doc.IsReady != true)
        {
            return;
        }

        var priority = _sphereContext.DocLetter
            .AsNoTracking()
            .FirstOrDefault(x => x.Id == action.DocVersionId)?.LetterPriority;

        await _notificationsService.ActionUpdateNotification(action.InitiatorUid.GetValueOrDefault(), action.ResponsibleUid.GetValueOrDefault(),
            action, doc.Name, doc.TypeId, doc.SubtypeId, priority);
    }

    /// <summary>
    /// Yields one cache-invalidation task for each roll-up linked to the initiator, responsible and
    /// author of the action, then to the document version's author and preparer. Each task starts when InvalidateUserCacheAsync is called, so callers that just
    /// iterate and discard the tasks leave the invalidations running without awaiting them.
    /// </summary>
    private async IAsyncEnumerable<Task> GetInvalidateRollUpTasks(DocDocumentVersionAction action)
    {
        // Caps the total number of invalidation tasks across all users. Example: if the initiator
        // has 300 roll-ups and the responsible 250, enumeration stops after the 500th, so the
        // author and the version's users are never reached.
        const int countUsersForTasks = 500;

        // Duplicates are not removed, so when one person is both initiator and responsible, the
        // same roll-ups are yielded twice.
        var responsibleUids = new List<Guid?>()
        {
            action.InitiatorUid,
            action.ResponsibleUid,
            action.AuthorUid
        };

        var count = 0;
        foreach (var userUid in responsibleUids)
        {
            if (userUid == null)
            {
                continue;
            }

            // Each await fetches one user's roll-up ids before any of them is yielded.
            foreach (var rollUp in await _rollUpService.GetRollUpUidsForUser(userUid.Value))
            {
                if (rollUp != null)
                {
                    yield return _rollUpService.InvalidateUserCacheAsync(rollUp.Value);
                    count++;
                }

                // The cap check runs after every item, including skipped null ids, which do not
                // raise count.
                if (count >= countUsersForTasks)
                {
                    yield break;
                }
            }
        }

        // Uses the navigation when the caller loaded it, as TransferActionToUser and
        // SetActionInitiator do with Include; otherwise it makes one more query by
        // DocumentVersionId.
        var docVers = action.DocumentVersion ?? await _sphereContext.DocDocumentVersion
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == action.DocumentVersionId);

        if (docVers?.AuthorUid != null)
        {
            foreach (var rollUpUid in await _rollUpService.GetRollUpUidsForUser(docVers.AuthorUid.Value))
            {
                yield return _rollUpService.InvalidateUserCacheAsync(rollUpUid.Value);
                count++;

                if (count >= countUsersForTasks)
                {
                    yield break;
                }
            }

        }

        if (docVers?.PreparerUid != null)
        {
            foreach (var rollUpUid in await _rollUpService.GetRollUpUidsForUser(docVers.PreparerUid.Value))
            {
                yield return _rollUpService.InvalidateUserCacheAsync(rollUpUid.Value);
                count++;

                if (count >= countUsersForTasks)
                {
                    yield break;
                }
            }
        }
    }

    /// <summary>
    /// A document version is treated as published only if it exists and its document is not
    /// deleted. Callers send notifications only when this returns true.
    /// </summary>
    private async Task<bool> CheckPublished(int docVersId)
    {
        // Only the StateId of the parent document is selected; a missing version gives null.
        var doc = await _sphereContext.DocDocumentVersion
            .AsNoTracking()
            .Where(x => x.Id == docVersId)
            .Select(x => new {
            x.Document.StateId
        }).FirstOrDefaultAsync();
        if (doc == null || doc.StateId == (int)Статус_документа_enum.Удален)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns null when no task has the given Id. Initiator and author fields are never changed
    /// here, only text, dates, responsible and type data.
    /// </summary>
    public async Task<DocVersionActionView> UpdateAction(DocVersionActionView action, bool notify, CancellationToken ct)
    {
        // Loaded tracked so the assignments below are written by SaveChangesAsync.
        var act = await _sphereContext.DocDocumentVersionAction.FirstOrDefaultAsync(x => x.Id == action.Id, ct);
        if(act == null)
        {
            return null;
        }
        act.Comment = action.Comment;
        // SpecifyKind changes only the Kind label, not the clock value: a 10:00 UTC input is
        // stored as 10:00 with Unspecified kind.
        act.DateBegin = action.DateBegin != null ?
                        DateTime.SpecifyKind(action.DateBegin.Value, DateTimeKind.Unspecified) : null;
        act.DateEnd = action.DateEnd != null ?
                        DateTime.SpecifyKind(action.DateEnd.Value, DateTimeKind.Unspecified) : null;
        // The task can be moved to another document version through this assignment.
        act.DocumentVersionId = action.DocVersionId;
        act.ResponsibleUid = action.ResponsibleUid;
        // DateSaved is the server's local time.
        act.DateSaved = DateTime.Now;
        act.CommentReady = action.CommentReady;
        act.Marker = action.Marker;

        // The action's type and control type are columns of the action itself.
        act.TypeId = action.TypeId;
        act.ControlTypeId = action.ControlTypeId;

        // Saving before the view is read makes result show the new values.
        await _sphereContext.SaveChangesAsync(ct);
        // Can be null if the view does not expose the row after saving.
        var result = GetDocVersionActionViews().FirstOrDefault(x => x.Id == act.Id);
        // Enumerating starts each invalidation; the roll-up lookups inside are awaited, but the
        // returned tasks are discarded without waiting for them.
        await foreach (var task in GetInvalidateRollUpTasks(act))
        {
            _ = task;
        }
        // When notify is true, DocVersionId must be set, or .Value throws
        // InvalidOperationException; a false notify short-circuits before it.
        if (notify && await CheckPublished(action.DocVersionId!.Value))
        {
            // The continuation logs a failed notification and itself completes normally, so
            // awaiting it never rethrows to the caller of UpdateAction.
            await NotifyUpdateActionResponsible(result)
                .ContinueWith((task) =>
                {
                    if(task.Exception != null)
                    {
                        _logger.LogError(task.Exception, "Update Doc -> NotifyUpdateActionResponsible, ActionId: {ActionId}", action.Id);
                    }
                });
        }
        return result;
    }

    public async Task<bool> SetRead(int actionId, bool isRead, Guid authorUid, CancellationToken ct)
    {
        // Updates the row in the database without loading it; true is returned even when no row
        // has this Id, and no roll-up invalidation follows.
        await _sphereContext.DocDocumentVersionAction
        .Where(x => x.Id == actionId)
        .ExecuteUpdateAsync(act => act
                                .SetProperty(x => x.IsRead, isRead)
                                .SetProperty(x => x.DateRead, DateTime.Now),
                            ct
        );
        return true;
    }

    public async Task<bool> SetDone(int actionId, bool isDone, Guid authorUid, CancellationToken ct)
    {
        // DateDone is stamped with local time whether isDone is true or false, and no roll-up
        // invalidation follows.
        await _sphereContext.DocDocumentVersionAction
        .Where(x => x.Id == actionId)
        .ExecuteUpdateAsync(act => act
                                .SetProperty(x => x.IsDone, isDone)
                                .SetProperty(x => x.DateDone, DateTime.Now),
                            ct
        );

        return true;
    }

    /// <summary>
    /// Sets only the marker, without changing any date. Returns null when the action does not
    /// exist.
    /// </summary>
    public async Task<DocVersionActionView> SetMarker(int actionId, string color, CancellationToken ct)
    {
        // Only Marker changes; the row is then re-read from the view, giving null when the Id does
        // not exist.
        await _sphereContext.DocDocumentVersionAction
        .Where(x => x.Id == actionId)
        .ExecuteUpdateAsync(act => act
                                .SetProperty(x => x.Marker, color),
                            ct
        );
        var result = GetDocVersionActionViews().FirstOrDefault(x => x.Id == actionId);
        return result;
    }

    public async Task<int?> DeleteActions(IEnumerable<int> actionIds, CancellationToken ct)
    {
        int count = 0;
        // Each id is deleted separately, so earlier deletions stay in place if a later one throws.
        foreach (var actionId in actionIds)
        {
            var isDeleted = await DeleteActionAsync(actionId, ct);
            if (isDeleted)
            {
                count++;
            }
        }
        return count;
    }

    public async Task<bool> SetDoneAction(int actionId, CancellationToken ct)
    {
        // Loaded tracked so the two assignments are saved.
        var _act =  await _sphereContext.DocDocumentVersionAction
            .FirstOrDefaultAsync(x => x.Id == actionId, ct);
        _act.IsDone = true;
        _act.DateDone = DateTime.Now;
        var state = await _sphereContext.SaveChangesAsync(ct);

        await foreach (var task in GetInvalidateRollUpTasks(_act))
        {
            _ = task;
        }

        // SaveChangesAsync returns the number of rows written, so true means exactly this one row
        // changed.
        return state == 1;
    }

    /// <summary>
    /// Selects the not-done tasks of the responsible user, then completes them one by one with a
    /// separate save each.
    /// </summary>
    public async Task<int?> SetDoneActionsForUser(Guid userUid, CancellationToken ct)
    {
        // Ids are collected first so each task is then loaded, changed and saved on its own by
        // SetDoneAction.
        var activeActions = await _sphereContext.DocDocumentVersionAction
            .Where(x => x.ResponsibleUid == userUid && !x.IsDone)
            .Select(x => x.Id).ToListAsync();
        int count = 0;
        foreach (var action in activeActions)
        {
            // A failure partway through leaves the tasks before it already completed and saved.
            var isDone = await SetDoneAction(action, ct);
            if (isDone)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Returns false when the target user does not exist or the task is missing or done.
    /// </summary>
    public async Task<bool> TransferActionToUser(int actionId, Guid userUid, CancellationToken ct)
    {
        // The target user must exist before the task is touched.
        var user = await _usersService.GetUser(userUid, ct);
        if (user == null)
        {
            return false;
        }
        // DocumentVersion is included so GetInvalidateRollUpTasks can use it without another
        // query.
        var _act = await _sphereContext.DocDocumentVersionAction
            .Include(x => x.DocumentVersion)
            .FirstOrDefaultAsync(x => x.Id == actionId, ct);
        var state = 0;
        if (_act != null && !_act.IsDone)
        {
            _act.ResponsibleUid = user.Uid;
            state = await _sphereContext.SaveChangesAsync(ct);

            // Runs after ResponsibleUid has already changed, so only the new responsible's
            // roll-ups are invalidated, not the previous one's.
            await foreach (var task in GetInvalidateRollUpTasks(_act))
            {
                _ = task;
            }
        }
        return state == 1;
    }

    public async Task<int?> TransferToUserNotDoneActionsForUser(Guid fromUser, Guid toUser, CancellationToken ct)
    {
        // Collects the ids first, then transfers each through TransferActionToUser, which checks
        // the target user again on every call.
        var activeActions = await _sphereContext.DocDocumentVersionAction
            .Where(x => x.ResponsibleUid == fromUser && !x.IsDone)
            .Select(x => x.Id).ToListAsync();
        int count = 0;
        foreach (var action in activeActions)
        {
            var isDone = await TransferActionToUser(action, toUser, ct);
            if (isDone)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Full admins may always change the initiator. Anyone else may give it only to a holder of the
    /// role that answers for the documents of the document's domain.
    /// </summary>
    public async Task<bool> SetActionInitiator(int actionId, Guid userUid, CancellationToken ct)
    {
        // The level check takes no user argument, so it is about the caller, not about userUid.
        var right = await _usersService.CheckUserLevel(SecRoleLevel.FullAdmin, ct);
        if (!right)
        {
            // The cast to Guid? makes a missing task give null instead of Guid.Empty.
            var docUid = await _sphereContext.DocDocumentVersionAction
                .Where(x => x.Id == actionId)
                .Select(x => (Guid?)x.DocumentVersion.Document.Uid)
                .FirstOrDefaultAsync(ct);
            var orgRoleLevel = await _orgUnitsService.GetOrgRoleLevelForDocs();
            // Starts from the current user's domain, which stays in use only when the task's
            // document cannot be found.
            var domain = (await _usersService.GetCurrentUser(ct))?.DomainUid;
            // The domain of the task's document is preferred over the current user's own domain.
            if (docUid != null)
            {
                domain = await _rolesService.OrgRoleUidForDocUid(docUid.Value, ct);
            }
            // With no domain from either source, right stays false and the method returns false.
            if (domain != null)
            {
                var role = await _rolesService.GetOrgRole(orgRoleLevel, domain.Value, ct);
                // Access is granted when userUid holds the domain's role of that level.
                right = role != null
                    && (await _usersService.GetUsersForRole(role.Uid, ct))?.Any(x => x.Uid == userUid) == true;
            }
        }

        if (!right)
        {
            return false;
        }
        // The include chain gives GetInvalidateRollUpTasks the version without an extra query.
        var _act = await _sphereContext.DocDocumentVersionAction
            .Include(x => x.DocumentVersion.Document)
            .FirstOrDefaultAsync(x => x.Id == actionId, ct);
        if (_act != null)
        {
            // Invalidation after the save covers the new initiator's roll-ups, not the old
            // initiator's.
            _act.InitiatorUid = userUid;
            var state = await _sphereContext.SaveChangesAsync(ct);
            if (state == 1)
            {
                await foreach (var task in GetInvalidateRollUpTasks(_act))
                {
                    _ = task;
                }

                return true;
            }
        }
        return false;
    }
    
    private async Task<bool> SetDateBegin(int actionId, DateTime? dateBegin, CancellationToken ct)
    {
        // Loaded tracked so the date change is saved.
        var _act = await _sphereContext.DocDocumentVersionAction
            .FirstOrDefaultAsync(x => x.Id == actionId);
        
        if (_act == null)
        {
            _logger.LogError("SetDateBegin: action doesn't exist: {actionId}, {dateBegin}", actionId, dateBegin);
            return false;
        }
    
        _act.DateBegin = dateBegin;
        // If dateBegin equals the stored value, EF writes nothing, state is 0 and the method
        // returns false.
        var state = await _sphereContext.SaveChangesAsync(ct);
            
        return state == 1;
    }

    /// <summary>
    /// Clears start dates on the version's tasks unless authorUid authored them. The explicit null test
    /// is needed because a null AuthorUid would not satisfy the != comparison in SQL. Returns the
    /// number of rows changed.
    /// </summary>
    public async Task<int?> UnPublishedDocumentUpdateActions(int docVersId, Guid authorUid, CancellationToken ct)
    {
        // A direct bulk update: the change tracker is bypassed and no roll-up invalidation or
        // notification follows.
        var count = await _sphereContext.DocDocumentVersionAction
        .Where(x => x.DocumentVersionId == docVersId
                && (x.AuthorUid == null || x.AuthorUid != authorUid))
        .ExecuteUpdateAsync(x => x
                                    .SetProperty(x => x.DateBegin, (DateTime?)null),
                            ct
        );
        return count;
    }
}
