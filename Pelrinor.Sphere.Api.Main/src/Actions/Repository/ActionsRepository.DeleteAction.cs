/*
 * Deletes an action record and, when the responsible party's domain resolves, also removes the
 * object-domain link tying the action's author to the document in that domain. Both removals are
 * saved in one call, then the roll-up invalidation tasks for the action are awaited one at a time.
 * Any exception is logged and reported as false.
 */
using System.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Actions.Repository;

public partial class ActionsRepository
{
    public async Task<bool> DeleteActionAsync(int actionId, CancellationToken ct)
    {
        try
        {
            var action = await _sphereContext.DocDocumentVersionAction.FirstOrDefaultAsync(x => x.Id == actionId, ct);
            // A missing action counts as success, so repeated deletes still return true.
            if (action == null)
                return true;

            if (action.ResponsibleUid != null)
            {
                var user = await _usersService.GetUser(action.ResponsibleUid.Value, ct);
                Guid? domain = user?.DomainUid;

                // The responsible id may name a user or an org unit, and the user lookup takes
                // priority.
                if (domain == null)
                {
                    var orgUnit = await _orgUnitsService.GetOrgUnit(action.ResponsibleUid.Value, ct);
                    domain = orgUnit?.DomainUid;
                }
                
                if (domain != null && (action.DocVersionUid != null || action.DocumentVersionId != null))
                {
                    // The document is matched by either the version uid or the numeric version id,
                    // whichever the action carries.
                    var docUid = await _sphereContext.DocDocumentVersionViewBase
                        .Where(docVers =>
                            action.DocVersionUid != null && docVers.VersUid == action.DocVersionUid.Value ||
                            action.DocumentVersionId != null && docVers.VersId == action.DocumentVersionId.Value)
                        .Select(docVers => docVers.Uid).FirstOrDefaultAsync(ct);

                    if (docUid != null &&
                        await _sphereContext.AppObjectDomain.AnyAsync(x => x.DomainUid == domain
                                                                           && x.AuthorUid == action.AuthorUid &&
                                                                           x.ObjectUid == docUid, ct))
                    {
                        // Only the first matching link is removed, even if several rows match.
                        _sphereContext.AppObjectDomain.Remove(_sphereContext.AppObjectDomain.First(x => x.DomainUid == domain
                            && x.AuthorUid == action.AuthorUid &&
                            x.ObjectUid == docUid));
                    }
                }
            }

            _sphereContext.DocDocumentVersionAction.Remove(action);
            await _sphereContext.SaveChangesAsync(ct);

            // Invalidation runs after the save, so a failure here returns false although the
            // deletion is already stored.
            await foreach (var task in GetInvalidateRollUpTasks(action))
            {
                await task;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка удаления поручения {actionId}");
            return false;
        }
    }
}
