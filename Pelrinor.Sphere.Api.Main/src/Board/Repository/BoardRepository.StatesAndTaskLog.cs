/*
 * Records field-level change history for board tasks and adds new task states. AddTaskLog reads
 * the stored copy of a task and fills the state fields on both copies from the state table. It
 * then compares a fixed set of properties and passes any differences to AddLogs. AddState checks
 * edit rights before inserting. Both methods log and swallow exceptions, so AddState's null is the
 * only failure signal a caller gets.
 */
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;

using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Board.Repository;

public partial class BoardRepository
{
    /// <summary>
    /// Call this before the new values are saved, because the comparison base is read back from the
    /// database. Nothing is logged when no stored task has this id.
    /// </summary>
    public async Task AddTaskLog(
        BoardTask newValue,
        Guid? authorUid,
        CancellationToken ct)
    {
        try
        {
            BoardTask? oldValue = await _sphereContext.BoardTask
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == newValue.Id);

            if (oldValue is null)
                return;

            // This is the fallback state: the first BoardTaskState row, with no filter. It is used
            // when a task's StateId matches no state.
            BoardTaskState? stateOld = await _sphereContext.BoardTaskState
                .FirstOrDefaultAsync();

            BoardTaskState? state = await _sphereContext.BoardTaskState
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == oldValue.StateId);

            BoardTaskState? stateNew = await _sphereContext.BoardTaskState
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == newValue.StateId);

            // Both copies take StateId and StateName from the state table. A state change is then
            // compared by id: old 3 and new 5 give one change.
            if (state is null)
            {
                oldValue.StateId = stateOld.Id;
                oldValue.StateName = stateOld.Name;
            }
            else
            {
                oldValue.StateId = state.Id;
                oldValue.StateName = state.Name;
            }

            if (stateNew is null)
            {
                newValue.StateId = stateOld.Id;
                newValue.StateName = stateOld.Name;
            }
            else
            {
                newValue.StateId = stateNew.Id;
                newValue.StateName = stateNew.Name;
            }

            if (oldValue is not null && newValue is not null)
            {
                // Only these properties are compared, and each one is paired with a display label.
                IEnumerable<IChangedValue> changes = ChangesDetector.GetChangedValues(oldValue, newValue,
                    new ChangedPropertyInfo<BoardTask>[]
                    {
                        new ChangedPropertyInfo<BoardTask>(x => x.Name, "Название", null),
                        new ChangedPropertyInfo<BoardTask>(x => x.StateId, "Состояние", null),
                        new ChangedPropertyInfo<BoardTask>(x => x.Description, "Описание", null),
                        new ChangedPropertyInfo<BoardTask>(x => x.TypeId, "Тип", null),
                        new ChangedPropertyInfo<BoardTask>(x => x.IsClosed, "Закрыто", null),
                        new ChangedPropertyInfo<BoardTask>(x => x.PriorityId, "Приоритет", null),
                        new ChangedPropertyInfo<BoardTask>(x => x.CloseDate, "Срок выполнения", null),
                        new ChangedPropertyInfo<BoardTask>(x => x.ResponsibleUid, "Исполнитель", null)
                    });

                if (changes.Any())
                    await AddLogs(oldValue.Id, changes, authorUid, ct);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка добавления логов");
        }
    }

    public async Task<BoardTaskState?> AddState(BoardTaskState state,
        Guid userUid, CancellationToken ct)
    {
        try
        {
            // A permission failure is thrown into the catch below, so the caller gets null, the
            // same as when the save fails.
            if (!CanEdit(state.ProjectUid, userUid))
                throw new Exception("У пользователя нет прав на редактирование");

            // Zeroing the key lets the database generate it. SaveChangesAsync then writes the
            // generated Id back into the returned entity.
            state.Id = 0;

            state = _sphereContext.BoardTaskState.Add(state).Entity;

            await _sphereContext.SaveChangesAsync(ct);

            return state;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка добавления статуса");
        }

        return null;
    }
}
