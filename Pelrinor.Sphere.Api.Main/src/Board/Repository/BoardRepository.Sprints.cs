/*
 * Closes a sprint, represented by a BoardTask whose Id other tasks hold as RootId. It marks that
 * task closed and closes every task under it that sits in the project's last state column.
 * CloseSprintAsync also moves unfinished tasks into a receiving sprint, while CloseSprintAsyncOld
 * leaves them where they are. UpdateGroup writes a fixed value into a group's TabeNumber. All
 * three methods work through the shared _sphereContext, and each call commits its changes with one
 * SaveChangesAsync.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Board.Repository
{
    /// <summary>
    /// Работа с шаблоном доски.
    /// </summary>
    public partial class BoardRepository
    {
        /// <summary>
        /// Закрывает спринт.
        /// </summary>
        /// <param name="closingTaskId">Id очереди-завершения.</param>
        /// <param name="receivingTaskId">Id очереди-приемника.</param>
        /// <param name="ct">To cancel or not to cancel. That is the question.</param>
        public async Task<bool> CloseSprintAsync(int closingTaskId, int receivingTaskId, CancellationToken ct)
        {
            try
            {
                BoardTask? closingTask = await _sphereContext.BoardTask.FirstOrDefaultAsync(x => x.Id == closingTaskId);
                BoardTask? receivingTask = await _sphereContext.BoardTask.FirstOrDefaultAsync(x => x.Id == receivingTaskId);
                // RootId selects every task in the sprint at any depth, not only the direct
                // children of the closing task.
                BoardTask[] tasks = await _sphereContext.BoardTask.Where(x => x.RootId == closingTaskId).Include(x => x.State).ToArrayAsync(ct);
                // Ordering by IndexNumber makes taskStates[^1] the highest-numbered column. For
                // example, states with IndexNumber 1, 2 and 5 give the state with 5.
                BoardTaskState[] taskStates = await _sphereContext.BoardTaskState.Where(x => x.ProjectUid == closingTask.ProjectUid).OrderBy(x => x.IndexNumber).ToArrayAsync(ct);

                closingTask.IsClosed = true;

                foreach (BoardTask boardTask in tasks)
                {
                    // The last element of taskStates, the last column by IndexNumber, is treated
                    // as the finished state.
                    if (boardTask.StateId == taskStates[^1].Id)
                    {
                        boardTask.IsClosed = true;
                    }
                    else
                    {
                        // Unfinished tasks are moved into the receiving sprint by changing their
                        // root. They keep their current state.
                        boardTask.RootId = receivingTaskId;

                        // Only direct children of the closing task get a new parent. Deeper tasks
                        // keep their parent, which is itself moved to the new root.
                        if (boardTask.ParentId == closingTaskId)
                        {
                            boardTask.ParentId = receivingTaskId;
                        }
                    }
                }

                // All flag and root changes are saved together. If saving fails, the catch returns
                // false.
                await _sphereContext.SaveChangesAsync(ct);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка закрытия спринта");
                return false;
            }
        }

        /// <summary>
        /// Закрывает спринт без переноса незавершенных задач.
        /// </summary>
        /// <param name="closingTaskId">Id очереди-завершения.</param>
        /// <param name="ct">Токен отмены.</param>
        public async Task<bool> CloseSprintAsyncOld(int closingTaskId, CancellationToken ct)
        {
            try
            {
                BoardTask? closingTask = await _sphereContext.BoardTask.FirstOrDefaultAsync(x => x.Id == closingTaskId);
                BoardTask[] tasks = await _sphereContext.BoardTask.Where(x => x.RootId == closingTaskId).Include(x => x.State).ToArrayAsync(ct);
                BoardTaskState[] taskStates = await _sphereContext.BoardTaskState.Where(x => x.ProjectUid == closingTask.ProjectUid).OrderBy(x => x.IndexNumber).ToArrayAsync(ct);

                closingTask.IsClosed = true;

                // Unlike CloseSprintAsync, unfinished tasks keep their RootId and ParentId and
                // stay in the closed sprint.
                foreach (BoardTask boardTask in tasks)
                {
                    if (boardTask.StateId == taskStates[^1].Id)
                    {
                        boardTask.IsClosed = true;
                    }
                }

                await _sphereContext.SaveChangesAsync(ct);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка закрытия спринта");
                return false;
            }
        }

        #region Очередь действий
        /// <summary>
        /// Обновляет группы из указанной группы.
        /// </summary>
        public async Task<bool> UpdateGroup(Guid groupUid, CancellationToken ct)
        {
            Group startingGroup = await _sphereContext.Group.FirstOrDefaultAsync(x => x.Uid == groupUid, ct);

            // An unknown uid is logged and gives false without saving anything.
            if (startingGroup == null)
            {
                _logger.LogError("Группа {uid} не найдена!", groupUid);
                return false;
            }

            startingGroup.TabeNumber = "Обновлен";
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        #endregion
    }
}
