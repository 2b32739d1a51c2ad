/*
 * Deletes groups, group-to-project links, user-to-group memberships, tasks and task states through
 * the EF Core context, and serves a cached group list. Each remove method loads the row by its
 * keys, marks it removed and saves with the caller's token. Any exception in that method is logged
 * and turned into false, so callers only get a success flag. Task and state removal first check
 * edit rights on the owning project.
 */
using Pelrinor.Sphere.Api.Cache;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Board.Repository;

[SphereService(ServiceLifetime.Scoped)]
public partial class BoardRepository
{
    /// <summary>
    /// Static, so one cache instance is shared by every scoped repository and lives beyond each
    /// request scope.
    /// </summary>
    private static readonly LocalCache _localCache = new();

    /// <summary>
    /// Удаляет группу
    /// </summary>
    public async Task<bool> RemoveGroup(
        Guid groupUid,
        CancellationToken ct)
    {
        // The group is matched by Uid alone; SaveChangesAsync also commits any other changes
        // already pending on the same context.
        try
        {
            var item = await _sphereContext.Group.FirstOrDefaultAsync(x => x.Uid == groupUid);

            _sphereContext.Group.Remove(item);

            await _sphereContext.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка удаления группы");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Удаляет группу из проекта
    /// </summary>
    public async Task<bool> RemoveGroupFromProject(
        Guid projectUid,
        Guid groupUid,
        CancellationToken ct)
    {
        try
        {
            // The link row is matched on both keys, so links between this group and other projects
            // are left in place.
            var item = await _sphereContext.GroupBoardProject.FirstOrDefaultAsync(
                x => x.GroupUid == groupUid && x.ProjectUid == projectUid);

            _sphereContext.GroupBoardProject.Remove(item);

            await _sphereContext.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка удаления группы из проекта");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Удаляет пользователя из группы
    /// </summary>
    public async Task<bool> RemoveUserFromGroup(
        Guid groupUid,
        Guid userUid,
        CancellationToken ct)
    {
        try
        {
            var item = await _sphereContext.GroupSecUser.FirstOrDefaultAsync(
                x => x.GroupUid == groupUid && x.UserUid == userUid);

            _sphereContext.GroupSecUser.Remove(item);

            await _sphereContext.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка удаления пользователя из группы");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Удаляет задачу
    /// </summary>
    public async Task<bool> RemoveTask(
        BoardTask task,
        Guid userUid,
        CancellationToken ct)
    {
        try
        {
            // Denial is thrown rather than returned so it reaches the same catch, gets logged and
            // yields false; a null ProjectUid makes .Value throw and ends the same way.
            if (!CanEdit(task.ProjectUid.Value, userUid))
                throw new Exception("У пользователя нет прав на редактирование");

            // The passed task is replaced by the entity the context loads by Id, so only its Id
            // and ProjectUid are read from the caller's object.
            task = await _sphereContext.BoardTask.FirstOrDefaultAsync(x => x.Id == task.Id);

            _sphereContext.BoardTask.Remove(task);

            await _sphereContext.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка удаления задачи");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Удаляет статус
    /// </summary>
    public async Task<bool> RemoveTaskState(
        BoardTaskState taskState,
        Guid userUid,
        CancellationToken ct)
    {
        try
        {
            if (!CanEdit(taskState.ProjectUid, userUid))
                throw new Exception("У пользователя нет прав на редактирование");

            taskState = await _sphereContext.BoardTaskState.FirstOrDefaultAsync(x => x.Id == taskState.Id);

            _sphereContext.BoardTaskState.Remove(taskState);

            await _sphereContext.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка удаления статуса");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Возвращает список групп
    /// </summary>
    public async Task<IEnumerable<Group>> GetGroups(CancellationToken ct)
    {
        // The key is constant, so all callers share one entry with a five minute lifetime; the
        // factory reads every group row and carries the token of whichever call runs it.
        return await _localCache.Get<List<Group>>($"BoardRepository:GetGroups", TimeSpan.FromMinutes(5),
            async () => await _sphereContext.Group.ToListAsync(ct), false);
    }
}
