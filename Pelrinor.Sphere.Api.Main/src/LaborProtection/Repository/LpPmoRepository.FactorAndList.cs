/*
 * Edits a list's name, state and author inside one database transaction, and separately adds new
 * factor rows. The edit reads the list's view row before and after saving. Comparing the two rows
 * decides whether a snapshot is taken and feeds the change log. Any failure is logged and returns
 * null.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository
{
    public partial class LpPmoRepository
    {
        public async Task<LpPmoListView?> EditList(LpPmoList newList, Guid userUid, CancellationToken ct = default)
        {
            try
            {
                // Until CommitAsync runs, the save, the snapshot and the change log stay
                // uncommitted. An early return or an exception disposes the transaction and rolls
                // them back.
                await using var tran = await _sphereContext.Database.BeginTransactionAsync(ct);

                var lpPmoList = await _sphereContext.LpPmoList.FirstOrDefaultAsync(x => x.Id == newList.Id, ct);

                if (lpPmoList == null)
                {
                    _logger.LogError("Ошибка редактирования листа ПМО");
                    return null;
                }

                // FirstAsync throws if the view has no row for this Id, and the catch turns that
                // into a null result.
                var viewEntityBefore = await _sphereContext.LpPmoListView.AsNoTracking()
                    .FirstAsync(x => x.Id == newList.Id, ct);

                lpPmoList.Name = newList.Name;
                lpPmoList.StateId = newList.StateId;
                lpPmoList.AuthorUid = newList.AuthorUid;

                await _sphereContext.SaveChangesAsync(ct);

                var viewEntityAfter = await _sphereContext.LpPmoListView.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == newList.Id, ct);

                if (viewEntityAfter is null)
                    return null;

                // The snapshot is taken only on the transition into Completion, not when a list
                // already in Completion is saved again.
                if (viewEntityBefore.StateId != LpPmoListState.Completion
                    && viewEntityAfter.StateId == LpPmoListState.Completion)
                    await CretePmoListSnapshot(viewEntityAfter, userUid, ct);

                // Both view rows go to the change log, so it can record what differs between the
                // old and new state, with the client provider type and the editing user.
                await AddPmoListChangeLog(viewEntityBefore, viewEntityAfter, LpChangeProviderTypes.Clients, userUid);

                await tran.CommitAsync(ct);

                return viewEntityAfter;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка редактирования листа ПМО");
                return null;
            }
        }

        public async Task<LpPmoFactor?> AddPmoFactor(LpPmoFactor pmoFactor, CancellationToken ct = default)
        {
            try
            {
                // The same instance that was passed in is returned after saving. Any database
                // error is logged and returns null instead.
                _sphereContext.LpPmoFactor.Add(pmoFactor);
                await _sphereContext.SaveChangesAsync(ct);

                return pmoFactor;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка создания фактора в ПМО");
                return null;
            }
        }
    }
}
