/*
 * Deletes a task category together with the categories beneath it, recursing through the CatId
 * parent link so descendants are removed before the category itself.
 */
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.ProTasks.Repository
{
    public partial class ProTasksRepository
    {
        /// <summary>
        /// Удаление категории задач
        /// </summary>
        /// <param name="catId">Идентификатор категории</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>True - успешная операция, иначе False</returns>
        public async Task<bool> RemoveTaskCat(int catId, CancellationToken ct)
        {
            try
            {
                // Direct children are the rows whose CatId points at this category; the read is
                // untracked because only the ids are needed.
                var childrenCatIds = await _sphereContext.ProTaskCat
                    .AsNoTracking()
                    .Where(x => x.CatId == catId)
                    .Select(x => x.Id)
                    .ToArrayAsync(ct);

                // Each child is removed and saved in its own call before the parent; these calls
                // cannot be cancelled, and the first failure returns false while already deleted
                // descendants stay deleted.
                foreach (var childId in childrenCatIds)
                    if (!await RemoveTaskCat(childId, CancellationToken.None))
                        return false;

                _sphereContext.ProTaskCat.RemoveRange(_sphereContext.ProTaskCat.Where(x => x.Id == catId));
                await _sphereContext.SaveChangesAsync(ct);

                return true;
            }
            catch (Exception e)
            {
                // Any exception, cancellation included, is logged and reported as false rather
                // than thrown.
                _logger.LogError(e, $"Ошибка удаления категории задач {catId}");
                return false;
            }
        }
    }
}
