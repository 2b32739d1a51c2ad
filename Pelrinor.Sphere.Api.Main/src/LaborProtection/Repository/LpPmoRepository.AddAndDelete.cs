using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository
{
    /// <summary>
    ///    Класс для работы с ПМО в базе данных
    /// </summary>
    public partial class LpPmoRepository
    {
        /// <summary>
        ///     Удалить ПМО
        /// </summary>
        /// <param name="pmoId">ИД ПМО</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>true - если удалено</returns>
        public async Task<bool?> DeletePmo(int pmoId, CancellationToken ct)
        {
            try
            {
                var pmo = await _sphereContext.LpPmo
                    .FirstOrDefaultAsync(f => f.Id == pmoId, ct);

                // Not found returns false, while an exception returns null, so callers can tell
                // the two cases apart.
                if (pmo == null)
                {
                    _logger.LogError("Ошибка удаления ПМО. ПМО не найден!");
                    return false;
                }

                _sphereContext.LpPmo.Remove(pmo);
                await _sphereContext.SaveChangesAsync(ct);

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка удаления ПМО.");
                // Null marks a failed save or query, as opposed to false for a missing
                // examination.
                return null;
            }
        }

        /// <summary>
        ///     Создает список и загружает ПМО в бд
        /// </summary>
        /// <param name="name">Имя списка</param>
        /// <param name="userUid">Юид пользователя</param>
        /// <param name="pmos">Список ПМО</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Количество записей, сохранённых при загрузке ПМО</returns>
        public async Task<int?> AddPmoList(string name, Guid userUid, IEnumerable<LpPmo> pmos, CancellationToken ct)
        {
            try
            {
                // If the method leaves before CommitAsync, disposing the transaction rolls back
                // everything saved in it.
                await using var transaction = await _sphereContext.Database.BeginTransactionAsync(ct);
                try
                {
                    var lst = new LpPmoList {AuthorUid = userUid, Name = name, StateId = LpPmoListState.Created};
                    // A list's rows are read through its departments, so the list gets those of
                    // its examinations' employments that no list holds yet (a department is in one
                    // list at most). They are saved with the list.
                    var employmentIds = pmos.Select(x => x.EmploymentId).ToArray();
                    foreach (var departmentId in await _sphereContext.LpUserEmployment.Where(x => employmentIds.Contains(x.Id))
                                 .Select(x => x.Workplace.DepartmentId).Distinct()
                                 .Where(d => !_sphereContext.LpPmoListDepartment.Any(x => x.LpDepartmentId == d)).ToArrayAsync(ct))
                        lst.LpPmoListDepartment.Add(new LpPmoListDepartment { LpDepartmentId = departmentId });
                    var list = _sphereContext.LpPmoList.Add(lst).Entity;
                    // This first save runs inside the transaction, so the list row is rolled back
                    // too if saving the examinations fails.
                    await _sphereContext.SaveChangesAsync(ct);


                    foreach (var pmo in pmos)
                    {
                        // Only factors already stored in the database are linked. Input factors
                        // with no matching row are silently dropped.
                        var factors = await _sphereContext.LpPmoFactor.Where(x => pmo.Factor.Contains(x)).ToArrayAsync(ct);

                        // The input factor objects are cleared before Add so they are not inserted
                        // as new factor rows. The loaded rows are attached afterwards.
                        pmo.Factor.Clear();
                        var p = _sphereContext.LpPmo.Add(pmo).Entity;
                        p.Factor = factors;
                    }

                    // The return value is the number of rows written by this second save only. The
                    // list row saved earlier is not counted.
                    var saved = await _sphereContext.SaveChangesAsync(ct);
                    await transaction.CommitAsync(ct);

                    return saved;
                }
                catch (Exception)
                {
                    throw;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка при подаче списков");
                return null;
            }
        }

        /// <summary>
        ///     Удаляет вредный фактор в базе данных для запрошенного ПМО.
        /// </summary>
        /// <param name="factorId">Вредный фактор, который требуется удалить</param>
        /// <param name="ct">Токен отмены.</param>
        public async Task<bool> DeleteFactorAsync(int? factorId, CancellationToken ct)
        {
            try
            {
                // A missing factorId returns false, the same result as an exception, so callers
                // cannot tell the two cases apart.
                if (!factorId.HasValue)
                {
                    _logger.LogError("Попытка удаление вредного фактора без указания factorId");
                    return false;
                }

                // The rows are removed through a query. A factorId that matches no row still saves
                // and returns true.
                _sphereContext.LpPmoFactor.RemoveRange(_sphereContext.LpPmoFactor.Where(x => x.Id == factorId));

                await _sphereContext.SaveChangesAsync(ct);

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка удаления вредного фактора");
                return false;
            }
        }

        /// <summary>
        ///     Удаляет лист ПМО
        /// </summary>
        /// <param name="listId">ИД листа ПМО</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>true - если удалено</returns>
        public async Task<bool?> DeleteList(int listId, CancellationToken ct)
        {
            try
            {
                var list = await _sphereContext.LpPmoList
                    .FirstOrDefaultAsync(f => f.Id == listId, ct);

                // Not found returns false and an exception returns null, the same as in DeletePmo.
                if (list == null)
                {
                    _logger.LogError("Ошибка удаления. Список не найден!");
                    return false;
                }

                _sphereContext.LpPmoList.Remove(list);
                await _sphereContext.SaveChangesAsync(ct);

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка удаления листа ПМО");
                return null;
            }
        }
    }
}
