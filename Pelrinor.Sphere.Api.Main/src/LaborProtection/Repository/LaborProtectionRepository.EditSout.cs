/*
 * Edits a working-conditions assessment record (СОУТ) and its workplace inside one database
 * transaction, then logs the change. It reads the joined view as the "before" snapshot. It updates
 * the assessment row from the incoming view while keeping its workplace links, then updates only
 * the workplace fields that differ. It re-reads the view as the "after" snapshot, passes both
 * snapshots to AddSoutChangeLog and commits. Any failure is logged and yields null.
 */
using System.Linq.Expressions;
using System.Security.Principal;
using Pelrinor.Sphere.Api.ActionsQueue;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository;

public partial class LaborProtectionRepository
{
    /// <summary>
    /// Returns null both when no record has newView.Id and when any step throws, so callers cannot
    /// tell the two cases apart.
    /// </summary>
    public async Task<LpSoutView?> EditSout(LpSoutView newView, CancellationToken ct,Guid authorUid)
    {
        try
        {
            // If the transaction is disposed without reaching CommitAsync, both saves are rolled
            // back, so a failure in the workplace step also undoes the assessment update.
            await using var transaction = await _sphereContext.Database.BeginTransactionAsync(ct);
            var mainView = await _sphereContext.LpSoutView.AsNoTracking().FirstOrDefaultAsync(x => x.Id == newView.Id, ct);
            if (mainView == null)
            {
                _logger.LogWarning("Попытка редактирования несуществующей записи СОУТ");
                return null;
            }
            //СОУТ
            var newSout = (LpSout)newView;
            // FirstAsync throws if the row is missing; that exception lands in the catch and the
            // method returns null.
            var oldSout = await _sphereContext.LpSout.FirstAsync(x => x.Id == newSout.Id, ct);
            // Read before SetValues, so the workplace lookup uses the stored link rather than the
            // one in the incoming view.
            var storedWorkplaceId = oldSout.WorkplaceId;
            var trackedOldEntry = _sphereContext.Entry(oldSout);
            
            trackedOldEntry.CurrentValues.SetValues(newSout);
            // SetValues copies every property, so these two are marked unmodified and the UPDATE
            // leaves the stored workplace links as they were.
            trackedOldEntry.Property(x => x.WorkplaceId).IsModified = false;
            trackedOldEntry.Property(x => x.PrevWorkplaceId).IsModified = false;
            await _sphereContext.SaveChangesAsync(ct);
            //меняем состояние на детач, дабы закончить свои изменения внутри этого контекста
            trackedOldEntry.State = EntityState.Detached;
        
            //рабочее место
            var oldWp = await _sphereContext.LpWorkplace.AsNoTracking().FirstAsync(x => x.Id == storedWorkplaceId, ct);
            //тут мы снова трекаем сущность
            _sphereContext.LpWorkplace.Attach(oldWp);
            // Attach leaves the entity Unchanged, so each differing field must be flagged by hand.
            // If only PhoneNumber differs, the UPDATE sets only that column. If nothing differs,
            // the save issues no update for the workplace.
            if (oldWp.Number != newView.WorkplaceNumber)
            {
                oldWp.Number = newView.WorkplaceNumber;
                _sphereContext.Entry(oldWp).Property(x => x.Number).IsModified = true;
                    
            }
            if (oldWp.OldNumber != newView.WorkplaceOldNumber)
            {
                oldWp.OldNumber = newView.WorkplaceOldNumber;
                _sphereContext.Entry(oldWp).Property(x => x.OldNumber).IsModified = true;
                    
            }
            if (oldWp.PhoneNumber != newView.WorkplacePhoneNumber)
            {
                oldWp.PhoneNumber = newView.WorkplacePhoneNumber;
                _sphereContext.Entry(oldWp).Property(x => x.PhoneNumber).IsModified = true;
                    
            }
                
            if (oldWp.OrgBranchId != newView.OrgBranchId)
            {
                oldWp.OrgBranchId = newView.OrgBranchId;
                _sphereContext.Entry(oldWp).Property(x => x.OrgBranchId).IsModified = true;
                    
            }
            await _sphereContext.SaveChangesAsync(ct);
            _sphereContext.Entry(oldWp).State = EntityState.Detached;
            
            //перезаборка
            var updatedSoutView = await _sphereContext.LpSoutView.AsNoTracking().FirstAsync(x=>x.Id == newView.Id, ct);
            await AddSoutChangeLog(mainView, updatedSoutView,LpChangeProviderTypes.Edm, authorUid);
            await transaction.CommitAsync(ct);
            return updatedSoutView;
        }
        catch (Exception ex)
        {
            // A cancelled ct also ends up here and returns null.
            _logger.LogError(ex, "Ошибка редактирования оценки условий труда");
            return null;
        }
    }    
}
