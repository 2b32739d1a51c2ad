/*
 * Reads the ratification process steps and moves one process to a new step and status; the update
 * reloads the steps and the process on each pass and retries the save after concurrency conflicts.
 */
using Pelrinor.Sphere.Api.Common.Extensions;
using Pelrinor.Sphere.Api.Common.Models.Ratification.Repository;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository;

[SphereService(ServiceLifetime.Scoped)]
public partial class RatificationRepository
{
    public async ValueTask<RatProcessStep[]> GetSteps(CancellationToken ct = default)
        => await this.Ada.RatProcessSteps.ToArrayAsync(ct);

    /// <summary>
    /// Returns null when no process has procUid, true when the save wrote rows, false when it wrote
    /// none or the retries ran out.
    /// </summary>
    public async Task<bool?> UpdateOrg
    (
        Guid procUid,
        string? statusStep,
        string newStatus,
        CancellationToken ct = default
    )
    {
        var retry = 10;
        while (true)
        {
            var steps = await this.Ada.RatProcessSteps
                .Where(s => s.NameStep == statusStep)
                .ToArrayAsync(ct);

            var proc = await this.Ada.RatProcesses
                .Include(p => p.Step)
                .FirstOrDefaultAsync(p => p.Uid == procUid, ct);
            if (proc is null) return null;

            // Becomes null when no step named statusStep has a DateExit equal to the process's
            // DateExitOnStep.
            proc.Step = steps.FirstOrDefault(s => s.DateExit == proc.DateExitOnStep);
            proc.Status = newStatus;

            try
            {
                return (await this.Ada.SaveChangesAsync(ct)) > 0;
            }
            catch (DbUpdateConcurrencyException)
            {
                // Starting at 10, the post-decrement allows 11 save attempts before returning
                // false.
                if (retry-- <= 0) return false;
            }
        }
    }
}
