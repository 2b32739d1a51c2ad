/*
 * Lists letters whose actual version is ready and carries ready but unfinished directive actions
 * tied to the given user's substitution list, either as responsible person or, with fromUser, as
 * initiator. The letter query is paged, then resolved to actual versions, then filled with extra
 * data for the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository;

/// <summary>
/// Репо писем
/// </summary>
public partial class LettersRepository
{
    /// <summary>
    /// Получение писем с готовыми, но не закрытыми поручениями для пользователя
    /// (с учётом замещаемых пользователей), или от него (fromUser: он инициатор поручений)
    /// </summary>
    /// <param name="directiveType"></param>
    /// <param name="userUid"></param>
    /// <param name="ct"></param>
    /// <param name="limit"></param>
    /// <param name="offset"></param>
    /// <returns></returns>
    public async Task<IEnumerable<DocLetterView>> GetDoneLettersForUserAsync(int? directiveType, Guid userUid,
        CancellationToken ct, int limit, int offset, bool fromUser = false)
    {
        try
        {
            // The Directives substitution list for the user; only actions whose responsible or
            // initiator uid appears in it pass the filter below.
            var withSubs =
                await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Directives, ct);

            // Letters are joined to actions on their version id, and only rows where that version
            // is the letter's actual one are kept, so older versions' actions are ignored.
            var links = _sphereContext
                .DocLetterView
                .AsNoTracking()
                .Join(_sphereContext.DocDocumentVersionAction
                        .AsNoTracking(), letter => letter.VersId, action => action.DocumentVersionId,
                    (letter, action) =>
                        new { letter, action })
                .Where(h =>
                    h.letter.VersId == h.letter.ActualVersionId &&
                    h.letter.IsReady == true &&
                    (directiveType == null || h.action.TrackTypeId == directiveType) &&
                    h.action.IsDone == false &&
                    h.action.IsReady == true &&
                    (withSubs.Contains((Guid)(fromUser ? h.action.InitiatorUid : h.action.ResponsibleUid))))
                .Select(h => h.letter);

            // The query above is deferred; FilterBuilder applies limit and offset to it.
            var filtered = FilterBuilder.Execute(links, limit, offset);

            var actualVersions =
                await FilterBuilder.GetActualVersionsForLetters(_sphereContext.DocLetterView, filtered, ct);

            // userUid is passed on so the filled data can be computed for this user.
            var result = await FillLetterData(actualVersions, ct, userUid);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения списка писем с готовыми, но не закрытыми поручениями для пользователя {userUid}");
            // Any failure, cancellation included, is logged and yields null, not an empty list, so
            // callers must check for null.
            return null;
        }
    }
}
