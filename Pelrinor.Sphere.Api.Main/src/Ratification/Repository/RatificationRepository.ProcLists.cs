/*
 * Reads ratification processes, their steps and templates from `_sphereContext` with no change
 * tracking, eagerly loading their responsible lists. Each method turns its query into an array and
 * catches any exception, logs it and returns null, so callers must tell null (failure, including
 * cancellation) apart from an empty result. The name search builds an id query and then uses it as
 * a filter on the process view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository;

/// <summary>
/// Репозиторий согласований
/// </summary>
public partial class RatificationRepository
{
    /// <summary>
    /// Получить шагов согласования
    /// </summary>
    /// <param name="procUid">Процесс согласования</param>
    /// <param name="ct">Отмена операции</param>
    /// <returns>Шаги согласования</returns>
    public async Task<IEnumerable<RatProcStepView>> GetRatProcSteps(Guid procUid, CancellationToken ct = default)
    {
        try
        {
            // Only steps whose ProcUid matches are loaded, each with its responsible list. A
            // process with no steps gives an empty array, not null.
            var source = await _sphereContext.RatProcStepView.AsNoTracking().Include(s => s.StepResponsibleList)
                .Where(x => x.ProcUid == procUid)
                .ToArrayAsync(ct);
            
            return source;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения шагов согласования {procUid}");
            // Null here means the query failed, not that no steps exist.
            return null;
        }
    }
    
    
    
    /// <summary>
    /// Получить шаблоны процесса согласования
    /// </summary>
    /// <param name="ct">Отмена операции</param>
    /// <returns>Шаблоны процесса согласования</returns>
    public async Task<IEnumerable<RatProcessTemplate>> GetRatProcessTemplate(CancellationToken ct = default)
    {
        try
        {
            // Loads two levels: each template's responsible list and its steps, then each step's
            // own responsible list.
            var source = await _sphereContext.RatProcessTemplate.Include(t => t.ResponsibleList)
                .Include(t => t.ListOfSteps).ThenInclude(s => s.StepResponsibleList)
                .AsNoTracking()
                .ToArrayAsync(ct);

            return source;
        }
        catch (Exception e)
        {
            _logger.LogError(e,$"Ошибка получения шаблонов процесса согласования");
            return null;
        }
    }
    
   
    /// <summary>
    /// Получить список согласований
    /// </summary>
    /// <param name="ct">Отмена операции</param>
    /// <returns>Список согласований</returns>
    public async Task<IEnumerable<RatProcView>> GetRatProcList(CancellationToken ct = default)
    {
        try
        {
            var source = await _sphereContext.RatProcView
                .AsNoTracking()
                .Include(r => r.RatProcessXtResponsiblelist)
                .ToArrayAsync(ct);

            return source;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения списка согласований");
            return null;
        }
    }

    /// <summary>
    /// Получить процессы по названию
    /// </summary>
    /// <param name="name">Название процесса</param>
    /// <param name="searchLimit">Лимит запроса</param>
    /// <param name="ct">Отмена операции</param>
    /// <returns>Перечень согласований</returns>
    public async Task<IEnumerable<RatProcView>> GetRatProcListByName(string name, int searchLimit, CancellationToken ct = default)
    {
        try
        {
            // This is only a query and is not run yet. The name is wrapped in % for a
            // case-insensitive substring match, so any % or _ inside name also acts as a wildcard.
            var source = _sphereContext.RatProcess.AsNoTracking()
                .Where(rat => EF.Functions.ILike(rat.Name, $"%{name}%")).Select(rat => rat.Id);

            // A positive limit keeps the highest ids. For example, with limit 2 and ids 3, 7, 9 it
            // keeps 9 and 7. A limit of zero or less keeps every match.
            var ids = searchLimit > 0
                ? source.OrderByDescending(r => r).Take(searchLimit)
                : source;

            // ids is still a query, so Contains becomes a subquery inside this single database
            // call. Rows are matched on the nullable Id's value.
            var source2 = await _sphereContext.RatProcView
                .AsNoTracking()
                .Include(s => s.RatProcessXtResponsiblelist)
                .Where(r => ids.Contains(r.Id.Value))
                .ToArrayAsync(ct);

            return source2;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения процессов по названию {name}");
            return null;
        }
    }
}
