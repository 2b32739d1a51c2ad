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
                var oldProc = await _sphereContext.RatProcess.FirstAsync(p => p.Uid == process.Uid, ct);

                // SetValues copies every scalar property of the converted view onto the tracked
                // entity, so fields left unset in the view overwrite stored values too.
                _sphereContext.Entry<RatProcess>(oldProc).CurrentValues.SetValues((RatProcess)process);
                await _sphereContext.SaveChangesAsync(ct);

                // The process is read back through the view with its responsible list so the
                // caller gets the saved state; it is not tracked.
                var procView = await _sphereContext.RatProcView
                    .Include(r => r.RatProcessXtResponsiblelist)
                    .AsNoTracking()
                    .FirstAsync(r => r.Uid == oldProc.Uid, ct);

                return procView;
            }
            catch (Exception ex)
            {
                // Any failure, including cancellation or a missing process, is logged and turned
                // into a null result instead of an exception.
                _logger.LogError(ex, $"Ошибка частичного обновления процесса {process.Uid}");
                return null;
            }
        }
    }
}
