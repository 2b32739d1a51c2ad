/*
 * Lists unfinished actions on ready letters for the workspace, limited to actions whose initiator
 * is in the user list the substitutions service returns for assignment substitutions. Letters and
 * actions are joined by document version, filtered, paged with the lazy-load arguments, and the
 * letters of the loaded page are then filled in by the letters service.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Actions.Repository;

[SphereService(ServiceLifetime.Scoped)]
public partial class ActionsRepository
{
    public async Task<IEnumerable<DocVersionActionView>?> GetForWorkspaceListAsync(Guid userUid, LazyLoadArgs args,
        CancellationToken ct)
    {
        try
        {
            // The list is loaded before the query, so Contains below runs against a fixed set.
            var withSubs = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Assignment, ct);
            var query = _sphereContext.DocLetterView.AsNoTracking()
                .Join(_sphereContext.DocDocumentVersionActionView.AsNoTracking(), letter => letter.VersId,
                    action => action.DocumentVersionId,
                    (letter, action) => new { letter, action })
                .Where(h => h.letter.IsReady == true
                            && h.action.IsDone != true
                            && h.action.DateEnd != default
                            && h.action.InitiatorUid != default
                            && withSubs.Contains((Guid)h.action.InitiatorUid))
                .Select(h => new DocVersionActionView()
                {
                    Id = h.action.Id,
                    ControlTypeId = h.action.ControlTypeId,
                    TrackTypeId = h.action.TrackTypeId,
                    ResponsibleName = h.action.ResponsibleName,
                    ResponsibleUid = h.action.ResponsibleUid,
                    IsRead = h.action.IsRead,
                    DateEnd = h.action.DateEnd,
                    CommentReady = h.action.CommentReady,
                    Doc = h.letter,
                });
            var result = await query.LazyLoadAsync(args, ct);
            // Only the loaded page is filled, so the extra work grows with the page size.
            await _lettersService.FillLetterData(result.Select(x => x.Doc), ct);
            
            return result;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения списка писем с невыполненными поручениями от пользователя {userUid}");
        }

        // Any failure, cancellation included, is logged and yields null rather than an empty list.
        return null;
    }
}
