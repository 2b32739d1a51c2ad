/*
 * Reads ratification processes from the Sphere database context without change tracking and
 * returns them as RatProcView rows with their responsible lists. GetRatProc filters in two passes:
 * it first collects matching process Ids, then loads the views for those Ids. The other two
 * methods page or count the whole view through LazyLoadArgs. Every method logs any exception and
 * returns null.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository;

public partial class RatificationRepository
{
	//////////////////
	// GetRatProc() //
	//////////////////
	/// <summary>
	/// Get (active) ratification procs initiated by the user or by users the user substitutes.
	/// </summary>
	/// <returns>
	/// IEnumerable of RatProcView objects.
	/// </returns>
	public async Task<IEnumerable<RatProcView>?> GetRatProc(Guid userUid, CancellationToken ct,
		int searchLimit = 50)
	{
		try
		{
			// 1. Получить полный список пользователей (замещающих и текущего), в лице которых был
			// согласован и инициирован процесс согласования
			int stepState = 64;
			int archiveType = 0;

			// Only processes whose AuthorUid appears in this list from the substitutions service
			// can match below.
			IEnumerable<Guid> subst = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Ratification, ct);

			// A process joins with each of its steps, so it matches if any one step meets the step
			// conditions. Distinct collapses several matching steps to one Id.
			var query = _sphereContext.RatProcess.AsNoTracking()
				.Join(_sphereContext.RatProcessStep.AsNoTracking(), rat => rat.Uid, step => step.ProcUid, (rat, step) => new {rat, step})
				.Where(rs =>
					rs.rat.AuthorUid != null && subst.Contains(rs.rat.AuthorUid.Value) && (
						rs.rat.StateId == 1 || rs.rat.StateId == 2
					) && rs.rat.IsArchive == archiveType && rs.step.StateId == (int?)stepState && rs.step.Iscontinued != null &&
					!rs.step.Iscontinued.Value)
				.Select(h => h.rat.Id)
				.Distinct();

			int[] ids;


			// A positive limit keeps the largest Ids. With searchLimit 50 and 80 matches, the 50
			// highest Ids are kept. Zero or a negative value returns every match.
			if (searchLimit > 0)
				ids = await query.OrderByDescending(i => i).Take(searchLimit).ToArrayAsync(ct);
			else
				ids = await query.ToArrayAsync(ct);

			// 2. Получить представления найденных процессов вместе со списками ответственных


			RatProcView[] result = await _sphereContext.RatProcView.AsNoTracking()
				.Include(s => s.RatProcessXtResponsiblelist)
				.Where(r => ids.Contains(r.Id!.Value))
				.ToArrayAsync(ct);

			// The view query sets no order, so the descending Id order used to pick the Ids may
			// not carry over into this array.
			return result;
		}
		catch (Exception e)
		{
			_logger.LogError(e, $"Ошибка получения процессов согласования ОТ пользователя {userUid}");
			// Null signals a failure to callers, while an empty array means nothing matched.
			return null;
		}
	}
	#region Вспомогательные отары-методы

	public async Task<IEnumerable<RatProcView>?> GetRatProcCop(CancellationToken ct, LazyLoadArgs? args = null)
	{
		try
		{
			// Filtering and paging come from args, which may be null.
			return await _sphereContext.RatProcView.AsNoTracking()
					.Include(e => e.RatProcessXtResponsiblelist)
				.LazyLoadAsync(args, ct);
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Ошибка получения части списка согласований");
			return null;
		}
	}

	public async Task<int?> GetRatProcCopCount(CancellationToken ct, LazyLoadArgs? args = null)
	{
		try
		{
			// The count uses the same base query as GetRatProcCop, so it matches the pages that
			// method returns for the same args.
			return await _sphereContext.RatProcView.AsNoTracking()
					.Include(e => e.RatProcessXtResponsiblelist)
				.LazyGetCountAsync(args, ct);
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Ошибка получения количества согласований");
			return null;
		}
	}
	#endregion
}
