/*
 * Reads board data for a user through Entity Framework Core: task change logs, per-user board
 * logs, projects, assignable users and project tasks. Project lookups and task queries start from
 * GetProjectsQuery(userUid), so results are limited to what that query yields for the caller. The
 * task queries embed it as a subquery through Any. Every query uses AsNoTracking, so returned
 * entities are not tracked by the context. Every method catches any exception, logs it and returns
 * null, so callers must tell null (failure) from an empty array (nothing found).
 */
using System.Collections;
using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Board.Repository;

public partial class BoardRepository
{
	public async Task<IEnumerable<BoardTaskLogs>> GetLogs(int taskId, CancellationToken ct)
	{
		try
		{
			// The inner join drops any log whose AuthorUid has no matching SecUser row. The
			// projection returns only the change fields and an author holding just Uid and
			// Displaytxt, and no ordering is applied.
			var logs = await _sphereContext.BoardTaskLogs
				.AsNoTracking()
				.Join(_sphereContext.SecUser.AsNoTracking(), Logs => Logs.AuthorUid, Author => Author.Uid,
					(Logs, Author) => new { Logs, Author })
				.Where(joined => joined.Logs.TaskId == taskId)
				.Select(joined => new BoardTaskLogs
				{
					OldValue = joined.Logs.OldValue,
					NewValue = joined.Logs.NewValue,
					PropertyName = joined.Logs.PropertyName,
					ChangeDate = joined.Logs.ChangeDate,
					AuthorU = new SecUser { Uid = joined.Author.Uid, Displaytxt = joined.Author.Displaytxt }
				})
				.ToArrayAsync(ct);
			return logs;
		}
		catch (Exception exception)
		{
			_logger.LogError(exception, "Ошибка получения логов по ID");
			return null;
		}
	}

	public async Task<IEnumerable<BoardLog>> GetLogs(Guid userUid, CancellationToken ct)
	{
		try
		{
			// Selects logs by ResponsibleUid, not by author, and returns whole entities.
			var logs = await _sphereContext.BoardLogs
				.Where(x => x.ResponsibleUid == userUid).AsNoTracking().ToArrayAsync(ct);
			return logs;
		}
		catch (Exception exception)
		{
			_logger.LogError(exception, "Ошибка получения логов для пользователя");
			return null;
		}
	}

	public async Task<BoardProject> GetProjectByUid(Guid projectUid, Guid userUid)
	{
		try
		{
			// Null comes back both when no visible project has this Uid and when the query throws.
			var project = await GetProjectsQuery(userUid).FirstOrDefaultAsync(x => x.Uid == projectUid);
			return project;
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Ошибка получения документа для задачи");
			return null;
		}
	}

	public async Task<BoardProject> GetProjectByName(string projectName, Guid userUid)
	{
		try
		{
			// The name must match exactly; if several visible projects share it, whichever row the
			// database returns first is taken.
			var project = await GetProjectsQuery(userUid).FirstOrDefaultAsync(x => x.Name == projectName);
			return project;
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Ошибка получения документа для задачи");
			return null;
		}
	}


	public async Task<IEnumerable<BoardProject>> GetActiveProjects(Guid userUid, CancellationToken ct)
	{
		try
		{
			// Only projects with IsClosed false are kept.
			var projects = await GetProjectsQuery(userUid)
				.Where(t => t.IsClosed == false)
				.ToArrayAsync(ct);
			return projects;
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Ошибка получения документа для задачи");
			return null;
		}
	}

	public async Task<IEnumerable<SecUser>> GetBoardAssignUsers(Guid projectUid, Guid userUid, CancellationToken ct)
	{
		try
		{
			// Only tasks of projects the caller sees count, so a caller without access gets an
			// empty array, not null. Distinct keeps a user responsible for several tasks from
			// appearing more than once.
			var users = await _sphereContext.BoardTask.Where(task => task.ProjectUid == projectUid)
				.Where(task => GetProjectsQuery(userUid).Any(project => project.Uid == task.ProjectUid))
				.Join(_sphereContext.SecUser, task => task.ResponsibleUid, user => user.Uid, (task, user) => user)
				.Distinct().AsNoTracking().ToArrayAsync(ct);
			return users;
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Ошибка получения документа для задачи");
			return null;
		}
	}

	public async Task<IEnumerable<BoardTask>> GetTasksByProject(string projectName, Guid userUid, CancellationToken ct)
	{
		try
		{
			// Include loads each task's ProjectU. GetMonitorTasksByProject filters on
			// ProjectU.Name too but does not load it.
			var tasks = await _sphereContext.BoardTask.AsNoTracking()
				.Include(x => x.ProjectU)
				.Where(t => t.ProjectU.Name == projectName)
				.Where(task => GetProjectsQuery(userUid).Any(project => project.Uid == task.ProjectUid))
				.ToArrayAsync(ct);
			return tasks;
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Ошибка получения документа для задачи");
			return null;
		}
	}

	public async Task<IEnumerable<BoardTask>> GetMonitorTasksByProject(string projectName,
		LazyLoadArgs args,
		Guid userUid, CancellationToken ct)
	{
		// With Offset 20 and Count 10 the query skips 20 visible tasks and returns at most 10. A
		// null Offset or Count falls back to 0 or int.MaxValue, so with both null every matching
		// task is returned.
		try
		{
			// The page window from args.Offset and args.Count is applied after the name and access
			// filters, so it counts only the tasks the user may see.
			var tasks = await _sphereContext.BoardTask.AsNoTracking()
				.Where(t => t.ProjectU.Name == projectName)
				.Where(task => GetProjectsQuery(userUid).Any(project => project.Uid == task.ProjectUid))
				.Skip(args.Offset ?? 0)
				.Take(args.Count ?? int.MaxValue)
				.AsNoTracking()
				.AsSplitQuery()
				.ToArrayAsync(ct);
			return tasks;
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Ошибка получения документа для задачи");
			return null;
		}
	}
}
