/*
 * Changes a task's status and returns the status it had before; null means no task with that id
 * exists.
 */
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.ProTasks.Repository
{
    public partial class ProTasksRepository
    {
        /// <summary>
        /// Изменение статуса задачи
        /// </summary>
        /// <param name="taskId">Идентификатор задачи</param>
        /// <param name="newStatus">Новый статус задачи</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Предыдущий статус</returns>
        public async Task<int?> SetTaskStatus(int taskId, int newStatus, CancellationToken ct)
        {
            var task = await _sphereContext.ProTask.FirstOrDefaultAsync(x => x.Id == taskId, ct);
            if (task is null)
                return null;

            // A missing status counts as 0; for example, setting 0 on a task whose status is null
            // returns 0 and saves nothing.
            var prevStatus = task.StatusId ?? 0;
            if (prevStatus == newStatus)
                return prevStatus;

            task.StatusId = newStatus;
            // Saving happens only when the status actually changes.
            await _sphereContext.SaveChangesAsync(ct);

            return prevStatus;
        }
    }
}
