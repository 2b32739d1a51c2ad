using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.ProTasks.Repository
{
    public partial class ProTasksRepository
    {
        /// <summary>
        /// Удаление задачи
        /// </summary>
        /// <param name="taskId">Идентификатор задачи</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>True - успешная операция, иначе False</returns>
        public async Task<bool> RemoveTask(int taskId, CancellationToken ct)
        {
            // Any failure, including cancellation, is logged and turned into false rather than
            // thrown, so callers see only the boolean.
            try
            {
                // Resources, notifications and the task are saved in three steps; the transaction
                // makes them commit together, and disposing it uncommitted after a failure rolls
                // all three back.
                await using var transaction = await _sphereContext.Database.BeginTransactionAsync(ct);

                // Rows that reference the task are removed before the task itself, so dependent
                // rows are gone by the time the task row is deleted.
                _sphereContext.ProTaskResource.RemoveRange(_sphereContext.ProTaskResource.Where(x => x.TaskId == taskId));
                await _sphereContext.SaveChangesAsync(ct);
                
                _sphereContext.ProTaskNotify.RemoveRange(_sphereContext.ProTaskNotify.Where(x => x.TaskId == taskId));
                await _sphereContext.SaveChangesAsync(ct);

                // If no task has this id, nothing is removed and the method still returns true.
                _sphereContext.ProTask.RemoveRange(_sphereContext.ProTask.Where(x => x.Id == taskId));
                await _sphereContext.SaveChangesAsync(ct);

                await transaction.CommitAsync(ct);

                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка удаления задачи {taskId}");
                return false;
            }
        }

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
                // Subcategories are found by their CatId pointing at this category and are removed
                // depth-first before the parent row.
                var childrenCatIds = await _sphereContext.ProTaskCat
                    .AsNoTracking()
                    .Where(x => x.CatId == catId)
                    .Select(x => x.Id)
                    .ToArrayAsync(ct);

                // Children are removed with CancellationToken.None, so cancelling stops only this
                // level's own queries; the first failed child stops the walk and leaves this
                // category in place.
                foreach (var childId in childrenCatIds)
                    if (!await RemoveTaskCat(childId, CancellationToken.None))
                        return false;

                // There is no transaction here: subcategories already deleted stay deleted even if
                // this final save fails.
                _sphereContext.ProTaskCat.RemoveRange(_sphereContext.ProTaskCat.Where(x => x.Id == catId));
                await _sphereContext.SaveChangesAsync(ct);

                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка удаления категории задач {catId}");
                return false;
            }
        }

        /// <summary>
        /// Удаление исполнителя из задачи
        /// </summary>
        /// <param name="taskUid">Uid задачи</param>
        /// <param name="userUid">Uid пользователя</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>True - успешная операция</returns>
        public async Task<bool> RemoveExecutor(Guid taskUid, Guid userUid, CancellationToken ct)
        {
            try
            {
                var resources = await _sphereContext.ProTaskResource
                    .Where(x => x.TaskUid == taskUid)
                    .ToArrayAsync(ct);

                // A task with no resources counts as success, and the user lookup is skipped.
                if (resources.Length == 0)
                    return true;

                var usersDbUid = await _usersProvider.GetUserDbUid(userUid);
                if (usersDbUid is null) return false;

                foreach (var resource in resources)
                {
                    // Resources whose uid cannot be parsed are skipped rather than treated as an
                    // error.
                    if (!_resourceProvider.TryParseResourceUid(resource.ResourceUid, out var dbUid,
                            out var masUid, out _))
                        continue;

                    if (dbUid != usersDbUid) continue;

                    var users = await _usersProvider.GetUsersUidBySphere(masUid);
                    if (!users.Contains(userUid)) continue;

                    _sphereContext.ProTaskResource.Remove(resource);
                    await _sphereContext.SaveChangesAsync(ct);

                    // Only the first matching resource is removed; any later duplicates for the
                    // same user remain.
                    break;
                }

                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка удаления исполнителя {userUid} из задачи {taskUid}", userUid, taskUid);
                return false;
            }
        }
    }
}
