/*
 * Reads labour-protection users and employment-view rows, checks whether a user's departments
 * overlap the departments linked to a list, and deletes a viewing right or a list record, all
 * through the shared _sphereContext. The reads use AsNoTracking, so returned entities are not
 * change-tracked by this context. The two deletes save through SaveChangesAsync at once. Every
 * method catches any exception, logs it with _logger and returns null or false instead of
 * throwing, so callers must treat null or false as a possible failure.
 */
using Pelrinor.Sphere.Api.ActionsQueue;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.LaborProtection;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository
{
    /// <summary>
    /// Репозиторий операций СОУТ
    /// </summary>
    public partial class LaborProtectionRepository
    {
        /// <summary>
        /// Получение пользователя указанию его идентификатора.
        /// </summary>
        /// <param name="userId">Идентификатор пользователя</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Задача, результатом выполнения которой является данные пользователя.</returns>
        public async Task<LpUser> GetLpUserByUserIdAsync(int userId, CancellationToken ct = default)
        {
            try
            {
                // FirstOrDefaultAsync yields null when no row has this Id, so a null result can
                // mean either "not found" or a logged error.
                var user = await _sphereContext.LpUser.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == userId, ct);
                return user;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка получения ПМО ");
                return null;
            }
        }

        /// <summary>
        /// Получение пользователя указанию его идентификатора.
        /// </summary>
        /// <param name="userId">Идентификатор пользователя</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Задача, результатом выполнения которой является данные пользователя.</returns>
        public async Task<LpUserEmploymentView> GetLpUserEmploymentByUserIdAsync(int userId, CancellationToken ct = default)
        {
            try
            {
                // Same lookup as GetLpUserByUserIdAsync but on the employment view, matching the
                // view's Id against userId.
                var user = await _sphereContext.LpUserEmploymentView.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == userId, ct);
                return user;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка получения ПМО ");
                return null;
            }
        }

        /// <summary>
        /// Получение списка СОУТ.
        /// </summary>
        /// <param name="args">Аргументы отложенной загрузки.</param>
        /// <param name="ct">Токен отмены.</param>
        /// <returns>Задача, результатом выполнения которой является список СОУТ.</returns>
        public async Task<IEnumerable<LpUser>> GetPmoListAsync(LazyLoadArgs args, CancellationToken ct = default)
        {
            try
            {
                // Which rows come back, and in what order and amount, is decided by the
                // LazyLoadAsync extension from args; this method only supplies the untracked
                // source.
                var list = await _sphereContext.LpUser.AsNoTracking().LazyLoadAsync(args, ct);
                return list;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка получения ПМО ");
                return null;
            }
        }

        /// <summary>
        /// Получение списка СОУТ.
        /// </summary>
        /// <param name="args">Аргументы отложенной загрузки.</param>
        /// <param name="ct">Токен отмены.</param>
        /// <returns>Задача, результатом выполнения которой является список СОУТ.</returns>
        public async Task<IEnumerable<LpUserEmploymentView>> GetPmoListViewAsync(LazyLoadArgs args, CancellationToken ct = default)
        {
            try
            {
                // Same as GetPmoListAsync but over the employment view.
                var list = await _sphereContext.LpUserEmploymentView.AsNoTracking().LazyLoadAsync(args, ct);
                return list;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка получения ПМО ");
                return null;
            }
        }

        /// <summary>
        /// Вход в режим пользователя ПМОшного подразделения.
        /// </summary>
        public async Task<bool?> PmoDepartmentsContains(int listId, Guid userUid, CancellationToken ct)
        {
            try
            {
                // If GetDepartmentsForUser returns null, the ?. makes departmentsIds null and the
                // foreach below throws, which the catch turns into a null result.
                var departmentsIds = (await GetDepartmentsForUser(userUid, ct))?.Select(x => x.Id);
                // The list's department ids are loaded into an array once, so the checks below run
                // in memory rather than as one query per department.
                var pmoDepartments = await _sphereContext.LpPmoListDepartment.AsNoTracking()
                    .Where(x => x.ListId == listId)
                    .Select(x => x.LpDepartmentId).ToArrayAsync(ct);

                // Returns true at the first shared id: user departments {3, 7} against list
                // departments {7, 9} stops at 7 with true; an empty user department set gives
                // false.
                foreach (var id in departmentsIds)
                    if (pmoDepartments.Contains(id))
                        return true;

                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения ПМО");
                return null;
            }
        }

        /// <summary>
        /// Удаление права на просмотр ССОУТ
        /// </summary>
        public async Task<bool> RemovePmoShowRights(int soutRightId, CancellationToken ct)
        {
            try
            {
                // The Where query is passed to RemoveRange, so an id with no row removes nothing
                // and the method still returns true.
                _sphereContext.LpSoutRight.RemoveRange(_sphereContext.LpSoutRight.Where(x => x.Id == soutRightId));
                await _sphereContext.SaveChangesAsync(ct);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка удаления права {soutRightId}");
                return false;
            }
        }

        /// <summary>
        /// Удаление данных о ПМОшном подразделении
        /// </summary>
        public async Task<bool> RemovePmoList(int itemId, CancellationToken ct)
        {
            try
            {
                // Find checks entities already tracked by the context before querying; a missing
                // id gives null, Remove then throws ArgumentNullException, and the catch returns
                // false.
                var pmoItem = _sphereContext.LpPmoList.Find(itemId);
                _sphereContext.LpPmoList.Remove(pmoItem);
                await _sphereContext.SaveChangesAsync(ct);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка удаления элемента {itemId}");
                return false;
            }
        }
    }
}
