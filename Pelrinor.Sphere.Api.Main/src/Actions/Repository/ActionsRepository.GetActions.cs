/*
 * Builds queries over letters joined to their document-version actions, keeping unfinished actions
 * that have a due date and were started by the given user or by anyone returned for that user by
 * the Staff substitution lookup. GetActions returns a lazily loaded page of these actions, and
 * GetActionsCountAsync counts them. Both first fetch the initiator list, then join letters to
 * actions by version id, filter, and project to DocVersionActionView. Any exception is logged and
 * turned into null.
 */
using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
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
            // The initiator filter below uses this list through Contains, so an empty list yields
            // no rows.
            var withSubs = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Staff,ct);
            // IsDone != true keeps actions whose IsDone is false or null; InitiatorUid must be
            // non-null before .Value is read inside Contains.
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
            // The LazyLoadAsync helper runs the query, with args deciding what is loaded.
            return await query.LazyLoadAsync(args, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения списка писем с невыполненными поручениями от пользователя {userUid}");
            // Null tells the caller the lookup failed, unlike an empty result.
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
            var withSubs = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Staff,ct);
            // Unlike GetActions, this filter also requires letter.IsReady == true, so letters that
            // are not ready are left out of the count.
            var query = _sphereContext.DocLetterView.AsNoTracking()
                .Join(_sphereContext.DocDocumentVersionActionView.AsNoTracking(), letter => letter.VersId, action => action.DocumentVersionId, (letter, action) => new
                {
                    letter,
                    action
                })
                .Where(item => item.letter.IsReady == true && item.action.IsDone != true && item.action.DateEnd != null && item.action.InitiatorUid !=null && withSubs.Contains(item.action.InitiatorUid.Value)).Select(item => new DocVersionActionView()
                {
                    Id = item.action.Id,
                    ControlTypeId = item.action.ControlTypeId,
                    TrackTypeId = item.action.TrackTypeId,
                    ResponsibleName = item.action.ResponsibleName,
                    DateEnd = item.action.DateEnd,
                    Doc = item.letter
                });
            
            // The same args are passed to the count helper as to the list helper.
            int count = await query.LazyGetCountAsync(args, ct);

            return count;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения кол-ва писем с невыполненными поручениями от пользователя {userUid}");
            // Null marks failure, unlike a count of zero.
            return null;
        }
    }
}
