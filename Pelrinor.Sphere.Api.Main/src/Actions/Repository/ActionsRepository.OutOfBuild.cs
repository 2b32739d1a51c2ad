/*
 * Repository code over sphereContext for document-version actions. It creates, copies,
 * soft-deletes and re-dates actions, sets up per-role actions for a version, pages letter and
 * manager queues, and records plan and fact comments. The write paths follow one order: stage or
 * change the entity, call SaveChangesAsync, reload the view row through GetDocVersionActionViews,
 * then fully enumerate GetInvalidateRollUpTasks for the touched action. Notifications are started
 * and not awaited. The queue methods build one base query and run both LazyLoadAsync and
 * LazyLoadGetCountAsync on it; on any exception they log and return null.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Actions.Repository;

/// <summary>
/// Members of ActionsRepository written against another data model than sphereContext's (org roles on
/// actions, action types and children, soft deletion, life cycle statuses, comments and resolutions,
/// manager queues). They are kept out of the build (README); ActionsService calls the pieces that do
/// the same jobs over DocDocumentVersionAction.
/// </summary>
public partial class ActionsRepository
{
    /// <summary>
    /// InitiatorOrgRole and Type must be set on the incoming view; the code dereferences both
    /// without checks. The Author fields fall back to the initiator when they are null.
    /// </summary>
    public async Task<DocVersionActionView> AddAction(DocVersionActionView action, bool notify, CancellationToken ct)
    {
        // SpecifyKind keeps the ticks of each date and only sets its Kind to Unspecified; a null
        // date stays null. Exactly one type row is created, taken from Type and the priority and
        // control fields.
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

        // Saving first gives newAction its database Id, which the view lookup below needs.
        await _sphereContext.DocDocumentVersionAction.AddAsync(newAction, ct);
        await _sphereContext.SaveChangesAsync(ct);
        // The view row is read back synchronously by Id, so the result has the view's columns
        // rather than the entity's.
        var result = GetDocVersionActionViews().FirstOrDefault(x => x.Id == newAction.Id);
        // The loop drives the async sequence to its end; each yielded item is discarded.
        await foreach (var task in GetInvalidateRollUpTasks(newAction))
        {
            _ = task;
        }
        // DocVersionId must have a value here. Notification happens only when the caller asks for
        // it and CheckPublished reports the version as published.
        if (notify && await CheckPublished(action.DocVersionId!.Value))
        {
            // Runs without being awaited, so AddAction returns before notification finishes; the
            // continuation only logs a failure.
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
    /// actionId must point to an existing action: _act is used without a null check.
    /// </summary>
    public async Task<DocVersionActionView> CopyAction(int actionId, string comment, DateTime? dateEnd, bool closeOld, bool notify, CancellationToken ct)
    {
        var _act = await _sphereContext.DocDocumentVersionAction
            .AsNoTracking()
            .Include(x => x.Types)
            .FirstOrDefaultAsync(x => x.Id == actionId, ct);
        // With types present, the name becomes "<responsible role>: <comment>". Without types,
        // the comment goes on a new line under the old name.
        var name = (_act.Types != null && _act.Types.Count > 0) ?
                _act.ResponsibleRole + ": " + comment
                : _act.Name + System.Environment.NewLine + comment;
        // The copy starts now with the given dateEnd. The author fields are taken from the
        // original's initiator and ExternalId holds the comment. ResponsibleRole is cleared, and
        // each type is copied with IsControl set to false. With types present, ResponsibleRole
        // "Head" and comment "see" give the name "Head: see".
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
        
        // Only staged here; it is written by the first SaveChangesAsync that follows on the same
        // context.
        await _sphereContext.DocDocumentVersionAction.AddAsync(newAct, ct);
        if (closeOld)
        {
            // Matches by the original's Id and only while its DateEnd is null, so the list holds
            // zero or one id.
            var oldActionIds = await _sphereContext.DocDocumentVersionAction
                .Where(x => x.Id == actionId && x.DateEnd == null)
                .Select(x => x.Id)
                .ToListAsync(ct);
            foreach (var act in oldActionIds)
            {
                // DeleteAction calls SaveChangesAsync itself, so this save also writes the staged
                // copy.
                await DeleteAction(act, ct);
            }
        }

        // Writes the copy when closeOld is false or no open original matched.
        await _sphereContext.SaveChangesAsync(ct);
        var result = GetDocVersionActionViews().FirstOrDefault(x => x.Id == newAct.Id);
        await foreach (var task in GetInvalidateRollUpTasks(newAct))
        {
            _ = task;
        }

        // A null DocVersId is passed as 0.
        if (notify && await CheckPublished(newAct.DocVersId.GetValueOrDefault()))
        {
            // Started without a continuation, so a failure of this notification is not logged
            // here.
            _ = NotifyAddActionResponsible(result);
        }
        return result;
    }

    /// <summary>
    /// IgnoreQueryFilters lets this find rows that the context's filters would hide, including rows
    /// already marked deleted. A missing id makes _act null.
    /// </summary>
    public async Task<bool> DeleteAction(int actionId, CancellationToken ct)
    {
        var _act = await _sphereContext.DocDocumentVersionAction
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(x => x.Id == actionId, ct);
        // Soft deletion: the row stays in the table with IsDeleted set.
        _act.IsDeleted = true;
        var state = await _sphereContext.SaveChangesAsync(ct);

        // Roll-up invalidation runs only for versions whose DocVers has no OutFolderCaseUid.
        if(_act.DocVers.OutFolderCaseUid == null)
        {
            await foreach (var task in GetInvalidateRollUpTasks(_act))
            {
                _ = task;
            }
        }

        // True only when SaveChangesAsync reports exactly one written row.
        return state == 1;
    }

    public async Task<int?> ReturnToInitiatorNotDoneActionsForUser(Guid userUid, CancellationToken ct)
    {
        // Selects active actions where the user is both responsible and the RollUpUid.
        var activeActions = await _sphereContext.DocDocumentVersionAction
            .Where(x => x.ResponsibleUid == userUid && x.IsActive && x.RollUpUid == userUid)
            .Select(x => x.Id).ToListAsync();
        int count = 0;
        // Returns each action on its own and counts only the calls that report success. Example: 3
        // actions with one failure give 2.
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

    public async Task<bool> CreateDocActionsForRoles(int docVersionId, CancellationToken ct)
    {
        var version = await _sphereContext.DocVersion
            .AsNoTracking()
            .Include(x => x.Doc.LifeCycleStatus)
            .Include(x => x.Doc.Register.RegFolder)
            .FirstOrDefaultAsync(x => x.Id == docVersionId, ct);

        // An unknown version gives false and nothing is created.
        if (version == null)
        {
            return false;
        }

        // Versions whose document has an OutFolderCaseUid are handled entirely by
        // CreateDocActionsForRolesFromOutFolder.
        if (version.Doc?.OutFolderCaseUid != null)
        {
            return await CreateDocActionsForRolesFromOutFolder(docVersionId, ct);
        }

        // A canceled document counts as success, but no actions are created.
        if (version.Doc?.LifeCycleStatusId == (int)LifeCycleStatus.Canceled)
        {
            return true;
        }

        // Archived documents use the register folder's RegDate, then the document's RegDate, then
        // the current time. Example: archive with no folder date and Doc.RegDate set uses
        // Doc.RegDate. Every other status uses the current time.
        var dateBegin = version.Doc?.LifeCycleStatusId == (int)LifeCycleStatus.Archive
            ? version.Doc?.Register?.RegFolder?.RegDate ?? version.Doc.RegDate ?? DateTime.Now
            : DateTime.Now;

        return await UpdateActionsForRoles(docVersionId, dateBegin, ct);
    }

    public async Task<int?> PublishedDocumentUpdateActions(int docVersionId, DateTime dateBegin, CancellationToken ct)
    {
        // Counts the version's undeleted actions that are neither ToRole nor ForSetRole; zero
        // returns 0 before any ids are loaded.
        var actionsCount = await _sphereContext.DocDocumentVersionAction
            .Where(x => x.DocVersId == docVersionId
                        && x.ToRole == false && x.ForSetRole == false
                        && x.IsDeleted == false)
            .CountAsync(ct);

        if (actionsCount == 0)
        {
            return 0;
        }

        // Same filter as the count, this time returning ids.
        var actionIds = await _sphereContext.DocDocumentVersionAction
            .Where(x => x.DocVersId == docVersionId
                        && x.ToRole == false && x.ForSetRole == false
                        && x.IsDeleted == false)
            .Select(x => x.Id)
            .ToListAsync(ct);

        // Caps how many updated actions get roll-up invalidation.
        const int countActionsForTasks = 25;

        var count = 0;
        foreach(var actionId in actionIds)
        {
            var updated = await SetDateBegin(actionId, dateBegin, ct);
            if (updated)
            {
                count++;
                // The check follows the increment, so only updated actions 1 to 24 are
                // invalidated. Example: 30 updated actions give 24 invalidations and a return
                // value of 30.
                if (count < countActionsForTasks)
                {
                    // First loads the action synchronously and fails if the row is missing.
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
    /// Pages over distinct document uids of last-version type-23 letters where the user started
    /// open, dated and undeleted tasks on versions with VersionStatusId 1. One representative task
    /// is then loaded for each letter.
    /// </summary>
    public async Task<IEnumerable<DocVersionActionView>> GetLettersWithNotDoneActionsFromUserLazy(LazyLoadArgs args, Guid userUid, CancellationToken ct)
    {
        // Yields distinct DocUid keys, one per letter, and Paginate(args) limits them to the
        // requested page.
        var letters = await _sphereContext.DocDocumentVersionAction
            .Where(x => x.DateBegin != null && x.DateEnd == null && !x.IsDeleted && x.InitiatorUid == userUid)
            .Where(x => x.DocVers.TypeId == 23)
            .Where(x => x.DocVers.Doc.IsLastVersion == true)
            .Where(x => x.DocVers.VersionStatusId == 1)
            .GroupBy(x => x.DocVers.DocUid)
            .Select(x => x.Key)
            .Paginate(args)
            .ToListAsync(ct);

        var result = new List<DocVersionActionView>();
        // Each letter costs two more queries: one to pick the representative action's id and one
        // to load its full graph.
        foreach (var doc in letters)
        {
            // Descending order on a bool puts the action that equals the version's
            // LastCommentActionId first. Ties go to the latest document StatusDate, then to the
            // highest Id.
            var action = await _sphereContext.DocDocumentVersionAction
                .Include(x => x.DocVers.Doc.Versions)
                .Where(x => x.DocVers.DocUid == doc && x.DateBegin != null && x.DateEnd == null && !x.IsDeleted && x.InitiatorUid == userUid)
                .Where(x => x.DocVers.VersionStatusId == 1)
                .OrderByDescending(x => x.Id == x.DocVers.LastCommentActionId)
                .ThenByDescending(x => x.DocVers.Doc.StatusDate)
                .ThenByDescending(x => x.Id)
                .Select(x => x.Id)
                .FirstOrDefaultAsync(ct);

            // Loaded without tracking, so the edits below change only the returned objects and are
            // never saved.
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
            // Contact and security-role collections are replaced with empty lists, so they reach
            // the caller empty.
            if (fullAction.RollUpUser != null)
            {
                fullAction.RollUpUser.Contacts = new List<OrgUserContact>();
                fullAction.RollUpUser.SecRoles = new List<SecRole>();
            }

            // DocVers.OrgRegister and its OrgDictNavigation must be loaded and non-null here.
            fullAction.DocVers.OrgRegister.OrgDictNavigation.Contacts = new List<OrgDictContact>();

            // Clear is called on the action's version and then on each version of its document.
            fullAction.DocVers.Clear();
            foreach (var version in fullAction.DocVers.Doc.Versions)
            {
                version.Clear();
            }

            // For each of the four org roles, the role's Title gets the organisation name, its
            // Position gets OrgPos, and its User gets the matching user of the action.
            if (fullAction.ResponsibleOrgRole != null)
            {
                fullAction.ResponsibleOrgRole.OrgDict.Contacts = new List<OrgDictContact>();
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

            // The four users get the same trimming as RollUpUser above.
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

    public async Task<int?> GetLettersWithNotDoneActionsFromUserCountLazy(LazyLoadArgs args, Guid userUid, CancellationToken ct)
    {
        // Same filters and grouping as the lazy list, counted as DocUid groups after
        // Paginate(args) is applied.
        var count = await _sphereContext.DocDocumentVersionAction
            .Where(x => x.DateBegin != null && x.DateEnd == null && !x.IsDeleted && x.InitiatorUid == userUid)
            .Where(x => x.DocVers.TypeId == 23)
            .Where(x => x.DocVers.Doc.IsLastVersion == true)
            .Where(x => x.DocVers.VersionStatusId == 1)
            .GroupBy(x => x.DocVers.DocUid)
            .Paginate(args)
            .CountAsync();

        return count;
    }

    public async Task<DocVersionActionView?> GetActionAsync(int actionId, CancellationToken ct)
    {
        // AddExecuteUserFilter limits the view to rows visible to the current user, so an action
        // hidden from that user also returns null.
        DocVersionActionView? action = await _sphereContext.DocVersionActionView
            .AddExecuteUserFilter(_usersService.User, _sphereContext)
            .AsNoTracking()
            .FirstOrDefaultAsync(act => act.Id == actionId, ct);

        return action;
    }

    /// <summary>
    /// Получить срез списка писем с невыполненными поручениями для руководителей с количеством всей очереди
    /// </summary>
    /// <returns>Pair(количество всех писем).Pair(срез списка писем)</returns>
    public async Task<Pair<int, IEnumerable<DocVersionActionView>>?> GetActionsManagerQueueAsync(LazyLoadArgs args,
        CancellationToken ct)
    {
        // The same IQueryable serves both the page and the count, so the two always share one
        // filter; each call runs its own database query.
        try
        {
            var query = GetActionsBaseQuery();
            
            var reports = await query
                .LazyLoadAsync(args, ct);

            var count = await query.LazyLoadGetCountAsync(args, ct);
            
            return new Pair<int, IEnumerable<DocVersionActionView>>(count, reports);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения списка писем с невыполненными поручениями");
            return null;
        }
    }

    /// <summary>
    /// Same shape as GetActionsManagerQueueAsync, built on GetActionsFinBaseQuery.
    /// </summary>
    public async Task<Pair<int, IEnumerable<DocVersionActionView>>?> GetActionsFinishedManagerQueueAsync(LazyLoadArgs args,
        CancellationToken ct)
    {
        try
        {
            var query = GetActionsFinBaseQuery();

            var reports = await query
                .LazyLoadAsync(args, ct);

            var count = await query.LazyLoadGetCountAsync(args, ct);

            return new Pair<int, IEnumerable<DocVersionActionView>>(count, reports);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения списка писем с невыполненными поручениями");
            return null;
        }
    }

    /// <summary>
    /// Same shape as the manager queue, with the base query narrowed by responsibleUid.
    /// </summary>
    public async Task<Pair<int, IEnumerable<DocVersionActionView>>?> GetDelegateActionsQueue(
        LazyLoadArgs args,
        Guid responsibleUid,
        CancellationToken ct)
    {
        try
        {
            var query = GetActionsBaseQuery(responsibleUid);
            
            var reports = await query
                .LazyLoadAsync(args, ct);

            var count = await query.LazyLoadGetCountAsync(args, ct);
            
            return new Pair<int, IEnumerable<DocVersionActionView>>(count, reports);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения списка поручений с невыполненными поручениями");
            return null;
        }
    }

    /// <summary>
    /// Finished-queue counterpart of GetDelegateActionsQueue, built on GetActionsFinBaseQuery with
    /// responsibleUid.
    /// </summary>
    public async Task<Pair<int, IEnumerable<DocVersionActionView>>?> GetDelegateActionsFinishedQueue(
        LazyLoadArgs args,
        Guid responsibleUid,
        CancellationToken ct)
    {
        try
        {
            var query = GetActionsFinBaseQuery(responsibleUid);

            var reports = await query
                .LazyLoadAsync(args, ct);

            var count = await query.LazyLoadGetCountAsync(args, ct);

            return new Pair<int, IEnumerable<DocVersionActionView>>(count, reports);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения списка поручений с невыполненными поручениями");
            return null;
        }
    }

    public async Task<bool?> AddActionCommentAsync(long versId, ActionsCommentsRequest actionsComments, DateUpdate entity,
        Guid resolutionAuthorUid, string resolutionAuthor)
    {
        // Version and action are read synchronously; a missing version or a missing action returns
        // null without writing.
        var vers = _sphereContext.DocDocumentVersions.FirstOrDefault(e => e.Id == versId);
        if (vers == null)
            return null;

        var action = _sphereContext.DocDocumentVersionAction.FirstOrDefault(e => e.Id == actionsComments.ActionId);
        if (action == null)
            return null;
        // An empty comment is stored on the action as null, but the comment row below keeps the
        // text as received.
        action.ResultComment = String.IsNullOrEmpty(actionsComments.ResultComment) ? null : actionsComments.ResultComment;
        action.Updated = entity.Date;
        action.UpdatedBy = entity.Uid;
        // The AddPlan comment row and the action change are written together by the single save
        // that follows.
        _sphereContext.DocDocumentVersionActionsComments.Add(new DocDocumentVersionActionsComments()
        {
            DocumentVersionId = vers.Id,
            ParentVersId = vers.ParentVersId,
            ActionId = action.Id,
            Comment = actionsComments.ResultComment,
            Created = entity.Date,
            CreatedBy = entity.Uid,
            CommentTypeId = (int)ActionsCommentsTypes.AddPlan,
            ResolutionAuthor = resolutionAuthor,
            ResolutionAuthorUid = resolutionAuthorUid
        });

        await _sphereContext.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Fact counterpart of AddActionCommentAsync. ResultComment must be non-null because Trim is
    /// called on it directly.
    /// </summary>
    public async Task<bool?> AddActionCommentFactAsync(long versId, ActionsCommentsRequest actionsComments, DateUpdate entity,
        Guid resolutionAuthorUid, string resolutionAuthor)
    {
        var vers = _sphereContext.DocDocumentVersions.FirstOrDefault(e => e.Id == versId);
        if (vers == null)
            return null;

        var action = _sphereContext.DocDocumentVersionAction.FirstOrDefault(e => e.Id == actionsComments.ActionId);
        if (action == null)
            return null;

        // Example: "  done " is stored on the action as "done", while the comment row keeps "
        // done ".
        action.ResultComment = String.IsNullOrWhiteSpace(actionsComments.ResultComment.Trim()) 
            ? null : actionsComments.ResultComment.Trim();
        action.Updated = entity.Date;
        action.UpdatedBy = entity.Uid;
        _sphereContext.DocDocumentVersionActionsComments.Add(new DocDocumentVersionActionsComments()
        {
            DocumentVersionId = vers.Id,
            ParentVersId = vers.ParentVersId,
            ActionId = action.Id,
            Comment = actionsComments.ResultComment,
            Created = entity.Date,
            CreatedBy = entity.Uid,
            CommentTypeId = (int)ActionsCommentsTypes.AddFact,
            ResolutionAuthor = resolutionAuthor,
            ResolutionAuthorUid = resolutionAuthorUid
        });

        await _sphereContext.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Установка даты регистрации для последнего поручения по определенному письму
    /// </summary>
    /// <param name="actionId">Id поручения</param>
    /// <param name="ct">Токен отмены операции</param>
    /// <returns>Был ли обновлен объект</returns>
    public async Task<bool> UpdateLastActionDateEndSecretaryOn1(int actionId, CancellationToken ct)
    {
        try
        {
            // Follows the chain action, then solution through DocumentRegSolutionId, then version,
            // then document; any missing link logs a warning and returns false.
            var action = await _sphereContext.DocDocumentVersionAction.FirstOrDefaultAsync(x => x.Id == actionId, ct);
            if (action == null)
            {
                _logger.LogWarning($"Не найдено действие (поручение) по версии документа с id: {actionId}");
                return false;
            }

            var solution = _sphereContext.DocDocumentRegSolution.FirstOrDefault(x => x.Id == action.DocumentRegSolutionId);
            var documentVersion = solution != null ? _sphereContext.DocDocumentVersion.FirstOrDefault(x => x.Id == solution.VersionId) : null;
            var document = documentVersion != null ? _sphereContext.DocDocument.FirstOrDefault(x => x.Id == documentVersion.DocumentId) : null;
            if (document == null)
            {
                _logger.LogWarning($"Не найде документ по поручению, или резолюции с Id {actionId}");
                return false;
            }

            // With a registration date, SetAndMovingDateEndActions is called for the action with
            // that date, and its result is returned.
            if (document.DateRegistred.HasValue)
            {
                var result = await SetAndMovingDateEndActions(actionId, document.DateRegistred.Value, ct);
                if (result)
                    _logger.LogInformation($"Для поручения ({actionId}) установлены даты регистрации поручений (и всех подчиненных поручений) в том же письме равными {document.DateRegistred.Value}. Id письма: {document.Id}");

                return result;
            }

            _logger.LogWarning($"Для поручения ({actionId}) не установлены даты регистрации поручений (и всех подчиненных поручений) в том же письме, так как у письма ({document.DateRegistred.Value}). Id письма: {document.Id}");
        }
        catch (Exception ex)
        {
            // Any exception is logged with the action id, and the method falls through to return
            // false.
            _logger.LogError(ex, $"Ошибка установления дат исполнения поручений по определенной версии документа id: {actionId}");
        }

        return false;
    }
}
