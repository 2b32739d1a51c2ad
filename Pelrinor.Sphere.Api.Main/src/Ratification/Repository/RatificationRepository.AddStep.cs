/*
 * Adds a ratification process step, saves it through the shared context, then reloads it from the
 * step view with its responsible list, logging and returning null on failure.
 */
using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.Enums;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
#pragma warning disable CS8600, CS8602, CS8603

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository;

[SphereService(ServiceLifetime.Scoped)]
public partial class RatificationRepository
{
    public async Task<RatProcStepView> AddRatProcStepAsync(RatProcStepView step, CancellationToken ct)
    {
        try
        {
            // Id is zeroed so the database assigns the key; the fresh Uid is what the reload below
            // matches on.
            step.Id = 0;
            step.Uid = Guid.NewGuid();
            step.DateAdd = DateTime.Now;
            var result = await _sphereContext.RatProcessStep.AddAsync((RatProcessStep)step, ct);
            await _sphereContext.SaveChangesAsync(ct);
            // The reload is untracked and yields null if the view has no matching row.
            return await _sphereContext.RatProcStepView
                .Include(r=>r.StepResponsibleList)
                .AsNoTracking()
                .FirstOrDefaultAsync(r => r.Uid == result.Entity.Uid, ct);
        }
        catch (Exception e)
        {
            // Cancellation exceptions land here too.
            _logger.LogError(e, $"Ошибка добавления шага {step.Uid}");
            return null;
        }
    }
}
