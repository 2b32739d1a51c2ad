using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Manager.Models;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Pelrinor.Sphere.Api.Main.Utils;
using Pelrinor.Sphere.Api.Main.Utils.Parameters;
using Pelrinor.Sphere.Api.Manager.Models.ActionsPanel;
using Pelrinor.Sphere.Api.Manager.Models.Query;
using Pelrinor.Sphere.Api.Manager.Models.SideBar;
using Pelrinor.Sphere.Api.RabbitMq.DataManager.Action;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PageResults.LazyLoad;
using Pelrinor.Sphere.Api.LazyLoad;

namespace Pelrinor.Sphere.Api.Main.Services.Actions.Repository;

[SphereService(ServiceLifetime.Scoped)]
public partial class ActionsRepository
{
    /// <summary>
    /// Получение списка писем с невыполненными поручениями от пользователя
    /// </summary>
    public async Task<IEnumerable<DocVersionActionView>?> GetActions(Guid userUid, LazyLoadArgs args, CancellationToken ct)
    {
        try
        {
            // The list includes initiators the user substitutes for under staff substitution, so
            // their unfinished actions show up too.
            var withSubs = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Staff,ct);
            // IsDone != true also keeps actions whose IsDone is null. DateEnd must be set. The
            // InitiatorUid null check has to come before .Value, and Contains becomes an SQL IN
            // over the substitution list.
            var query = _sphereContext.DocLetterView.AsNoTracking()
                .Join(_sphereContext.DocDocumentVersionActionView.AsNoTracking(), letter => letter.VersId, action => action.DocumentVersionId, (letter, action) => new
                {
                    letter,
                    action
                })
                .Where(item => item.action.IsDone != true && item.action.DateEnd != null && item.action.InitiatorUid != null && withSubs.Contains(item.action.InitiatorUid.Value)).Select(item => new DocVersionActionView()
                {
                    Id = item.action.Id,
                    ControlTypeId = item.action.ControlTypeId,
                    TrackTypeId = item.action.TrackTypeId,
                    ResponsibleName = item.action.ResponsibleName,
                    DateEnd = item.action.DateEnd,
                    Doc = item.letter,
                });
            return await query.LazyLoadAsync(args, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения списка писем с невыполненными поручениями от пользователя {userUid}");
            // Null on any failure tells the caller something went wrong. An empty sequence means
            // the user has no matching actions.
            return null;
        }
    }

    /// <summary>
    /// Получение кол-ва писем с невыполненными поручениями от пользователя
    /// </summary>
    public async Task<int?> GetActionsCountAsync(Guid userUid, LazyLoadArgs args, CancellationToken ct)
    {
        try
        {
            // This must use the same substitution list and filter as GetActions, or the count will
            // not match the listed rows.
            var withSubs = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Staff,ct);
            var query = _sphereContext.DocLetterView.AsNoTracking()
                .Join(_sphereContext.DocDocumentVersionActionView.AsNoTracking(), letter => letter.VersId, action => action.DocumentVersionId, (letter, action) => new
                {
                    letter,
                    action
                })
                .Where(item => item.action.IsDone != true && item.action.DateEnd != null && item.action.InitiatorUid !=null && withSubs.Contains(item.action.InitiatorUid.Value)).Select(item => new DocVersionActionView()
                {
                    Id = item.action.Id,
                    ControlTypeId = item.action.ControlTypeId,
                    TrackTypeId = item.action.TrackTypeId,
                    ResponsibleName = item.action.ResponsibleName,
                    DateEnd = item.action.DateEnd,
                    Doc = item.letter
                });
            
            // The count is taken with the same lazy-load arguments, so filters in args narrow it
            // the same way as the page.
            int count = await query.LazyGetCountAsync(args, ct);

            return count;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения кол-ва писем с невыполненными поручениями от пользователя {userUid}");
            return null;
        }
    }

    /// <summary>
    /// Получить срез списка писем с невыполненными поручениями для руководителей с количеством всей очереди
    /// </summary>
    /// <returns>Pair(количество всех писем).Pair(срез списка писем)</returns>
    public async Task<Pair<int, IEnumerable<DocVersionActionView>>?> GetActionsManagerQueueAsync(LazyLoadArgs args,
        CancellationToken ct)
    {
        try
        {
            var query = GetActionsBaseQuery();
            
            // The query is run twice, once for the page and once for the total. These are two
            // round trips, so rows changing in between can make the count disagree with the page.
            var reports = await query
                .LazyLoadAsync(args, ct);

            // The total covers the whole filtered queue, not just the page. For example, 5 rows
            // shown with a count of 42.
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
    /// This is like the manager queue but built on the finished-actions base query.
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
    /// This is the open queue narrowed by responsibleUid through the base query overload.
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
    /// This is the finished queue narrowed by responsibleUid.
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

    /// <summary>
    /// Records a plan comment. It returns null when the version or the action is missing, and true
    /// once saved. Exceptions are not caught here and reach the caller.
    /// </summary>
    public async Task<bool?> AddActionCommentAsync(long versId, ActionsCommentsRequest actionsComments, DateUpdate entity,
        Guid resolutionAuthorUid, string resolutionAuthor)
    {
        var vers = _sphereContext.DocDocumentVersions.FirstOrDefault(e => e.Id == versId);
        if (vers == null)
            return null;

        var action = _sphereContext.DocDocumentVersionAction.FirstOrDefault(e => e.Id == actionsComments.ActionId);
        if (action == null)
            return null;
        // An empty comment clears ResultComment to null. A whitespace-only comment is stored as
        // is.
        action.ResultComment = String.IsNullOrEmpty(actionsComments.ResultComment) ? null : actionsComments.ResultComment;
        action.Updated = entity.Date;
        action.UpdatedBy = entity.Uid;
        // Every call adds a history row even when the text repeats. ParentVersId is copied so
        // comments can be grouped by the parent version.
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

        // One SaveChangesAsync persists both the action update and the new comment row together.
        await _sphereContext.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Records a fact comment. The null and true results follow the same rules as
    /// AddActionCommentAsync.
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

        // The text is trimmed before storing, so a whitespace-only comment clears ResultComment to
        // null.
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

        // The action change and the history row are saved in a single call.
        await _sphereContext.SaveChangesAsync();
        return true;
    }
}
