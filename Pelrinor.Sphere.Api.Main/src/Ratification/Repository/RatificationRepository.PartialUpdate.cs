/*
 * Applies a partial update to a stored ratification process. It loads the tracked entity by Uid,
 * copies onto it the matching non-null view values, and saves. It then re-reads the view with its
 * responsible list. Any failure is logged and yields null.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository
{
    public partial class RatificationRepository
    {
        public async Task<RatProcView?> PartialUpdate(RatProcView process, CancellationToken ct = default)
        {
            try
            {
                // FirstAsync throws when no process has this Uid, so a missing process ends in the
                // catch and returns null.
                var oldProc = await _sphereContext.RatProcess.FirstAsync(p => p.Uid == process.Uid, ct);

                // Only the view's filled (non-null) fields that are columns of the process are copied
                // onto the tracked entity; every other stored value stays.
                var entry = _sphereContext.Entry<RatProcess>(oldProc);
                // Because null means "leave unchanged", a column cannot be cleared to null through
                // this method.
                entry.CurrentValues.SetValues(typeof(RatProcView).GetProperties()
                    .Where(p => entry.Metadata.FindProperty(p.Name) != null && p.GetValue(process) != null)
                    .ToDictionary(p => p.Name, p => p.GetValue(process)));
                await _sphereContext.SaveChangesAsync(ct);

                // The view is re-read after saving so the caller gets the stored state, untracked,
                // with its responsible list loaded.
                var procView = await _sphereContext.RatProcView
                    .Include(r => r.RatProcessXtResponsiblelist)
                    .AsNoTracking()
                    .FirstAsync(r => r.Uid == oldProc.Uid, ct);

                return procView;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка частичного обновления процесса {process.Uid}");
                return null;
            }
        }
    }
}
