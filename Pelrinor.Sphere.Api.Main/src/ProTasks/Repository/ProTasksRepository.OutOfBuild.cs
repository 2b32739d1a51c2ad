// Members of ProTasksRepository written against task, subscription, comment and relation columns,
// a check list table and services (workflow, users and resource providers) that this program's
// model does not hold. They stay out of the build (the project's Compile Remove list); the jobs
// they name run through the built members: GetNotifiesForTask, RemoveSubscriber, GetCommentsAsync,
// GetRelationsAsync, RemoveLink, SetResourceDateReadAsync and GetCheckList.
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.ProTasks.Repository
{
    public partial class ProTasksRepository
    {
        /// <summary>
        /// Установить признак прочитанности ресурса.
        /// </summary>
        /// <param name="taskUid">Ид задачи.</param>
        /// <param name="userUid">Ид пользователя</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>True если успешно, иначе False</returns>
        public async Task<bool> SetReadResource(Guid taskUid, Guid userUid, CancellationToken ct)
        {
            // The rows selected are the task's unread resources uploaded by someone other than
            // this user. When there are none, the method returns true without writing anything.
            var result = await _sphereContext.ProTaskResourceView
                .Where(x => x.TaskUid == taskUid && (x.ReadState == null ||  x.ReadState.Length == 0) && x.UploaderUid != userUid)
                .Select(x => new { x.TaskUid, x.ProjectId })
                .ToArrayAsync(ct);

            if (result.Length == 0) return true;

            // CctFilesRead runs once per returned row, so a task with several unread resources
            // triggers it several times.
            foreach (var uid in result)
            {
                await _sphereContext.ProTask.CctFilesRead(uid.ProjectId, uid.TaskUid, userUid);
            }
            return true;
        }


        /// <summary>
        /// Получить таблицу подписчиков на задачу.
        /// </summary>
        /// <param name="taskUid">Ид задачи.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Таблица подписчиков на задачу.</returns>
        public async Task<IEnumerable<ProTaskNotifyView>> GetSubscriptions(Guid taskUid, CancellationToken ct)
        {
            // FirstAsync throws when no task has this Uid.
            var taskId = await _sphereContext.ProTaskView
                .AsNoTracking()
                .Where(x => x.Uid == taskUid)
                .Select(x => x.Id)
                .FirstAsync(ct);
            return await _sphereContext.ProTaskNotifyView
                .Include(x => x.User).ThenInclude(x => x.Account)
                .AsNoTracking()
                .Where(x => x.ObjectId == taskId)
                .ToArrayAsync(ct);
        }


        /// <summary>
        /// Удаление подписчика на задачу.
        /// </summary>
        /// <param name="taskId">Ид задачи.</param>
        /// <param name="subscriberUid">Uid подписчика.</param>
        /// <param name="typeId">Тип подписчика.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>True - удаление выполнено, иначе - False.</returns>
        public async Task<bool> RemoveSubscription(int taskId, Guid subscriberUid, int typeId, CancellationToken ct)
        {
            var rowsDeleted = await _sphereContext.ProTaskNotify
                .Where(x => x.ObjectId == taskId && x.UserUid == subscriberUid && x.TypeId == typeId)
                .ExecuteDeleteAsync(ct);
            return rowsDeleted > 0;
        }


        /// <summary>
        /// Получить таблицу комментариев к задаче.
        /// </summary>
        /// <param name="taskUid">Uid задачи.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Таблица комментариев к задаче.</returns>
        public async Task<IEnumerable<ProTaskCommentView>> GetComments(Guid taskUid, CancellationToken ct)
        {
            return await _sphereContext.ProTaskComment
                .AsNoTracking()
                .AsSplitQuery()
                .Include(x => x.Object)
                .Include(x => x.Attrs).ThenInclude(x => x.FileNavigation)
                .Include(x => x.User).ThenInclude(x => x.Account)
                .Where(x => x.Object.Uid == taskUid)
                .ToArrayAsync(ct);
        }


        /// <summary>
        /// Получить таблицу связей задач.
        /// </summary>
        /// <param name="taskUid">Uid задачи</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Таблица связей задач.</returns>
        public async Task<IEnumerable<ProTaskRelation>> GetRelations(Guid taskUid, CancellationToken ct)
        {
            // An unknown Uid gives task id 0, so the relation query then matches relations
            // pointing at id 0.
            var taskId = await _sphereContext.ProTaskView
                .AsNoTracking()
                .Where(x => x.Uid == taskUid)
                .Select(x => x.Id)
                .SingleOrDefaultAsync();
            var result = await _sphereContext.ProTaskRelation
                .AsNoTracking()
                .AsSplitQuery()
                .Include(x => x.Object).ThenInclude(x => x.Project).ThenInclude(x => x.Company)
                .Include(x => x.Subject).ThenInclude(x => x.Project).ThenInclude(x => x.Company)
                .Where(x => x.ObjectId == taskId || x.SubjectId == taskId)
                .ToArrayAsync(ct);
            // Relations are deduplicated by object, subject and type, because a task can appear on
            // either side of a relation.
            return result.DistinctBy(x => new { x.ObjectId, x.SubjectId, x.RelationTypeId });
        }

        public async Task<bool> RemoveRelation(int relationId, CancellationToken ct)
        {
            try
            {
                // The link is read before the delete so its task ids are still available for the
                // workflow cleanup and the flag reset; a missing id yields null here and the
                // failure is caught below.
                var delRel = _sphereContext.ProTaskRelationView.AsNoTracking().FirstOrDefault(x => x.Id == relationId)!;

                // Wf
                await RemoveWfTaskRelation(delRel, _wfProc.WfMessageQueue, _wfProc.CancelWfCommandTokenSource.Token);

                // удаляем
                var res = _sphereContext.Database.ExecuteSqlInterpolated($"DELETE FROM ProTaskRelation WHERE Id = {relationId}");

                // The dependent task is only updated when a row was actually deleted.
                if (res > 0)
                {
                    var dbTask = _sphereContext.ProTask.FirstOrDefault(x => x.Id == delRel.HasTaskId)!;
                    dbTask.IsWf = false;
                    dbTask.EditDate = DateTime.Now;
                }

                // Raw SQL already ran on its own; this save persists only the task flag and edit
                // time.
                await _sphereContext.SaveChangesAsync(ct);
                return res > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка удаления связи объекта БД с задачей");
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

        public async Task<CheckList?> GetCheckListAsync(CancellationToken ct = default)
        {
            // There is no try/catch here, unlike the other methods, so database errors reach the
            // caller instead of becoming null.
            var query = _sphereContext.CheckList
                .AsNoTracking();

            // No ordering is applied, so with several checklist rows, which one is returned is up
            // to the database.
            return await query.FirstOrDefaultAsync(ct);
        }
    }
}
