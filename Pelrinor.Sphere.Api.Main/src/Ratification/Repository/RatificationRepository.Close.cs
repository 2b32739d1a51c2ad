/*
 * Each method updates one row through the shared _sphereContext: it loads the row with FirstAsync,
 * changes it, calls SaveChangesAsync and returns a result. Every method catches any exception,
 * including a missing row or cancellation, logs it with the key it used and returns null, so null
 * always means failure.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository
{
    public partial class RatificationRepository
    {
        public async Task<RatProcView?> CloseProcess(
            int ratId,
            CancellationToken ct)
        {
            try
            {
                // FirstAsync throws when no process has this id, which the catch turns into null.
                var proc = await _sphereContext.RatProcess.FirstAsync(p => p.Id == ratId, ct);
                // The process is tracked, so these assignments (IsArchive set to 0, the closing
                // user, date and comment cleared) are written by the next SaveChangesAsync.
                proc.IsArchive = 0;
                proc.UserCloseUid = null;
                proc.DateClose = null;
                proc.UserCloseDisplaytxt = null;
                proc.ProcessCloseComment = null;

                await _sphereContext.SaveChangesAsync(ct);

                // Reads the view only after saving, matched by Uid rather than id, so the returned
                // row reflects the saved changes; AsNoTracking keeps it out of the change tracker.
                var result = await _sphereContext.RatProcView
                    .Include(r => r.RatProcessXtResponsiblelist)
                    .AsNoTracking()
                    .FirstAsync(r => r.Uid == proc.Uid, ct);

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка обновления процесса согласования {ratId}");
                return null;
            }
        }

        public async Task<RatProcessAdmonition?> UpdateAdmonition(
            RatProcessAdmonition data,
            CancellationToken ct)
        {
            try
            {
                var entity = await _sphereContext.RatProcessAdmonition.FirstAsync(a => a.Uid == data.Uid, ct);

                // SetValues copies every matching property of data onto the tracked entity, so
                // values left unset in data overwrite the stored ones.
                _sphereContext.Entry(entity).CurrentValues.SetValues(data);

                await _sphereContext.SaveChangesAsync(ct);

                return entity;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка обновления замечания {data.Uid}");
                return null;
            }
        }

        public async Task<bool?> SetDocumentState(
            Guid docUid,
            int? state,
            CancellationToken ct)
        {
            try
            {
                var doc = await _sphereContext.DocDocument.FirstAsync(d => d.Uid == docUid, ct);
                // A null state is saved as it is and clears RatState.
                doc.RatState = state;
                await _sphereContext.SaveChangesAsync(ct);
                // False is never returned: true means saved, null means a caught failure.
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка обновления документа {docUid}");
                return null;
            }
        }

        public async Task<bool?> SetParentUid(
            Guid templUid,
            Guid parentUid,
            CancellationToken ct)
        {
            try
            {
                // Only the template is looked up; parentUid is assigned without a check that such
                // a row exists.
                var tmpl = await _sphereContext.RatProcessTemplate.FirstAsync(x => x.Uid == templUid, ct);
                tmpl.ParentUid = parentUid;
                await _sphereContext.SaveChangesAsync(ct);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка присвоения parentUid {parentUid} шаблону процесса {templUid}");
                return null;
            }
        }
    }
}
