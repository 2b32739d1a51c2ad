using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository;

/// <summary>
/// Members of LpPmoRepository written against another data model than sphereContext's (a PMO with a
/// list state, a state type, a name and a group, harmful factors by name, list snapshots with a
/// state); out of the build (README).
/// </summary>
public partial class LpPmoRepository
{
    /// <summary>
    /// Unlike the other methods, this one has no try/catch, so query failures propagate to the
    /// caller. Returns null when no snapshot entry is in the Success state.
    /// </summary>
    public async Task<int?> GetNumberLastSuccessListAsync(CancellationToken ct)
    {
        
       // Ordering by ListId descending treats the highest ListId as the most recent successful
       // list; e.g. Success rows with ListId 3 and 7 give 7.
       return (await _sphereContext.LpPmoListSnapshot.AsNoTracking()
            .Where(x=>x.ListStateId == (int) DataExtensions.LpPmoListSnapshotState.Success)
            .OrderByDescending(x=> x.ListId).FirstOrDefaultAsync(ct))?.ListId;
        
    }

    /// <summary>
    /// The examination row is not deleted. Clearing ListStateId takes it off the list, which also
    /// drops it from GetPmoAsync, since that method requires the Edited state.
    /// </summary>
    public async Task<bool?> DeleteFromPmoList(int pmoId, CancellationToken ct)
    {
        try
        {
            var record = await _sphereContext.LpPmo.FirstOrDefaultAsync(x => x.Id == pmoId, ct);
            if (record is null)
                return null;

            record.ListStateId = null;
            var result = await _sphereContext.SaveChangesAsync(ct);

            return result > 0;

        }
        catch (Exception e)
        {
            _logger.LogError(e,"Ошибка добавления ПМО в список");
            return null;
        }
    }

        /// <summary>
        ///     Добавляет вредный фактор в базу данных для запрошенного ПМО.
        /// </summary>
        /// <param name="pmo">ПМО, к которому добавляется вредный фактор.</param>
        /// <param name="newPmo">Новое ПМО, с новым набором вредных факторов</param>
        /// <param name="userUid">ИД пользователя, подавшего заявку</param>
        /// <param name="ct">Токен отмены.</param>
        public async Task<LpPmoView?> EditPmoAsClone(LpPmoView pmo, LpPmoView newPmo, Guid userUid, CancellationToken ct)
        {
            try
            {
                await using var transaction = await _sphereContext.Database.BeginTransactionAsync(ct);
                try
                {
                    //Клонируем и записываем
                    pmo.StateType = LpPmoState.Archive;
                    pmo.IsIdentified = false;
                    _sphereContext.LpPmo.Update(pmo);
                    await _sphereContext.SaveChangesAsync(ct);

                    //Создание нового пмо
                    var lpPmo = await _sphereContext.LpPmo.FirstOrDefaultAsync(x => x.Id == pmo.Id, ct);
                    lpPmo.StateType = LpPmoState.Undentified;
                    lpPmo.Creator = userUid;
                    lpPmo.AddToCollectionDate = DateTimeOffset.Now;
                    lpPmo.IsIdentified = false;
                    // A copy inherits the group of its source, or starts one with the source's Id.
                    // For example, source Id 5 with no GroupId gives GroupId 5, and a later copy
                    // of that copy still gets 5, so all edits of one examination share a group.
                    lpPmo.GroupId = (lpPmo.GroupId.HasValue ? lpPmo.GroupId : lpPmo.Id);
                    lpPmo.PmoName = newPmo.PmoName;
                    var creatingPmo = _sphereContext.LpPmo.Add(lpPmo).Entity;

                    // Factors are matched by EntityName. Names with no stored factor are ignored,
                    // and an empty name list leaves the new examination with no factors.
                    var harmfulFactors = await _sphereContext.LpPmoFactor
                        .Where(x => newPmo.HarmfulFactors.Contains(x.EntityName))
                        .ToArrayAsync(ct);

                    creatingPmo.Factor = harmfulFactors;
                    await _sphereContext.SaveChangesAsync(ct);
                    // The new Id is copied back to newPmo so the result can be read from the view
                    // after commit.
                    newPmo.Id = creatingPmo.Id;

                    pmo.StateType = LpPmoState.Archive;
                    pmo.IsIdentified = false;
                    _sphereContext.LpPmo.Update(pmo);

                    await _sphereContext.SaveChangesAsync(ct);
                    await transaction.CommitAsync(ct);

                    // The examination is read from LpPmoView after commit. The method returns null
                    // if that row is not found.
                    var updatedPmo = await _sphereContext.LpPmoView.FirstOrDefaultAsync(x => x.Id == newPmo.Id, ct);

                    return updatedPmo;
                }
                catch (Exception e)
                {
                    // The error is printed here and rethrown, so the outer handler logs it and
                    // returns null.
                    Console.WriteLine($"Ошибка при изменении ПМО: {e.Message} {e.StackTrace}");
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Null means an error occurred, as opposed to an examination that was saved.
                _logger.LogError(ex, "Ошибка при добавлении вредного фактора");
                return null;
            }
        }
}
