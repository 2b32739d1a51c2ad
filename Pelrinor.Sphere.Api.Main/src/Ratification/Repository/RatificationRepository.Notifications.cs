/*
 * Picks the ratification steps whose turn has come, sets a deadline on each one that is not last,
 * marks steps not yet received as received now, and creates one process notification per newly
 * received step. Steps are filtered by block type, passed through DetectNextSteps, then looked up
 * in the step view before the notification service is called. Any exception ends the whole pass
 * and is only logged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository;

/// <summary>
/// Репозиторий данных согласования.
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public partial class RatificationRepository
{
    private const int BlockGroupBlockTypeId = 8;

    /// <summary>
    /// Отправляет согласующим шаги, до которых наступил черёд.
    /// </summary>
    /// <param name="steps">Шаги согласования.</param>
    public async Task AddNextStepNotifications(IEnumerable<RatProcessStep> steps, string processName, CancellationToken ct)
    {
        try
        {
            var ratProcessSteps = Enumerable.Empty<RatProcessStep>();
            // When any step has this block type, only such steps are considered; otherwise every
            // step is. The filter is lazy and runs when DetectNextSteps enumerates it.
            if (steps.Any(x => x.BlockTypeId == BlockGroupBlockTypeId))
            {
                ratProcessSteps = steps.Where(x => x.BlockTypeId == BlockGroupBlockTypeId);
            }
            else
            {
                ratProcessSteps = steps;
            }
            
            foreach (var step in DetectNextSteps(ratProcessSteps, -1))
            {
                if (step.IsLastStep == true)
                    continue;
                // The deadline is the latest TimeToRespond among the step's responsible entries
                // of its responsible.
                step.DateEnd = step.RatProcessStepXtResponsiblelist
                    .Where(x => x.ResponsibleUid == step.ResponsibleUid)
                    .Max(y => y.TimeToRespond);
                var wasNotified = false;
                // A step counts as newly reached only while it has no received time, so calling
                // again with the same in-memory steps sends no repeat notification.
                if (step.DateStepReceived == null)
                {
                    step.DateStepReceived = DateTime.Now;
                    wasNotified = true;
                }

                if (!wasNotified)
                    continue;
                // The notification is built from the view row, read without tracking. A step
                // missing from the view keeps its new dates but gets no notification.
                var dbStep = await _sphereContext.RatProcStepView.AsNoTracking()
                    .FirstOrDefaultAsync(s => s.Uid == step.Uid, ct);
                if (dbStep == null)
                    continue;
                // This call is not given ct, so cancelling the caller does not stop a notification
                // once it has started.
                await _notificationsService.AddProcessNotification(dbStep, processName, CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            // An exception from any step, including the deadline computation, skips all remaining
            // steps and is logged with an empty message.
            _logger.LogWarning(ex, "");
        }
    }
}
