/*
 * Writes board groups, projects, tasks and task states through the EF Core context, and reads a
 * project's members with raw SQL. Single-item updates load the stored row, copy the incoming
 * values onto it with CurrentValues.SetValues, and pin key and ownership columns so
 * SaveChangesAsync leaves them as stored. Project, task and state edits must first pass CanEdit
 * with a project uid and the user uid; a false result throws. Every update method logs failures
 * and returns null or false, so callers learn of failure only from the return value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Board.Repository;

public partial class BoardRepository
{

	public async Task<Group> UpdateGroup(Group group, CancellationToken ct)
	{
		try
		{
			// The row is tracked, so SetValues marks as modified only the properties whose
			// incoming values differ from the stored ones.
			var groupToUpdate = await _sphereContext.Group.FirstOrDefaultAsync(x => x.Id == group.Id);
			var groupEntity = _sphereContext.Entry(groupToUpdate);

			groupEntity.CurrentValues.SetValues(group);
			// Pinning Id and Uid after SetValues keeps whatever the incoming object carries for
			// them out of the UPDATE.
			groupEntity.Property(x => x.Id).IsModified = false;
			groupEntity.Property(x => x.Uid).IsModified = false;
			await _sphereContext.SaveChangesAsync(ct);

			group = groupEntity.Entity;

			return group;
		}
		catch (Exception ex)
		{
			// Any failure, including no row for the id (Entry then gets null and throws), is
			// logged here and reported only as null.
			_logger.LogError(ex, "Ошибка обновления группы");

			return null;
		}
	}

	public async Task<BoardProject> UpdateBoardProject(BoardProject project, Guid userUid ,CancellationToken ct)
	{
		try
		{
			var projectToUpdate = _sphereContext.BoardProject.FirstOrDefault(x => x.Id == project.Id);
            // The stored project's Uid decides the permission, not the incoming one; a missing row
            // and a refused edit both throw the same way.
            if(projectToUpdate == null || !CanEdit(projectToUpdate.Uid, userUid))
            {
                throw new Exception("У пользователя нет прав на редактирование");
            }
			var projectEntity = _sphereContext.Entry(projectToUpdate);
		
			projectEntity.CurrentValues.SetValues(project);
			projectEntity.Property(x => x.Id).IsModified = false;
			projectEntity.Property(x => x.Uid).IsModified = false;
			await _sphereContext.SaveChangesAsync(ct);

			project = projectEntity.Entity;

			return project;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Ошибка получения документа для задачи");

			return null;
		}
	}
    public async Task<BoardTask> UpdateBoardTask(BoardTask task, Guid userUid,CancellationToken ct)
	{
		try
		{
			var taskToUpdate = await _sphereContext.BoardTask.FirstOrDefaultAsync(x => x.Id == task.Id);
            // The `!.Value` throws when the stored task has no project, and that also ends in the
            // null return.
            if(taskToUpdate == null || !CanEdit(taskToUpdate.ProjectUid!.Value, userUid))
            {
                throw new Exception("У пользователя нет прав на редактирование");
            }
            // Runs before the tracked row receives the new values, so it sees the stored task and
            // the incoming one side by side.
            await AddTaskLog(task, userUid, ct);
			var taskEntity = _sphereContext.Entry(taskToUpdate);
              
			taskEntity.CurrentValues.SetValues(task);
			// Id, IdInProject, Uid, AuthorUid, ProjectUid and CreateDate keep their stored values,
			// so this method cannot move a task to another project.
			taskEntity.Property(x => x.Id).IsModified = false;
			taskEntity.Property(x => x.IdInProject).IsModified = false;
			taskEntity.Property(x => x.Uid).IsModified = false;
			taskEntity.Property(x => x.AuthorUid).IsModified = false;
			taskEntity.Property(x => x.ProjectUid).IsModified = false;
			taskEntity.Property(x => x.CreateDate).IsModified = false;
			
			await _sphereContext.SaveChangesAsync(ct);

			// Returns the caller's object, not the tracked entity, so any pinned fields hold what
			// the caller sent.
			return task;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Ошибка обновления задачи");

			return null;
		}
	}
     public async Task<BoardTaskState> UpdateBoardTaskState(BoardTaskState state, Guid userUid, CancellationToken ct)
     {
         try
         {
             // The Guid? cast makes a missing row yield null instead of Guid.Empty, so CanEdit
             // falls back to the incoming ProjectUid.
             var storedProjectUid = await _sphereContext.BoardTaskState.AsNoTracking()
                 .Where(x => x.Id == state.Id)
                 .Select(x => (Guid?)x.ProjectUid)
                 .FirstOrDefaultAsync(ct);
             if(!CanEdit(storedProjectUid ?? state.ProjectUid, userUid))
             {
                 throw new Exception("У пользователя нет прав на редактирование");
             }           
             // Update attaches the incoming object and marks every property modified, so all
             // columns except Id and ProjectUid are overwritten.
             var taskState = _sphereContext.BoardTaskState.Update(state);           
             taskState.Property(x => x.Id).IsModified = false;
             taskState.Property(x => x.ProjectUid).IsModified = false;
             state = taskState.Entity;
             await _sphereContext.SaveChangesAsync(ct);

             return state;
         }
         catch (Exception ex)
         {
             _logger.LogError(ex, "Ошибка обновления статуса");

             return null;
         }
     }
     public async Task<bool> UpdateBoardTaskStates(IEnumerable<BoardTaskState> taskStates,Guid userUid ,CancellationToken ct)
     {
         try
         {   
             // Materialised once so that it is enumerated only once; an empty sequence makes First
             // throw, which the catch turns into false.
             var stateList = taskStates.ToList();
             if(!CanEdit(stateList.First().ProjectUid, userUid))
             {
                 throw new Exception("У пользователя нет прав на редактирование");
             }
             var stateIds = stateList.Select(x => x.Id).ToList();
             // Ids with no stored row add nothing here.
             var storedStateProjectUids = await _sphereContext.BoardTaskState.AsNoTracking()
                 .Where(x => stateIds.Contains(x.Id))
                 .Select(x => x.ProjectUid)
                 .ToListAsync(ct);
             // Example: two incoming states claim project A, but one is stored under B; the set is
             // {A, B}, CanEdit(B) fails, and nothing is saved.
             if(stateList.Select(x => x.ProjectUid).Concat(storedStateProjectUids).Distinct().Any(p => !CanEdit(p, userUid)))
             {
                 throw new Exception("У пользователя нет прав на редактирование");
             }
             // Unlike the single-state update, ProjectUid is not pinned here.
             _sphereContext.UpdateRange(stateList);
             await _sphereContext.SaveChangesAsync(ct);
             return true;
         }
         catch (Exception ex)
         {
             _logger.LogError(ex, "Ошибка обновления статуса");

             return false;
         }
     }
     public async Task<bool> UpdateBoardTasks(IEnumerable<BoardTask> tasks, Guid userUid, CancellationToken ct)
     {
         try
         {
            var taskList = tasks.ToList();
            if(!CanEdit(taskList.First().ProjectUid!.Value, userUid))
            {
                throw new Exception("У пользователя нет прав на редактирование");
            }
            var taskIds = taskList.Select(x => x.Id).ToList();
            var storedTaskProjectUids = await _sphereContext.BoardTask.AsNoTracking()
                .Where(x => taskIds.Contains(x.Id))
                .Select(x => x.ProjectUid)
                .ToListAsync(ct);
            // A null project uid, incoming or stored, fails the check.
            if(taskList.Select(x => x.ProjectUid).Concat(storedTaskProjectUids).Distinct().Any(p => !p.HasValue || !CanEdit(p.Value, userUid)))
            {
                throw new Exception("У пользователя нет прав на редактирование");
            }
             _sphereContext.UpdateRange(taskList);
             await _sphereContext.SaveChangesAsync(ct);

             return true;
         }
         catch (Exception ex)
         {
             _logger.LogError(ex, "Ошибка обновления задач");

             return false;
         }
     }

     /// <summary>
     /// Users are joined through BoardProjectMember on UserId; FromSqlRaw sends projectUid as a
     /// parameter for {0}. Exceptions here reach the caller.
     /// </summary>
     public async Task<IEnumerable<Data.Models.SecUser>> GetProjectMembers(Guid projectUid)
     {
         var sql = @"
			select u.* from ""BoardProjectMember"" as bpm
			left join ""SecUser"" as u on u.""Id"" = bpm.""UserId""
			where bpm.""ProjectUid"" = {0}";
         
         return await _sphereContext.SecUser.FromSqlRaw(sql, projectUid).ToListAsync();
     }
}
