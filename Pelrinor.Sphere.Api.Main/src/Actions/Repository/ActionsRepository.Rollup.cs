/*
 * Keeps per-user document rollup counters in step with a changed action, and lists the actions
 * assigned to a user together with their letters. UpdateRollup is an async iterator that yields
 * one rollup invalidation task for each counter the action touches; nothing runs until the caller
 * enumerates it, and the caller must await the yielded tasks. GetUserActionsAsync gets a user list
 * from the substitutions service, joins letters to actions, pages the result through
 * LazyLoadAsync, fills letter data on the page and returns it, or logs and returns null on any
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Actions.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public partial class ActionsRepository
    {
        /// <summary>
        /// Counters change only when the action's version passes CheckPublished. Responsible-side
        /// and initiator-side branches are independent, so one action yields up to five responsible
        /// tasks and up to three initiator tasks, eight at most.
        /// </summary>
        public async IAsyncEnumerable<Task> UpdateRollup(DocDocumentVersionAction action)
        {
            if (action.DocumentVersionId.HasValue && await CheckPublished(action.DocumentVersionId.Value))
            {
                // Dates compare by local calendar day only. An action beginning tomorrow, or
                // already done, yields nothing for the responsible user.
                if (action.ResponsibleUid != null && action.DateBegin.HasValue && action.DateBegin.Value.Date <= DateTime.Now.Date && !action.IsDone)
                {
                    yield return _rollUpService.InvalidateDocRollUp(action.ResponsibleUid.Value, x => x.UnHandledLettersForMe);

                    yield return _rollUpService.InvalidateDocRollUp(action.ResponsibleUid.Value, x => x.UnassignedLettersForMe);

                    if (!action.IsRead)
                    {
                        yield return _rollUpService.InvalidateDocRollUp(action.ResponsibleUid.Value, x => x.NewLettersForMe);
                    }

                    // A deadline of today already counts as expired, because the test is DateEnd
                    // on or before today.
                    if (action.DateEnd.HasValue && action.DateEnd.Value.Date <= DateTime.Now.Date)
                    {
                        yield return _rollUpService.InvalidateDocRollUp(action.ResponsibleUid.Value, x => x.UnHandledLettersForMeExpires);
                    }

                    // The ready counter applies only to Instruct actions, even though IsReady may
                    // be set on other types.
                    if (action.IsReady && action.TrackTypeId == (int)ActionControlType.Instruct)
                    {
                        yield return _rollUpService.InvalidateDocRollUp(action.ResponsibleUid.Value, x => x.UnHandledLettersForMeReady);
                    }
                }


                // Unlike the responsible branch, this one does not require DateBegin to have
                // arrived, only to be present.
                if (action.InitiatorUid != null && action.DateBegin.HasValue && !action.IsDone)
                {
                    // At most one of these three branches matches; any other track type yields no
                    // per-type initiator counter.
                    if (action.TrackTypeId == (int)ActionControlType.Delegate)
                    {
                        yield return _rollUpService.InvalidateDocRollUp(action.InitiatorUid.Value, x => x.UnHandledLettersFromMeDelegate);
                    }
                    else if (action.TrackTypeId == (int)ActionControlType.Instruct)
                    {
                        yield return _rollUpService.InvalidateDocRollUp(action.InitiatorUid.Value, x => x.UnHandledLettersFromMe);
                    }
                    else if (action.TrackTypeId == (int)ActionControlType.Familiarize)
                    {
                        yield return _rollUpService.InvalidateDocRollUp(action.InitiatorUid.Value, x => x.UnHandledLettersFromMeInform);
                    }

                    if (action.IsReady && action.TrackTypeId == (int)ActionControlType.Instruct)
                    {
                        yield return _rollUpService.InvalidateDocRollUp(action.InitiatorUid.Value, x => x.UnHandledLettersFromMeReady);
                    }

                    // The initiator's expired counter covers only Instruct actions, while the
                    // responsible side counts expiry for every type.
                    if (action.DateEnd.HasValue && action.DateEnd.Value.Date <= DateTime.Now.Date && action.TrackTypeId == (int)ActionControlType.Instruct)
                    {
                        yield return _rollUpService.InvalidateDocRollUp(action.InitiatorUid.Value, x => x.UnHandledLettersFromMeExpires);
                    }
                }
            }
        }


        public async Task<IEnumerable<DocVersionActionView>> GetUserActionsAsync
            (Guid userUid,
            bool? isDone,
            bool? isRead,
            LazyLoadArgs args,
            CancellationToken ct)
        {
            try
            {
                // The returned list filters actions by responsible user in the query below, where
                // Contains is matched against each action's ResponsibleUid.
                var withSubs = await _substitutionsService.GetForSubUsersList
                    (userUid,
                    SubstitutionTypes.Actions,
                    ct);

                // Keeps only the actual version of each letter with IsReady set and a non-null
                // initiator. A null isDone or isRead disables that filter, so null/null returns
                // both done and open, read and unread actions.
                var actionsQueryByCustomUser = _sphereContext.DocLetterView
                    .AsNoTracking()
                    .Join(_sphereContext.DocVersionActionView
                        .AsNoTracking(), letter => letter.VersId, action => action.DocVersionId,
                        (letter, action) => new

                        {
                            letter,
                            action,
                        })
                    .Where(x => x.letter.VersId == x.letter.ActualVersionId
                                && x.letter.IsReady == true
                                && ((isDone == null) || (x.action.IsDone == isDone))
                                && ((isRead == null) || (x.action.IsRead == isRead))
                                && x.action.InitiatorUid != null
                                && withSubs.Contains((Guid)x.action.ResponsibleUid))
                    .Select(h => new DocVersionActionView
                    {
                        Id = h.action.Id,
                        ControlTypeId = h.action.ControlTypeId,
                        ResponsibleTypeId = h.action.ResponsibleTypeId,
                        InitiatorName = h.action.InitiatorName,
                        InitiatorUid = h.action.InitiatorUid,
                        TrackTypeId = h.action.TrackTypeId,
                        TypeId = h.action.TypeId,
                        DateBegin = h.action.DateBegin,
                        DateEnd = h.action.DateEnd,
                        ResponsibleName = h.action.ResponsibleName,
                        Comment = h.action.Comment,
                        DateReady = h.action.DateReady,
                        CommentReady = h.action.CommentReady,
                        ResponsibleUid = h.action.ResponsibleUid,
                        Doc = h.letter,
                        IsReady = h.action.IsReady,
                        IsRead = h.action.IsRead,
                        IsDone = h.action.IsDone,
                        DocVersionId = h.action.DocVersionId,    
                        Marker = h.action.Marker,
                    });

                // The query is composed lazily and runs only here, with paging taken from args.
                var result = await LazyLoadExtension.LazyLoadAsync(
                    actionsQueryByCustomUser,
                    args,
                    ct);
                // Runs on the already loaded page, passing each action's Doc, so only letters on
                // the returned page are filled.
                await _lettersService.FillLetterData(result.Select(x => x.Doc),
                        ct: ct);

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка получения списка поручений");
                // Every failure, cancellation included, comes back as null rather than an
                // exception, so callers must check for null.
                return null;
            }
        }
        
    }
}
