/*
 * Saves a new action for a document version and returns it as read back from the action view.
 * Before saving, it resolves a domain from the responsible uid, first as a user and then as an org
 * unit. If the version's document has no link to that domain yet, it adds one, and the link and
 * the action are written in one SaveChangesAsync call. After saving, it runs the roll-up
 * invalidation tasks one after another and notifies the responsible party when the action has
 * already begun. Any exception is logged and yields null.
 */
using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Logging;
using Pelrinor.Sphere.Api.Main.Services.Notifications;
using Pelrinor.Sphere.Api.Main.Services.OrgUnits;
using Pelrinor.Sphere.Api.Main.Services.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Actions.Repository;

/// <summary>
/// Репозиторий поручений
/// </summary>
public partial class ActionsRepository
{
    /// <summary>
    /// Добавить поручение
    /// </summary>
    /// <param name="action">Поручение</param>
    /// <param name="ct">Токен отмены</param>
    /// <param name="notify">Надо ли оповещать?</param>
    public async Task<DocVersionActionView?> AddActionAsync(
        DocVersionActionView action,
        CancellationToken ct = default,
        bool notify = true)
    {
        // A zero Id lets the database generate the key, and DateSaved is always overwritten with
        // local time whatever the caller sent.
        action.Id = 0;
        action.DateSaved = DateTime.Now;

        try
        {
            var responsibleUser = action.ResponsibleUid == null ?
                null
                : await _usersService.GetUser(action.ResponsibleUid.Value, ct);
            
            var domain = responsibleUser?.DomainUid;
            
            // When there is no user, or the user has no domain, the same uid is tried as an org
            // unit.
            if (domain == null)
            {
                var responsibleOu = action.ResponsibleUid == null ?
                    null
                    : await _orgUnitsService.GetOrgUnit(action.ResponsibleUid.Value, ct);
                
                domain = responsibleOu?.DomainUid;
            }
            
            if (domain != null && (action.DocVersionUid != null || action.DocVersionId != null))
            {
                // Matches the version by uid or by numeric id, whichever is set; when no version
                // matches, docUid is null and the domain link is skipped.
                var docUid = await _sphereContext.DocDocumentVersionViewBase
                    .Where(docVers => action.DocVersionUid != null && docVers.VersUid == action.DocVersionUid.Value
                                      || action.DocVersionId != null && docVers.VersId == action.DocVersionId.Value)
                    .Select(docVers => docVers.Uid)
                    .FirstOrDefaultAsync(ct);
                
                if (docUid != null)
                {
                    var exists = await _sphereContext.AppObjectDomain
                        .Where(x => x.DomainUid == domain && x.ObjectUid == docUid)
                        .AnyAsync(ct);
                    
                    // The link is only tracked here and is saved together with the action below.
                    if (!exists)
                    {
                        _sphereContext.AppObjectDomain.Add(new AppObjectDomain
                        {
                            DateCreate = DateTime.Now,
                            DomainUid = domain,
                            ObjectUid = docUid,
                            AuthorUid = action.AuthorUid
                        });
                    }
                }
            }
            
            var act = (DocDocumentVersionAction)action;
            _sphereContext.DocDocumentVersionAction.Add(act);
            await _sphereContext.SaveChangesAsync(ct);
            
            // Re-reads the row from the view to get the fields the view fills in; FirstAsync
            // throws if the row is missing, which lands in the catch.
            action = await _sphereContext.DocVersionActionView
                .AsNoTracking()
                .FirstAsync(x => x.Id == act.Id);
            
            var invalidateRollUpTasks = GetInvalidateRollUpTasks((DocDocumentVersionAction)action);
            await foreach (var task in invalidateRollUpTasks)
            {
                await task;
            }
            
            // A null DateBegin makes the comparison false, so no notice is sent; a begin date of
            // yesterday or today sends one, tomorrow does not.
            if (action.DateBegin?.Date <= DateTime.Now.Date && notify)
            {
                await NotifyAddActionResponsible(action);
            }
            
            return action;
        }
        catch (Exception e)
        {
            // A failure after SaveChangesAsync still returns null, although the action is already
            // stored.
            _logger.LogError(e, "Ошибка добавления поручения");
        }

        return null;
    }
}
