/*
 * Reads and writes org-structure departments and user transfer rows through sphereContext,
 * catching every exception, logging it and returning null instead. Reads run untracked. The list
 * and count queries apply the same LazyLoadArgs through the LazyLoadAsync and LazyGetCountAsync
 * extensions. Each insert saves one row at once and detaches it, so the scoped context does not
 * keep tracking it.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.OrgStructure.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public class OrgStructureRepository
    {
        private readonly sphereContext _sphereContext;
        private readonly ILogger<OrgStructureRepository> _logger;

        public OrgStructureRepository(sphereContext sphereContext, ILogger<OrgStructureRepository> logger)
        {
            _sphereContext = sphereContext;
            _logger = logger;
        }

        public async Task<IEnumerable<OrgStructureDepartment>?> GetOrgStructure(CancellationToken ct)
        {
            try
            {
                // AsNoTracking keeps the returned departments out of the change tracker, so edits
                // callers make to them are not picked up by later SaveChangesAsync calls on this
                // context.
                return await _sphereContext.OrgStructureDepartment
                    .AsNoTracking()
                    .ToArrayAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка получения оргструктуры");
                return null;
            }
        }

        /// <summary>
        /// Возвращает информацию о перемещениях пользователей
        /// </summary>
        /// <param name="args"></param>
        /// <param name="ct"></param>
        public async Task<IEnumerable<InfUserTransfer>?> GetUserTransferInfo(LazyLoadArgs args, CancellationToken ct)
        {
            try
            {
                // Returns null rather than an empty sequence when the query throws, so callers can
                // tell a failure from no matching rows.
                return await _sphereContext.InfUserTransfer
                    .AsNoTracking()
                    .LazyLoadAsync(args, ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка получения списка перемещений пользователей");
                return null;
            }
        }

        /// <summary>
        /// Возвращает кол-во информации о перемещениях пользователей
        /// </summary>
        /// <param name="args"></param>
        /// <param name="ct"></param>
        public async Task<int?> GetUserTransferInfoCount(LazyLoadArgs args, CancellationToken ct)
        {
            try
            {
                // The count uses the same args as the list query; null marks a failure, distinct
                // from a count of 0.
                return await _sphereContext.InfUserTransfer
                    .AsNoTracking()
                    .LazyGetCountAsync(args, ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка получения кол-ва перемещений пользователей");
                return null;
            }
        }

        /// <summary>
        /// Добавляет новую запись о перемещении пользователя
        /// </summary>
        /// <param name="userAction"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<InfUserTransfer?> AddUserTransferInfo(InfUserTransfer userAction, CancellationToken ct)
        {
            userAction.Id = 0; // because 100% will insert an weird value and dump our bd
            try
            {
                // Add followed by SaveChangesAsync commits this single row immediately; the
                // returned object is the same instance that was saved.
                _sphereContext.InfUserTransfer.Add(userAction);
                await _sphereContext.SaveChangesAsync(ct);
                // Detaching after the save stops this scoped context from tracking the row, so a
                // later add or update of a row with the same key in the same scope does not clash
                // with a tracked instance.
                _sphereContext.Entry(userAction).State = EntityState.Detached;
                return userAction;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка добавления перемещения пользователя");
                return null;
            }
        }

        /// <summary>
        /// Редактирует перемещение пользователя
        /// </summary>
        /// <param name="userAction"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<InfUserTransfer?> UpdateUserTransferInfo(InfUserTransfer userAction, CancellationToken ct)
        {
            try
            {
                // Loaded with tracking so that the HasChanges assignment below is detected and
                // written by SaveChangesAsync.
                var editItem = await _sphereContext.InfUserTransfer
                    .FirstOrDefaultAsync(x => x.Id == userAction.Id, ct);

                // Only HasChanges is copied; every other stored property keeps its current value.
                editItem.HasChanges = userAction.HasChanges;

                await _sphereContext.SaveChangesAsync(ct);

                _sphereContext.Entry(userAction).State = EntityState.Detached;

                // Returns the caller's object as passed in, not the row reloaded from the
                // database.
                return userAction;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка редактирования перемещения пользователя");

                return null;
            }
        }
    }
}
