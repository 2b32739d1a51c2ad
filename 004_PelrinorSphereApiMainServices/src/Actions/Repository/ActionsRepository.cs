using System.Runtime.CompilerServices;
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
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Main.Services.OrgUnits;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Pelrinor.Sphere.Api.Main.Services.Letters;

namespace Pelrinor.Sphere.Api.Main.Services.Actions.Repository;

[SphereService(lifetime: ServiceLifetime.Scoped)]
public partial class ActionsRepository
{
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

    public async Task<IEnumerable<DocVersionActionView>> GetActions(int docVersId, CancellationToken ct)
    {
        var actions = await GetDocVersionActionViews()
            .Where(x => x.DocVersionId == docVersId)
            .Cast<DocVersionActionView>()
            .ToListAsync(ct);
        return actions;
    }

    public async Task<DocVersionActionView> GetAction(int actionId, CancellationToken ct)
    {
        var act = await GetDocVersionActionViews()
                .FirstOrDefaultAsync(x => (x as DocVersionActionView)!.Id == actionId, ct);
        return act;
    }

    /// <summary>
    /// Tasks still to do come first (IsDone false sorts before true), newest start date first
    /// within each group. Only open tasks (DateEnd null) are listed.
    /// </summary>
    public async Task<IEnumerable<DocVersionActionView>> GetAllMyActionsLazy(LazyLoadArgs args, Guid userUid, bool? isDone,
        bool? isRead, CancellationToken ct)
    {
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

        _act = _act
                .OrderBy(x => x.IsDone)
                .ThenByDescending(x => x.DateBegin);
        _act = _act.Paginate(args);
        
        
        var act = await _act.Cast<DocVersionActionView>()
            .ToListAsync(ct);
        return act;
    }

    public async Task<IEnumerable<DocVersionActionView>> GetNotDoneActionsForUser(Guid userUid, CancellationToken ct)
    {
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
    /// Without a ResponsibleUid the filter covers every open, undeleted task. With one, it widens
    /// to everyone the user substitutes for, and to the user.
    /// </summary>
    public async Task<IEnumerable<DocVersionActionView>> GetActionsForFilter(DocActionFilter filter, CancellationToken ct)
    {

        Expression<Func<DocDocumentVersionAction, bool>> filterAct = x => !x.IsDeleted && x.DateEnd == null;
        if (filter.ResponsibleUid != null)
        {
            var withSubs = await _substitutionsService.GetSubstitutionsForUserWithSelf(filter.ResponsibleUid.Value, ct);
            filterAct = filterAct.AndAlso(x => withSubs.Contains(x.ResponsibleUid.Value));
        }
        if (filter.TypeId != null)
        {
            filterAct = filterAct.AndAlso(x => x.DocVers.TypeId == filter.TypeId);
        }
        if (filter.SubtypeId != null)
        {
            filterAct = filterAct.AndAlso(x => x.DocVers.SubtypeId == filter.SubtypeId);
        }
        if (filter.LifeCycleId != null)
        {
            filterAct = filterAct.AndAlso(x => x.DocVers.LifeCycleStatusId == filter.LifeCycleId);
        }
        if (filter.IsDone != null)
        {
            filterAct = filterAct.AndAlso(x => x.IsDone == filter.IsDone);
        }
        if (filter.IsRead != null)
        {
            filterAct = filterAct.AndAlso(x => x.IsRead == filter.IsRead);
        }

        var res = await GetDocVersionActionViews()
            .Where(filterAct)
            .OrderByDescending(x => x.Id)
            .Cast<DocVersionActionView>()
            .ToListAsync(ct);
        return res;
    }

    public async Task<IEnumerable<DocVersionActionView>> GetActionsLazy(LazyLoadArgs args, CancellationToken ct)
    {
        var act = await GetDocVersionActionViews()
            .OrderByDescending(x => x.Id)
            .Paginate(args)
            .Cast<DocVersionActionView>()
            .ToListAsync(ct);
        return act;
    }

    /// <summary>
    /// Pagination runs before counting, so the result is at most the page size, not the total.
    /// </summary>
    public async Task<int?> GetActionsCount(LazyLoadArgs args, CancellationToken ct)
    {
        var act = await GetDocVersionActionViews()
            .Paginate(args)
            .CountAsync(cancellationToken: ct);
        return act;
    }
    public async Task<int?> GetMyActionsCountLazy(LazyLoadArgs args, Guid userUid, bool? isDone, bool? isRead, CancellationToken ct)
    {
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

        // Counts after pagination, so this is the size of the requested page, not the total number
        // of matching tasks.
        var count = await _act
            .Paginate(args)
            .CountAsync(cancellationToken: ct);
        return count;
    }

    private async Task NotifyAddActionResponsible(DocVersionActionView action)
    {
        var doc = await _sphereContext.DocDocumentVersionViewBase
                .AsNoTracking()
                .Where(x => x.VersId == action.DocVersionId.GetValueOrDefault())
                .FirstOrDefaultAsync()
            ;

        if (doc == null || doc.IsReady != true)
        {
            return;
        }

        var priority = await _sphereContext.DocLetter
            .AsNoTracking()
            .Where(x => x.Id == action.DocVersionId)
            .Select(x => x.LetterPriority)
            .FirstOrDefaultAsync();

        await _notificationsService.ActionAddNotification(action.InitiatorUid.GetValueOrDefault(), action.ResponsibleUid.GetValueOrDefault(), action, doc.Name, doc.TypeId, doc.SubtypeId, priority);
    }

    private async Task NotifyUpdateActionResponsible(DocVersionActionView action)
    {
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
    /// author of the action, then to the document version's author-initiator and author-responsible
    /// users. Each task starts when InvalidateUserCacheAsync is called, so callers that just
    /// iterate and discard the tasks leave the invalidations running without awaiting them.
    /// </summary>
    private async IAsyncEnumerable<Task> GetInvalidateRollUpTasks(DocDocumentVersionAction action)
    {
        // Caps the number of invalidations started for one action. The counter is shared across
        // all users below, so 3 users with 300 roll-ups each stop after 500 tasks in total.
        const int countUsersForTasks = 500;

        var responsibleUids = new List<Guid?>()
        {
            action.InitiatorUid,
            action.ResponsibleUid,
            action.AuthorUid
        };

        var count = 0;
        // Null participants are skipped, so an action with no responsible user still refreshes its
        // initiator's and author's roll-ups.
        foreach (var userUid in responsibleUids)
        {
            if (userUid == null)
            {
                continue;
            }

            foreach (var rollUp in await _rollUpService.GetRollUpUidsForUser(userUid.Value))
            {
                // Null roll-up uids are skipped and do not count toward the cap.
                if (rollUp != null)
                {
                    yield return _rollUpService.InvalidateUserCacheAsync(rollUp.Value);
                    count++;
                }

                if (count >= countUsersForTasks)
                {
                    yield break;
                }
            }
        }

        // These two blocks invalidate the document author's own uid once per roll-up returned for
        // that author, not once per roll-up uid.
        if (action.DocVers.AuthorInitiatorUserUid != null)
        {
            foreach (var rollUpUid in await _rollUpService.GetRollUpUidsForUser(action.DocVers.AuthorInitiatorUserUid))
            {
                yield return _rollUpService.InvalidateUserCacheAsync(action.DocVers.AuthorInitiatorUserUid);
                count++;

                if (count >= countUsersForTasks)
                {
                    yield break;
                }
            }

        }

        if (action.DocVers.AuthorResponsibleUserUid != null)
        {
            foreach (var rollUpUid in await _rollUpService.GetRollUpUidsForUser(action.DocVers.AuthorResponsibleUserUid))
            {
                yield return _rollUpService.InvalidateUserCacheAsync(action.DocVers.AuthorResponsibleUserUid);
                count++;

                if (count >= countUsersForTasks)
                {
                    yield break;
                }
            }
        }
    }

    /// <summary>
    /// A document version is treated as published only if it exists, has no out-folder case and is
    /// not cancelled. Callers send notifications only when this returns true.
    /// </summary>
    private async Task<bool> CheckPublished(int docVersId)
    {
        var doc = await _sphereContext.DocVersion
            .AsNoTracking()
            .Where(x => x.Id == docVersId)
            .Select(x => new {
            x.Doc.LifeCycleStatusId, x.Doc.OutFolderCaseUid
        }).FirstOrDefaultAsync();
        // A missing version also counts as unpublished, so no notification goes out for it.
        if (doc == null || doc.OutFolderCaseUid != null || doc.LifeCycleStatusId == (int)LifeCycleStatus.Canceled)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Creates a task from the view model. InitiatorOrgRole and Type must be set, because the
    /// null-forgiving accesses throw on null. A missing ResponsibleOrgRole only leaves the
    /// responsible role fields null.
    /// </summary>
    public async Task<DocVersionActionView> AddAction(DocVersionActionView action, bool notify, CancellationToken ct)
    {
        // Author fields fall back to the initiator's values when the caller leaves them null, so a
        // task with no explicit author is recorded as authored by its initiator.
        var newAction = new DocDocumentVersionAction
        {
            Name = action.Name,
            ContentText = action.ContentText,
            IsImportant = action.IsImportant ?? false,
            IsDone = false,
            IsRead = false,
            DateBegin = action.DateBegin != null ? 
                            DateTime.SpecifyKind(action.DateBegin.Value, DateTimeKind.Unspecified)
                            : null,
            DateEnd = action.DateEnd != null ? 
                            DateTime.SpecifyKind(action.DateEnd.Value, DateTimeKind.Unspecified)
                            : null,
            DocEndDate = action.DocEndDate != null ?
                            DateTime.SpecifyKind(action.DocEndDate.Value, DateTimeKind.Unspecified)
                            : null,
            DocVersId = action.DocVersionId,
            InitiatorOrgRoleUid = action.InitiatorOrgRole!.Uid,
            InitiatorOrgRoleId = action.InitiatorOrgRole.Id,
            InitiatorOrgDomainUid = action.InitiatorOrgRole.DomainUid,
            InitiatorUid = action.InitiatorUid,
            ResponsibleOrgRoleUid = action.ResponsibleOrgRole?.Uid,
            ResponsibleOrgRoleId = action.ResponsibleOrgRole?.Id,
            ResponsibleOrgDomainUid = action.ResponsibleOrgRole?.DomainUid,
            ResponsibleUid = action.ResponsibleUid,
            AuthorOrgRoleUid = action.AuthorOrgRoleUid ?? action.InitiatorOrgRole.Uid,
            AuthorUid = action.AuthorUid ?? action.InitiatorUid,
            AuthorOrgDomainUid = action.AuthorOrgDomainUid ?? action.InitiatorOrgRole.DomainUid,
            AuthorRole = action.AuthorRole ?? action.InitiatorRole,
            AuthorPosition = action.AuthorPositionName ?? (action.InitiatorOrgRole?.OrgPosNom),
            RegDate = DateTime.Now,
            NotificationSend = action.NotificationSend ?? false,
            NotificationRead = action.NotificationRead ?? false,
            NotificationEmailSend = action.NotificationEmailSend ?? false,
            CompleteText = action.CompleteText,
            CompleteAuthorUid = action.CompleteAuthorUid,
            InitiatorRole = action.InitiatorRole,
            Marker = action.Marker,
            ResponsibleRole = action.ResponsibleRole,
            Types = new List<DocDocumentVersionActionType>
                    {
                        new DocDocumentVersionActionType
                        {
                            TypeId = action.Type!.Id,
                            Priority = action.TypePriority,
                            IsControl = action.IsControl,
                            ControlPriority = action.ControlPriority
                        }
                    }
        };

        // The view is read only after SaveChangesAsync, because the database assigns newAction.Id
        // at that point.
        await _sphereContext.DocDocumentVersionAction.AddAsync(newAction, ct);
        await _sphereContext.SaveChangesAsync(ct);
        var result = GetDocVersionActionViews().FirstOrDefault(x => x.Id == newAction.Id);
        // Iterating the async enumerable is what starts each invalidation. The tasks themselves
        // are discarded and not awaited.
        await foreach (var task in GetInvalidateRollUpTasks(newAction))
        {
            _ = task;
        }
        // The notification is fire-and-forget. Its failures are only logged through the
        // continuation and never reach this caller.
        if (notify && await CheckPublished(action.DocVersionId!.Value))
        {
            _ = NotifyAddActionResponsible(result)
                .ContinueWith((task) =>
                {
                    if (task.Exception != null)
                    {
                        _logger.LogError(task.Exception, "Create Doc -> NotifyAddActionResponsible, ActionId: {ActionId}", action.Id);
                    }
                });
        }
        return result;
    }

    /// <summary>
    /// Returns null when no task has the given Id. Initiator and author fields are never changed
    /// here, only content, dates, responsible and type data.
    /// </summary>
    public async Task<DocVersionActionView> UpdateAction(DocVersionActionView action, bool notify, CancellationToken ct)
    {
        var act = await _sphereContext.DocDocumentVersionAction.FirstOrDefaultAsync(x => x.Id == action.Id, ct);
        if(act == null)
        {
            return null;
        }
        act.Name = action.Name;
        act.ContentText = action.ContentText;
        act.IsImportant = action.IsImportant;
        act.DateBegin = action.DateBegin != null ?
                        DateTime.SpecifyKind(action.DateBegin.Value, DateTimeKind.Unspecified) : null;
        act.DateEnd = action.DateEnd != null ?
                        DateTime.SpecifyKind(action.DateEnd.Value, DateTimeKind.Unspecified) : null;
        act.DocVersId = action.DocVersionId;
        act.ResponsibleOrgRoleUid = action.ResponsibleOrgRole?.Uid;
        act.ResponsibleOrgRoleId = action.ResponsibleOrgRole?.Id;
        act.ResponsibleOrgDomainUid = action.ResponsibleOrgRole?.DomainUid;
        act.ResponsibleUid = action.ResponsibleUid;
        act.ModifyDate = DateTime.Now;
        act.CompleteText = action.CompleteText;
        act.CompleteAuthorUid = action.CompleteAuthorUid;
        act.Marker = action.Marker;
        act.ResponsibleRole = action.ResponsibleRole;

        // Type.Id is read here before the null-forgiving accesses below, so a null Type fails at
        // this query.
        var actType = await _sphereContext.DocDocumentVersionActionType
            .FirstOrDefaultAsync(x => x.ActionId == action.Id && x.TypeId == action.Type.Id);
        // Only the type row matching the action's current type id is updated. A different type id
        // adds a new row and keeps the existing ones.
        if(actType == null)
        {
            actType = new DocDocumentVersionActionType
            {
                TypeId = action.Type!.Id,
                IsControl = action.IsControl,
                ControlPriority = action.ControlPriority,
                Priority = action.TypePriority,
            };
            act.Types.Add(actType);
        }
        else
        {
            actType.TypeId = action.Type!.Id;
            actType.IsControl = action.IsControl;
            actType.ControlPriority = action.ControlPriority;
            actType.Priority = action.TypePriority;
        }

        await _sphereContext.SaveChangesAsync(ct);
        var result = GetDocVersionActionViews().FirstOrDefault(x => x.Id == act.Id);
        await foreach (var task in GetInvalidateRollUpTasks(act))
        {
            _ = task;
        }
        if (notify && await CheckPublished(action.DocVersionId!.Value))
        {
            _ = NotifyUpdateActionResponsible(result)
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

    /// <summary>
    /// Copies a task as a new one addressed to nobody, with IsControl cleared on every copied type.
    /// The comment is also stored in ExternalId. The source must exist, because a missing Id makes
    /// _act null and the next line throws.
    /// </summary>
    public async Task<DocVersionActionView> CopyAction(int actionId, string comment, DateTime? dateEnd, bool closeOld, bool notify, CancellationToken ct)
    {
        var _act = await _sphereContext.DocDocumentVersionAction
            .AsNoTracking()
            .Include(x => x.Types)
            .FirstOrDefaultAsync(x => x.Id == actionId, ct);
        // With types present, the name becomes "<responsible org role>: <comment>". Without types,
        // the comment goes on a new line under the old name.
        var name = (_act.Types != null && _act.Types.Count > 0) ?
                _act.ResponsibleOrgRole + ": " + comment
                : _act.Name + System.Environment.NewLine + comment;
        DocDocumentVersionAction newAct = new DocDocumentVersionAction()
        {
            Name = name,
            ContentText = _act.ContentText,
            IsImportant = _act.IsImportant ?? false,
            IsDone = false,
            IsRead = false,
            DateBegin = DateTime.Now,
            DateEnd = dateEnd,
            InitiatorOrgRoleUid = _act.InitiatorOrgRoleUid,
            InitiatorOrgRoleId = _act.InitiatorOrgRoleId,
            InitiatorOrgDomainUid = _act.InitiatorOrgDomainUid,
            InitiatorUid = _act.InitiatorUid,
            DocVersId = _act.DocVersId,
            AuthorOrgRoleUid = _act.InitiatorOrgRoleUid,
            AuthorOrgDomainUid = _act.InitiatorOrgDomainUid,
            AuthorUid = _act.InitiatorUid,
            AuthorRole = _act.InitiatorRole,
            AuthorPosition = _act.InitiatorOrgRole?.OrgPosNom,
            RegDate = DateTime.Now,
            ExternalId = comment,
            InitiatorRole = _act.InitiatorRole,
            Marker = _act.Marker,
            ResponsibleRole = null,
            Types = _act.Types
                .Select(x => new DocDocumentVersionActionType
                {
                    TypeId = x.TypeId,
                    Priority = x.Priority,
                    IsControl = false,
                    ControlPriority = x.ControlPriority
                }).ToList()
        };
        
        await _sphereContext.DocDocumentVersionAction.AddAsync(newAct, ct);
        // The new task is added before the old one is deleted. DeleteAction calls SaveChangesAsync
        // on the same context, so that call also inserts the copy.
        if (closeOld)
        {
            // Only an open old task (DateEnd null) is deleted. A task that already has an end date
            // is kept.
            var oldActionIds = await _sphereContext.DocDocumentVersionAction
                .Where(x => x.Id == actionId && x.DateEnd == null)
                .Select(x => x.Id)
                .ToListAsync(ct);
            foreach (var act in oldActionIds)
            {
                await DeleteAction(act, ct);
            }
        }

        await _sphereContext.SaveChangesAsync(ct);
        var result = GetDocVersionActionViews().FirstOrDefault(x => x.Id == newAct.Id);
        await foreach (var task in GetInvalidateRollUpTasks(newAct))
        {
            _ = task;
        }

        // Unlike AddAction, a failure of this notification is not observed or logged.
        if (notify && await CheckPublished(newAct.DocVersId.GetValueOrDefault()))
        {
            _ = NotifyAddActionResponsible(result);
        }
        return result;
    }

    /// <summary>
    /// ExecuteUpdateAsync writes straight to the database and skips change tracking. The result is
    /// always true, even when no row matches actionId.
    /// </summary>
    public async Task<bool> SetRead(int actionId, bool isRead, Guid authorUid, CancellationToken ct)
    {
        await _sphereContext.DocDocumentVersionAction
        .Where(x => x.Id == actionId)
        .ExecuteUpdateAsync(act => act
                                .SetProperty(x => x.IsRead, isRead)
                                .SetProperty(x => x.ModifyDate, DateTime.Now)
                                .SetProperty(x => x.ModifyUser, authorUid),
                            ct
        );
        return true;
    }

    /// <summary>
    /// Always returns true, even when no row matched. This direct update does not invalidate
    /// roll-up caches, unlike SetDoneAction.
    /// </summary>
    public async Task<bool> SetDone(int actionId, bool isDone, Guid authorUid, CancellationToken ct)
    {
        await _sphereContext.DocDocumentVersionAction
        .Where(x => x.Id == actionId)
        .ExecuteUpdateAsync(act => act
                                .SetProperty(x => x.IsDone, isDone)
                                .SetProperty(x => x.ModifyDate, DateTime.Now)
                                .SetProperty(x => x.ModifyUser, authorUid),
                            ct
        );

        return true;
    }

    /// <summary>
    /// Sets only the marker, without changing ModifyDate or ModifyUser. Returns null when the
    /// action does not exist.
    /// </summary>
    public async Task<DocVersionActionView> SetMarker(int actionId, string color, CancellationToken ct)
    {
        await _sphereContext.DocDocumentVersionAction
        .Where(x => x.Id == actionId)
        .ExecuteUpdateAsync(act => act
                                .SetProperty(x => x.Marker, color),
                            ct
        );
        var result = GetDocVersionActionViews().FirstOrDefault(x => x.Id == actionId);
        return result;
    }

    /// <summary>
    /// Soft delete. IgnoreQueryFilters lets already-hidden rows be found as well. The result is
    /// true only when exactly one row was saved, and a missing Id throws on _act.
    /// </summary>
    public async Task<bool> DeleteAction(int actionId, CancellationToken ct)
    {
        var _act = await _sphereContext.DocDocumentVersionAction
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(x => x.Id == actionId, ct);
        _act.IsDeleted = true;
        var state = await _sphereContext.SaveChangesAsync(ct);

        // Roll-up caches are refreshed only for documents that have no out-folder case.
        if(_act.DocVers.OutFolderCaseUid == null)
        {
            await foreach (var task in GetInvalidateRollUpTasks(_act))
            {
                _ = task;
            }
        }

        return state == 1;
    }

    /// <summary>
    /// Each Id is deleted and saved on its own, so the count covers only the rows that saved, and
    /// an earlier delete stays saved if a later Id throws.
    /// </summary>
    public async Task<int?> DeleteActions(IEnumerable<int> actionIds, CancellationToken ct)
    {
        int count = 0;
        foreach (var actionId in actionIds)
        {
            var isDeleted = await DeleteAction(actionId, ct);
            if (isDeleted)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Returns true only when exactly one row changed. A missing Id throws.
    /// </summary>
    public async Task<bool> SetDoneAction(int actionId, CancellationToken ct)
    {
        var _act =  await _sphereContext.DocDocumentVersionAction
            .Include(x => x.Children)
            .FirstOrDefaultAsync(x => x.Id == actionId, ct);
        _act.IsDone = true;
        var state = await _sphereContext.SaveChangesAsync(ct);

        if (_act.DocVers.OutFolderCaseUid == null)
        {
            await foreach (var task in GetInvalidateRollUpTasks(_act))
            {
                _ = task;
            }
        }

        return state == 1;
    }

    /// <summary>
    /// Selects tasks where the user is both the responsible user and the roll-up owner, then
    /// completes them one by one with a separate save each.
    /// </summary>
    public async Task<int?> SetDoneActionsForUser(Guid userUid, CancellationToken ct)
    {
        var activeActions = await _sphereContext.DocDocumentVersionAction
            .Where(x => x.ResponsibleUid == userUid && x.IsActive && x.RollUpUid == userUid)
            .Select(x => x.Id).ToListAsync();
        int count = 0;
        foreach (var action in activeActions)
        {
            var isDone = await SetDoneAction(action, ct);
            if (isDone)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Hands an unfinished task back by copying every initiator field onto the responsible fields.
    /// The caches are invalidated after the save, so they reflect the new responsible user.
    /// </summary>
    public async Task<bool> ReturnToInitiatorNotDoneAction(int actionId, CancellationToken ct)
    {
        var _act = await _sphereContext.DocDocumentVersionAction
            .Include(x => x.Children)
            .FirstOrDefaultAsync(x => x.Id == actionId, ct);
        _act.ResponsibleOrgRoleId = _act.InitiatorOrgRoleId;
        _act.ResponsibleOrgRoleUid = _act.InitiatorOrgRoleUid;
        _act.ResponsibleOrgDomainUid = _act.InitiatorOrgDomainUid;
        _act.ResponsibleUid = _act.InitiatorUid;
        _act.ResponsibleRole = _act.InitiatorRole;
        var state = await _sphereContext.SaveChangesAsync(ct);

        await foreach (var task in GetInvalidateRollUpTasks(_act))
        {
            _ = task;
        }

        return state == 1;
    }

    public async Task<int?> ReturnToInitiatorNotDoneActionsForUser(Guid userUid, CancellationToken ct)
    {
        var activeActions = await _sphereContext.DocDocumentVersionAction
            .Where(x => x.ResponsibleUid == userUid && x.IsActive && x.RollUpUid == userUid)
            .Select(x => x.Id).ToListAsync();
        int count = 0;
        foreach (var action in activeActions)
        {
            var isDone = await ReturnToInitiatorNotDoneAction(action, ct);
            if (isDone)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Returns false when the target user has no main role or the task is missing or closed
    /// (DateEnd set). Reassigning resets ResponsibleConfirmation, so the new responsible user has
    /// to confirm again.
    /// </summary>
    public async Task<bool> TransferActionToUser(int actionId, Guid userUid, CancellationToken ct)
    {
        var user = await _usersService.GetUserMainRole(userUid, ct);
        if (user == null)
        {
            return false;
        }
        var _act = await _sphereContext.DocDocumentVersionAction
            .Include(x => x.ResponsibleOrgRole)
            .Include(x => x.DocVers)
            .Include(x => x.Children)
            .FirstOrDefaultAsync(x => x.Id == actionId, ct);
        var state = 0;
        if (_act != null && _act.DateEnd == null)
        {
            _act.ResponsibleOrgRoleId = user.OrgRoleId;
            _act.ResponsibleOrgRoleUid = user.OrgRoleUid;
            _act.ResponsibleOrgDomainUid = user.OrgDomainUid;
            _act.ResponsibleUid = user.Uid;
            _act.ResponsibleRole = user.Title;
            _act.ResponsibleConfirmation = false;
            state = await _sphereContext.SaveChangesAsync(ct);

            await foreach (var task in GetInvalidateRollUpTasks(_act))
            {
                _ = task;
            }
        }
        return state == 1;
    }

    /// <summary>
    /// Each task is transferred with its own user lookup and save. The count is the number of tasks
    /// actually moved.
    /// </summary>
    public async Task<int?> TransferToUserNotDoneActionsForUser(Guid fromUser, Guid toUser, CancellationToken ct)
    {
        var activeActions = await _sphereContext.DocDocumentVersionAction
            .Where(x => x.ResponsibleUid == fromUser && x.IsActive && x.RollUpUid == fromUser)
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
    /// Full admins may always change the initiator. Anyone else needs the check below against the
    /// document's org-role domain.
    /// </summary>
    public async Task<bool> SetActionInitiator(int actionId, Guid userUid, CancellationToken ct)
    {
        var right = await _usersService.CheckUserLevel(SecRoleLevel.FullAdmin, ct);
        // A task counts as the initiator's own when its initiator matches the version's
        // author-initiator. If the version has none, the document's author-initiator is used.
        bool isInitiator(DocDocumentVersionAction _act) => 
                    _act.InitiatorUid == _act.DocVers.AuthorInitiatorUserUid
                    || (_act.DocVers.AuthorInitiatorUserUid == null 
                        && _act.InitiatorUid == _act.DocVers.Doc.AuthorInitiatorUserUid);
        if (!right)
        {
            var docUid = await _sphereContext.DocDocumentVersionAction
                .Where(x => x.Id == actionId)
                .Select(x => x.DocVers.DocUid)
                .FirstOrDefaultAsync(ct);
            var orgRoleLevel = await _orgUnitsService.GetOrgRoleLevelForDocs();
            var domain = _rolesService.OrgRoleUid;
            // The domain of the task's document is preferred over the current user's own org role.
            if (docUid != null)
            {
                domain = _rolesService.OrgRoleUidForDocUid(docUid.Value);
            }
            if (domain != null)
            {
                var role = _rolesService.GetOrgRole(orgRoleLevel, domain.Value);
                // Access is granted when userUid is the org role's user or matches that user's
                // middle-admin security role.
                right = role?.User?.Uid == userUid
                    || role?.User?.SecRoles?.FirstOrDefault(x => x.Uid == _rolesService.SecRoleUidForOrgRoles[SecRoleLevel.MiddleAdmin])?.Uid == userUid;
            }
        }

        if (!right)
        {
            return false;
        }
        var _act = await _sphereContext.DocDocumentVersionAction
            .Include(x => x.DocVers.Doc)
            .FirstOrDefaultAsync(x => x.Id == actionId, ct);
        if (_act != null)
        {
            _act.InitiatorUid = userUid;
            // When the new initiator is the document author, the method returns true without
            // saving here. The change stays pending on the scoped context.
            if (isInitiator(_act))
                return true;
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
    
    /// <summary>
    /// The order matters: out-folder documents take their own path even when cancelled, and
    /// cancelled ones then return true without creating tasks.
    /// </summary>
    public async Task<bool> CreateDocActionsForRoles(int docVersionId, CancellationToken ct)
    {
        var version = await _sphereContext.DocVersion
            .AsNoTracking()
            .Include(x => x.Doc.LifeCycleStatus)
            .FirstOrDefaultAsync(x => x.Id == docVersionId, ct);

        if (version == null)
        {
            return false;
        }

        if (version.Doc?.OutFolderCaseUid != null)
        {
            return await CreateDocActionsForRolesFromOutFolder(docVersionId, ct);
        }

        if (version.Doc?.LifeCycleStatusId == (int)LifeCycleStatus.Canceled)
        {
            return true;
        }

        // For archived documents the start date falls back from the register folder date, to the
        // document's registration date, to now.
        var dateBegin = version.Doc?.LifeCycleStatusId == (int)LifeCycleStatus.Archive
            ? version.Doc?.Register.RegFolder?.RegDate ?? version.Doc.RegDate ?? DateTime.Now
            : DateTime.Now;

        return await UpdateActionsForRoles(docVersionId, dateBegin, ct);
    }

    /// <summary>
    /// Gives every ordinary task of the version (not ToRole, not ForSetRole, not deleted) the same
    /// start date. The first query lets the method return 0 early when there is nothing to update.
    /// </summary>
    public async Task<int?> PublishedDocumentUpdateActions(int docVersionId, DateTime dateBegin, CancellationToken ct)
    {
        var actionsCount = await _sphereContext.DocDocumentVersionAction
            .Where(x => x.DocVersId == docVersionId
                        && x.ToRole == false && x.ForSetRole == false
                        && x.IsDeleted == false)
            .CountAsync(ct);

        if (actionsCount == 0)
        {
            return 0;
        }

        var actionIds = await _sphereContext.DocDocumentVersionAction
            .Where(x => x.DocVersId == docVersionId
                        && x.ToRole == false && x.ForSetRole == false
                        && x.IsDeleted == false)
            .Select(x => x.Id)
            .ToListAsync(ct);

        // Caches are refreshed only while count is below 25, so only the first 24 updated tasks
        // trigger invalidation. A version with 100 tasks updates all 100 and invalidates for 24.
        const int countActionsForTasks = 25;

        var count = 0;
        foreach(var actionId in actionIds)
        {
            var updated = await SetDateBegin(actionId, dateBegin, ct);
            if (updated)
            {
                count++;
                if (count < countActionsForTasks)
                {
                    await foreach (var task in GetInvalidateRollUpTasks(
                                       _sphereContext.DocDocumentVersionAction.First(x => x.Id == actionId)))
                            {
                                _ = task;
                            }
                }
            }
        }
        
        return count;
    }

    /// <summary>
    /// Logs and returns false for a missing action instead of throwing. A null dateBegin clears the
    /// start date.
    /// </summary>
    private async Task<bool> SetDateBegin(int actionId, DateTime? dateBegin, CancellationToken ct)
    {
        var _act = await _sphereContext.DocDocumentVersionAction
            .FirstOrDefaultAsync(x => x.Id == actionId);
        
        if (_act == null)
        {
            _logger.LogError("SetDateBegin: action doesn't exist: {actionId}, {dateBegin}", actionId, dateBegin);
            return false;
        }
    
        _act.DateBegin = dateBegin;
        var state = await _sphereContext.SaveChangesAsync(ct);
            
        return state == 1;
    }

    /// <summary>
    /// Clears start dates on ordinary tasks unless authorUid authored them. The explicit null test
    /// is needed because a null AuthorUid would not satisfy the != comparison in SQL. Returns the
    /// number of rows changed.
    /// </summary>
    public async Task<int?> UnPublishedDocumentUpdateActions(int docVersId, Guid authorUid, CancellationToken ct)
    {
        var count = await _sphereContext.DocDocumentVersionAction
        .Where(x => x.DocVersId == docVersId
                && (x.AuthorUid == null || x.AuthorUid != authorUid)
                && x.ToRole == false && x.ForSetRole == false
                && x.IsDeleted == false)
        .ExecuteUpdateAsync(x => x
                                    .SetProperty(x => x.DateBegin, (DateTime?)null),
                            ct
        );
        return count;
    }

    /// <summary>
    /// Pages over distinct document uids of last-version type-23 letters where the user started
    /// open, dated and undeleted tasks. One representative task is then loaded for each letter.
    /// </summary>
    public async Task<IEnumerable<DocVersionActionView>> GetLettersWithNotDoneActionsFromUserLazy(LazyLoadArgs args, Guid userUid, CancellationToken ct)
    {
        var letters = await _sphereContext.DocDocumentVersionAction
            .Where(x => x.DateBegin != null && x.DateEnd == null && !x.IsDeleted && x.InitiatorUid == userUid)
            .Where(x => x.DocVers.TypeId == 23)
            .Where(x => x.DocVers.Doc.IsLastVersion == true)
            .GroupBy(x => x.DocVers.DocUid)
            .Select(x => x.Key)
            .Paginate(args)
            .ToListAsync(ct);

        var result = new List<DocVersionActionView>();
        foreach (var doc in letters)
        {
            // Prefers the version's last comment task, then the most recent document status date,
            // then the highest Id. Only versions with VersionStatusId 1 are considered.
            var action = await _sphereContext.DocDocumentVersionAction
                .Include(x => x.DocVers.Doc.Versions)
                .Where(x => x.DocVers.DocUid == doc && x.DateBegin != null && x.DateEnd == null && !x.IsDeleted && x.InitiatorUid == userUid)
                .Where(x => x.DocVers.VersionStatusId == 1)
                .OrderByDescending(x => x.Id == x.DocVers.LastCommentActionId)
                .ThenByDescending(x => x.DocVers.Doc.StatusDate)
                .ThenByDescending(x => x.Id)
                .Select(x => x.Id)
                .FirstOrDefaultAsync(ct);

            var fullAction = await _sphereContext.DocDocumentVersionAction
                .AsNoTracking()
                .Include(x => x.ResponsibleOrgRole.Role)
                .Include(x => x.InitiatorOrgRole.Role)
                .Include(x => x.CompleteAuthorOrgRole.Role)
                .Include(x => x.AuthorOrgRole.Role)
                .Include(x => x.Children)
                .Include(x => x.Types)
                .Include(x => x.DocVers.Doc.Versions)
                .Include(x => x.DocVers.Doc.ReceiveType)
                .Include(x => x.DocVers.Doc.LifeCycleStatus)
                .Include(x => x.DocVers.NomenclatureNumberNavigation)
                .Include(x => x.DocVers.Doc.OutFolderCase)
                .Include(x => x.DocVers.OrgRegister.OrgDictNavigation.OrgDepartment)
                .Where(x => x.Id == action)
                .FirstOrDefaultAsync(ct);
            // Related collections and back-references are emptied or cleared before returning,
            // which keeps the result small and leaves fewer nested graphs to serialize.
            if (fullAction.RollUpUser != null)
            {
                fullAction.RollUpUser.Contacts = new List<OrgUserContact>();
                fullAction.RollUpUser.SecRoles = new List<SecRole>();
            }

            fullAction.DocVers.OrgRegister.OrgDictNavigation.Contacts = new List<OrgDictContact>();

            fullAction.DocVers.Clear();
            foreach (var version in fullAction.DocVers.Doc.Versions)
            {
                version.Clear();
            }

            if (fullAction.ResponsibleOrgRole != null)
            {
                fullAction.ResponsibleOrgRole.OrgDict.Contacts = new List<OrgDictContact>();
                // Title, position and user are copied onto the role entity, so callers read them
                // from Role.
                fullAction.ResponsibleOrgRole.Role.Title = fullAction.ResponsibleOrgRole.OrgDict.OrgName;
                fullAction.ResponsibleOrgRole.Role.Position = fullAction.ResponsibleOrgRole.OrgPos;
                fullAction.ResponsibleOrgRole.Role.User = fullAction.ResponsibleUser;
            }

            if (fullAction.CompleteAuthorOrgRole != null)
            {
                fullAction.CompleteAuthorOrgRole.OrgDict.Contacts = new List<OrgDictContact>();
                fullAction.CompleteAuthorOrgRole.Role.Title = fullAction.CompleteAuthorOrgRole.OrgDict.OrgName;
                fullAction.CompleteAuthorOrgRole.Role.Position = fullAction.CompleteAuthorOrgRole.OrgPos;
                fullAction.CompleteAuthorOrgRole.Role.User = fullAction.CompleteAuthorUser;
            }

            if (fullAction.AuthorOrgRole != null)
            {
                fullAction.AuthorOrgRole.OrgDict.Contacts = new List<OrgDictContact>();
                fullAction.AuthorOrgRole.Role.Title = fullAction.AuthorOrgRole.OrgDict.OrgName;
                fullAction.AuthorOrgRole.Role.Position = fullAction.AuthorOrgRole.OrgPos;
                fullAction.AuthorOrgRole.Role.User = fullAction.AuthorUser;
            }

            if (fullAction.InitiatorOrgRole != null)
            {
                fullAction.InitiatorOrgRole.OrgDict.Contacts = new List<OrgDictContact>();
                fullAction.InitiatorOrgRole.Role.Title = fullAction.InitiatorOrgRole.OrgDict.OrgName;
                fullAction.InitiatorOrgRole.Role.Position = fullAction.InitiatorOrgRole.OrgPos;
                fullAction.InitiatorOrgRole.Role.User = fullAction.InitiatorUser;
            }

            if (fullAction.ResponsibleUser != null)
            {
                fullAction.ResponsibleUser.Contacts = new List<OrgUserContact>();
                fullAction.ResponsibleUser.SecRoles = new List<SecRole>();
            }

            if (fullAction.CompleteAuthorUser != null)
            {
                fullAction.CompleteAuthorUser.Contacts = new List<OrgUserContact>();
                fullAction.CompleteAuthorUser.SecRoles = new List<SecRole>();
            }

            if (fullAction.AuthorUser != null)
            {
                fullAction.AuthorUser.Contacts = new List<OrgUserContact>();
                fullAction.AuthorUser.SecRoles = new List<SecRole>();
            }

            if (fullAction.InitiatorUser != null)
            {
                fullAction.InitiatorUser.Contacts = new List<OrgUserContact>();
                fullAction.InitiatorUser.SecRoles = new List<SecRole>();
            }
            result.Add(fullAction);
        }

        return result;
    }

    /// <summary>
    /// Counts one entry per letter in the requested page, limited by pagination in the same way as
    /// the list above.
    /// </summary>
    public async Task<int?> GetLettersWithNotDoneActionsFromUserCountLazy(LazyLoadArgs args, Guid userUid, CancellationToken ct)
    {
        var count = await _sphereContext.DocDocumentVersionAction
            .Where(x => x.DateBegin != null && x.DateEnd == null && !x.IsDeleted && x.InitiatorUid == userUid)
            .Where(x => x.DocVers.TypeId == 23)
            .Where(x => x.DocVers.Doc.IsLastVersion == true)
            .GroupBy(x => x.DocVers.DocUid)
            .Paginate(args)
            .CountAsync();

        return count;
    }
}
