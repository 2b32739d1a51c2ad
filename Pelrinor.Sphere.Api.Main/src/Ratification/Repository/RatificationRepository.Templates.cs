/*
 * Creates and deletes process templates and counts archived ratifications on the shared context.
 * Creating writes the template, its responsible rows and its step rows in one save. The count
 * covers ratifications linked to a user through substitution lists. Each method logs a caught
 * exception and returns null, so callers read null as failure.
 */
using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository;

public partial class RatificationRepository
{
	public async Task<RatProcessTemplate> CreateProcessTemplate(RatProcessTemplate templ, CancellationToken ct = default)
	{
		try
		{

			templ.Uid = Guid.NewGuid();
			// Id 0 lets the store assign a new key on insert.
			templ.Id = 0;
			if (templ.ResponsibleList is null)
			{
				templ.ResponsibleList = new List<RatProcessTemplateXtResponsiblelistView>();
			}
			// Each responsible row gets its own Uid and points at the template through TemplUid,
			// so rows saved through their own table stay linked.
			foreach (var resp in templ.ResponsibleList)
			{
				resp.TemplUid = templ.Uid;
				resp.Uid = Guid.NewGuid();
			}

			foreach (var step in templ.ListOfSteps)
			{
				step.TemplUid = templ.Uid;
				step.Uid = Guid.NewGuid();
			}

			// The lists are views of their tables: the rows are written through the tables, and the
			// template is added without them so that the views are not written.
			var responsibles = templ.ResponsibleList;
			var steps = templ.ListOfSteps;
			await _sphereContext.RatProcessTemplateXtResponsiblelist.AddRangeAsync(responsibles.Select(r => (RatProcessTemplateXtResponsiblelist)r), ct);
			await _sphereContext.RatProcessTemplateXtStep.AddRangeAsync(steps.Select(s => (RatProcessTemplateXtStep)s), ct);
			templ.ResponsibleList = null;
			templ.ListOfSteps = null;

			var entry = await _sphereContext.RatProcessTemplate.AddAsync(templ, ct);
			await _sphereContext.SaveChangesAsync(ct);
			// Detaching lets the lists be put back on the returned object without the context
			// tracking them; the caller gets the new Uid and Id.
			_sphereContext.Entry(templ).State = EntityState.Detached;
			templ.ResponsibleList = responsibles;
			templ.ListOfSteps = steps;
			return templ;
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Ошибка создания шаблона процесса");
			return null;
		}
	}
	public async Task<bool?> DeleteTemplate(int id, CancellationToken ct = default)
	{
		try
		{
			// If no template matches, the save still runs and true is returned.
			_sphereContext.RatProcessTemplate.RemoveRange(_sphereContext.RatProcessTemplate.Where(x => x.Id == id));
			await _sphereContext.SaveChangesAsync(ct);
			return true;
		}
		catch (Exception e)
		{
			_logger.LogError(e, $"Ошибка удаления шаблона процесса {id}");
			return null;
		}
	}

	/// <summary>
	/// Возвращает количество закрытых согласований, где указанный пользователь (или замещаемые им) - отправитель или ответственный
	/// </summary>
	public async Task<int?> GetClousedCountRat(Guid forUserUid, CancellationToken ct = default)
	{
		try
		{
			// зами согласований пользователей, заменяющих текущего
			var subst = await _substitutionsService.GetForSubUsersList(forUserUid, SubstitutionTypes.Agreement, ct);

			// A ratification counts once if its author or any responsible is in subst and
			// IsArchive is 1.
			return await _sphereContext.RatProcess
				.Where(rat => (rat.AuthorUid != null && subst.Contains(rat.AuthorUid.Value) || rat.RatProcessXtResponsiblelist.Any(r => subst.Contains(r.ResponsibleUid))) &&
							  rat.IsArchive == 1)
				.AsNoTracking()
				.CountAsync(ct);
		}
		catch (Exception e)
		{
			_logger.LogError(e, $"Ошибка получения количества закрытых согласований пользователя {forUserUid}");
			return null;
		}
	}
}
