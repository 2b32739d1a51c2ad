/*
 * Processes one queued 1C action. Its numeric ActionType selects the matching labor-protection
 * update, using services resolved from the supplied provider on each call. User actions are also
 * passed to the org-structure service. The action is closed only when the update reported success;
 * otherwise it stays open.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.LaborProtection;
using Pelrinor.Sphere.Api.Main.Services.OrgStructure;
using Pelrinor.Sphere.Api.ActionsQueue;
using Microsoft.Extensions.DependencyInjection;

namespace Pelrinor.Sphere.Api.Main.Services.OneS;

/// <inheritdoc />
public class OneSSyncService : IActionHandler<OneSAction>
{
    /// <summary>
    /// Обработать запись
    /// </summary>
    public async Task HandleAction(IServiceProvider provider, OneSAction action, CancellationToken ct)
    {
        var laborProtectionService = provider.GetRequiredService<LaborProtectionService>();
        var actionsService = provider.GetRequiredService<OneSActionsService>();

        // res starts true and is combined once with handled, so with a single dispatch it ends
        // equal to handled.
        bool res = true;
        bool handled;
        switch (action.ActionType)
        {
            case (int)Data.LaborProtection.OneS.ActionObjTypes.Department:
                handled = await laborProtectionService
                    .UpdateDepartmentFromOneSActions(action, ct);
                break;
            case (int)Data.LaborProtection.OneS.ActionObjTypes.DepDomain:
                handled = await laborProtectionService
                    .UpdateDepDomainFromOneSActions(action, ct);
                break;
            case (int)Data.LaborProtection.OneS.ActionObjTypes.User:
                handled = await laborProtectionService
                    .UpdateUserFromOneSActions(action, ct);
                break;
            // Any other type counts as not handled, so the action is never closed here.
            default:
                handled = false;
                break;
        }
        res = res && handled;
        // This runs for every User action, whether or not the update above succeeded.
        if (action.ActionType == (int)Data.LaborProtection.OneS.ActionObjTypes.User)
        {
            var orgStructureService = provider.GetRequiredService<OrgStructureService>();
            await orgStructureService.AddUserAction(action);
        }
    
        // CloseAction is called without the cancellation token.
        if (res)
            await actionsService.CloseAction(action.Id);
    }
}
