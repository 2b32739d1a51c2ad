/*
 * Updates an existing harmful factor or PMO record and returns a freshly read copy, or null when
 * the record is not found or any exception is thrown. For a PMO, the view is read before and after
 * the edit inside one transaction, the fields and linked factors are replaced, and after commit
 * both views go to _addPmoChangesAsync to record the change for the user.
 */
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository;

public partial class LpPmoRepository
{
    /// <summary>
    /// Редактирование вредного фактора ПМО
    /// </summary>
    /// <param name="item">Вредный фактор</param>
    public async Task<LpPmoFactor?> EditPmoFactor(LpPmoFactor item, CancellationToken ct)
    {
        try
        {
            var factor = await _sphereContext.LpPmoFactor.FirstOrDefaultAsync(x => x.Id == item.Id, ct);

            if (factor == null)
            {
                _logger.LogError("Ошибка редактирования вредного фактора");
                return null;
            }

            factor.Code = item.Code;
            factor.Name = item.Name;
            await _sphereContext.SaveChangesAsync(ct);

            // If the row is gone after saving, FirstAsync throws and the catch below turns that
            // into null.
            return await _sphereContext.LpPmoFactor.AsNoTracking().FirstAsync(x => x.Id == item.Id, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка редактирования вредного фактора");
            return null;
        }
    }

    /// <summary>
    /// Редактирование ПМО
    /// </summary>
    /// <param name="newPmo">ПМО</param>
    /// <param name="userUid">Uid пользователя</param>
    /// <returns>Ответ</returns>
    public async Task<LpPmoView?> EditPmo(LpPmoView newPmo, Guid userUid, CancellationToken ct)
    {
        try
        {
            // Disposing without a commit, on the early return or on an exception, rolls the
            // transaction back.
            await using var transaction = await _sphereContext.Database.BeginTransactionAsync(ct);

            var pmo = await _sphereContext.LpPmo.Include(x => x.Factor)
                .FirstOrDefaultAsync(x => x.Id == newPmo.Id, ct);

            if (pmo == null)
            {
                _logger.LogError("Ошибка редактирования ПМО");
                return null;
            }

            // Snapshot taken before any field is overwritten; it is the old side of the recorded
            // change.
            var oldPmo = await _createPmoViewQuery().FirstAsync(x => x.Id == pmo.Id, ct);

            pmo.Comment = newPmo.Comment;
            // Null inputs become defaults: for example, WorkExp null stores 0 and IsActive null
            // stores false, while Comment, PmoOnceYear, PmoDates and NextPmoDate are copied as
            // given, nulls included.
            pmo.WorkExp = newPmo.WorkExp ?? 0;
            pmo.IsActive = newPmo.IsActive ?? false;
            pmo.MedContraindicationId = newPmo.MedContraindicationId ?? 0;
            pmo.NeedSpaTreatment = newPmo.NeedSpaTreatment ?? false;
            pmo.NeedAddMedExam = newPmo.NeedAddMedExam ?? false;
            pmo.PmoOnceYear = newPmo.PmoOnceYear;
            pmo.PmoDates = newPmo.PmoDates;
            pmo.NextPmoDate = newPmo.NextPmoDate;
            pmo.NeedMedExam = newPmo.NeedMedExam ?? false;
            pmo.EmploymentId = newPmo.EmploymentId ?? 0;

            // Links are rebuilt from factor rows loaded by this query, so only factors found in
            // the database get attached.
            var factors = await _sphereContext.LpPmoFactor.Where(x => newPmo.Factor.Contains(x)).ToArrayAsync(ct);

            // Clearing first makes this a full replacement: factors missing from newPmo are
            // unlinked, and an empty list removes every link.
            pmo.Factor.Clear();

            foreach (var item in factors)
            {
                pmo.Factor.Add(item);
            }
            
            await _sphereContext.SaveChangesAsync(ct);

            var newPmoView = await _createPmoViewQuery().FirstAsync(x => x.Id == pmo.Id, ct);

            await transaction.CommitAsync(ct);

            // Runs after commit, so if it throws, null is returned even though the edit is already
            // saved.
            await _addPmoChangesAsync(oldPmo, newPmoView, LpChangeProviderTypes.LpPmoService, userUid);

            return newPmoView;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка редактирования ПМО");
            return null;
        }
    }
}
