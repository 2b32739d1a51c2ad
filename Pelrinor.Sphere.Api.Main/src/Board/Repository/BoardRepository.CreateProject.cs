/*
 * Holds two repository operations on the shared database context. One inserts or updates a board
 * task state after permission checks. The other creates a project with three default task states,
 * a project group, a link between them and the creator's group membership, all in one transaction.
 * Both methods catch every exception, log it and return null, so callers must treat null as
 * failure.
 */
using Pelrinor.Sphere.Api;
using Pelrinor.Sphere.Api.Cache;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Board.Repository
{
    /// <summary>
    /// Репозиторий для досок
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public partial class BoardRepository
    {

        /// <summary>
        /// Обновить состояние задачи
        /// </summary>
        /// <param name="state"></param>
        public async Task<BoardTaskState?> UpdateTaskStateAsync(BoardTaskState state, Guid userUid, CancellationToken ct)
        {
            try
            {
                // The project named by the incoming state is checked first, before any database
                // read.
                if (!CanEdit(state.ProjectUid, userUid))
                {
                    // This exception is caught below, so the caller receives null rather than an
                    // error.
                    throw new Exception("У пользователя нет прав на редактирование");
                }
                var item = await _sphereContext
                    .BoardTaskState
                    .FirstOrDefaultAsync(x => x.Id == state.Id);

                // When no row has this Id, the incoming object is inserted as given.
                if (item == null)
                {
                    var result = _sphereContext.BoardTaskState.Add(state);
                    await _sphereContext.SaveChangesAsync(ct);
                    return result.Entity;
                }
                else
                {
                    // Rechecks against the stored row's project, so a state from a project the
                    // user cannot edit can't be changed by sending a ProjectUid the user can edit.
                    if (!CanEdit(item.ProjectUid, userUid))
                    {
                        throw new Exception("У пользователя нет прав на редактирование");
                    }
                    // SetValues copies every scalar property of the incoming state onto the
                    // tracked row, ProjectUid included.
                    _sphereContext.Entry(item).CurrentValues.SetValues(state);
                    await _sphereContext.SaveChangesAsync(ct);
                    return item;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка корректировки статуса");
                return null;
            }
        }

        /// <summary>
        /// Создать проект
        /// </summary>
        /// <param name="project"></param>
        /// <param name="userUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<BoardProject?> CreateProject(
            BoardProject project,
            CancellationToken ct,
            Guid userUid)
        {
            try
            {
                // If any later save throws, the transaction is disposed without Commit and the
                // earlier saves are rolled back.
                using var transaction = _sphereContext.Database.BeginTransaction();
                // Keys are reset to defaults so the saved project gets values assigned on save;
                // project.Uid is read only after SaveChangesAsync.
                project.Id = 0;
                project.Uid = Guid.Empty;
                project.IsClosed = false;
                project = _sphereContext.BoardProject.Add(project).Entity;
                // Saved before building the states because each one needs the project's Uid.
                await _sphereContext.SaveChangesAsync(ct);
                // Default columns ordered by IndexNumber 0, 1, 2; only the last one allows closing
                // tasks.
                var states = new BoardTaskState[]
                {
                    new BoardTaskState()
                    {
                        Name = "Нужно сделать",
                        CanCloseTasks = false,
                        IndexNumber = 0,
                        ProjectUid = project.Uid
                    },
                    new BoardTaskState()
                    {
                        Name = "В работе",
                        CanCloseTasks = false,
                        IndexNumber = 1,
                        ProjectUid = project.Uid
                    },
                    new BoardTaskState()
                    {
                        Name = "Выполнено",
                        CanCloseTasks = true,
                        IndexNumber = 2,
                        ProjectUid = project.Uid
                    },
                };
                _sphereContext.BoardTaskState.AddRange(states);
                await _sphereContext.SaveChangesAsync(ct);
                var group = new Api.Data.Models.Group()
                {
                    Name = "Группа проекта \"" + project.Name + "\"",
                    TypeId = 1
                };
                group = _sphereContext.Group.Add(group).Entity;
                // Saved here so group.Uid is available for the link and the membership below.
                await _sphereContext.SaveChangesAsync(ct);
                var boardLink = new Api.Data.Models.GroupBoardProject()
                {
                    GroupUid = group.Uid,
                    ProjectUid = project.Uid,
                    TypeId = 1
                };
                _sphereContext.GroupBoardProject.Add(boardLink);
                await _sphereContext.SaveChangesAsync(ct);
                var groupUser = new Api.Data.Models.GroupSecUser()
                {
                    GroupUid = group.Uid,
                    UserUid = userUid
                };
                _sphereContext.GroupSecUser.Add(groupUser);
                await _sphereContext.SaveChangesAsync(ct);
                // Commit runs only after all five saves have succeeded.
                transaction.Commit();
                return project;

            }
            catch (Exception ex)
            {
                // Any failure lands here and returns null; nothing was committed, since Commit is
                // the last step.
                _logger.LogError(ex, "Ошибка получения документа для задачи");
                return null;
            }
        }
    }
}
