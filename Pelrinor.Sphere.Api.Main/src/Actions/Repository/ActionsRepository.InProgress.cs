/*
 * Counts in-progress actions visible to a user through substitutions, and sets one start date on
 * every action of a document version. Both methods catch any exception, log it and return null, so
 * null means failure while 0 is a valid result. The count first loads the set of allowed
 * responsible user ids, then runs one joined query whose count is computed by LazyGetCountAsync
 * with the caller's lazy-load arguments.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Actions.Repository;

public partial class ActionsRepository
{
    /// <summary>
    /// isDone and isRead are optional filters where null skips the check, so passing null and false
    /// counts every unread action whether done or not.
    /// </summary>
    public async Task<int?> GetInProgressCount(bool? isDone, bool? isRead, Guid userUid, CancellationToken ct, LazyLoadArgs args)
    {
        try
        {
            // The returned collection is used only through Contains, so actions whose responsible
            // user is not in it are left out of the count.
            var withSubs = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Action, ct);

            // Only actions on a letter's current version (VersId equal to ActualVersionId), on a
            // ready letter and with a set initiator are counted, so an action on an older version
            // drops out even if every other filter matches.
            return await (from letter in _sphereContext.DocLetterView.AsNoTracking()
                          join action in _sphereContext.DocVersionActionView.AsNoTracking() on letter.VersId equals action.DocVersionId
                          where letter.VersId == letter.ActualVersionId
                              && letter.IsReady == true
                              && (isDone == null || action.IsDone == isDone)
                              && (isRead == null || action.IsRead == isRead)
                              && action.InitiatorUid != null && withSubs.Contains((Guid)action.ResponsibleUid)
                          select new DocVersionActionView
                          {
                              Id = action.Id,
                              ControlTypeId = action.ControlTypeId,
                              ResponsibleTypeId = action.ResponsibleTypeId,
                              InitiatorName = action.InitiatorName,
                              TrackTypeId = action.TrackTypeId,
                              TypeId = action.TypeId,
                              DateBegin = action.DateBegin,
                              DateEnd = action.DateEnd,
                              ResponsibleName = action.ResponsibleName,
                              Comment = action.Comment,
                              DateReady = action.DateReady,
                              CommentReady = action.CommentReady,
                              ResponsibleUid = action.ResponsibleUid,
                              Doc = letter,
                              IsReady = action.IsReady,
                              Marker = action.Marker,
                              DocVersionId = action.DocVersionId
                          }).LazyGetCountAsync(args, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения списка поручений");
        }
        return null;
    }

    /// <summary>
    /// Установка даты начала всем поручениям версии
    /// </summary>
    /// <param name="docVersionId">Id версии</param>
    /// <param name="ct">Токен отмены операции</param>
    /// <param name="dateBegin">Дата начала исполнения всех поручений версии документа</param>
    /// <returns>Количество обновленных поручений</returns>
    public async Task<int?> UpdateDateBeginByVersionId(int docVersionId, DateTime dateBegin, CancellationToken ct)
    {
        try
        {
            // Ids are loaded into an array first, and each action is then updated by its own
            // SetDateBegin call.
            var ids = await _sphereContext.DocDocumentVersionAction.Where(x => x.DocumentVersionId == docVersionId).Select(x => x.Id).ToArrayAsync(ct);
            var result = 0;
            foreach (var id in ids)
            {
                // Cancellation noticed between iterations stops the loop and returns the count so
                // far, so with 5 ids and cancellation after 2 successful updates the result is 2,
                // not null.
                if (ct.IsCancellationRequested) break;
                // Only calls that return true are counted, so the result can be lower than the
                // number of ids.
                var ok = await SetDateBegin(id, dateBegin, ct);
                if (ok) result++;
            }
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка обновления поручений при публикации версии документа {docVersionId}");
        }
        // Reached only after an exception, including one thrown mid-loop, in which case updates
        // already made are not reported.
        return null;
    }
}
