using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository;

/// <summary>
/// Очередь шагов, замечания и списки процессов по шагам пользователя
/// </summary>
public partial class RatificationRepository
{
    /// <summary>
    /// Steps whose turn has come: the open steps (neither closed nor continued) of the lowest
    /// OrderFlow above afterOrderFlow (-1: from the first step); steps of one OrderFlow run side by side.
    /// A step returned for revision (state 64) and not yet continued holds the queue at its OrderFlow.
    /// </summary>
    private static IEnumerable<RatProcessStep> DetectNextSteps(IEnumerable<RatProcessStep> steps, double afterOrderFlow)
    {
        var open = steps.Where(x => (x.DateClose == null || x.StateId == 64) && x.Iscontinued != true && (x.OrderFlow ?? 0) > afterOrderFlow).ToArray();
        if (open.Length == 0)
            return open;

        var next = open.Min(x => x.OrderFlow ?? 0);
        return open.Where(x => (x.OrderFlow ?? 0) == next && x.DateClose == null).ToArray();
    }

    /// <summary>
    /// Отметить поступившими шаги процесса, до которых дошла очередь, и уведомить их ответственных
    /// </summary>
    public async Task NotifyNextSteps(Guid procUid, CancellationToken ct)
    {
        try
        {
            var proc = await _sphereContext.RatProcess
                .Include(p => p.RatProcessStep)
                .ThenInclude(s => s.RatProcessStepXtResponsiblelist)
                .FirstOrDefaultAsync(p => p.Uid == procUid, ct);
            if (proc == null)
                return;

            await AddNextStepNotifications(proc.RatProcessStep, proc.Name, ct);
            await _sphereContext.SaveChangesAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка передачи очереди шагов процесса {procUid}");
        }
    }

    /// <summary>
    /// Добавить замечание к процессу согласования
    /// </summary>
    public async Task<RatProcessAdmonition?> AddAdmonition(RatProcessAdmonition data, CancellationToken ct)
    {
        try
        {
            data.Id = 0;
            data.Uid = Guid.NewGuid();
            data.AdmonitionDateAdd ??= DateTime.Now;
            await _sphereContext.RatProcessAdmonition.AddAsync(data, ct);
            await _sphereContext.SaveChangesAsync(ct);
            return data;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка добавления замечания к процессу {data.ProcUid}");
            return null;
        }
    }

    /// <summary>
    /// Processes with a step that the filter keeps and whose responsible, or one of its responsible
    /// list, is the user or one he substitutes; a null isArchive takes open and closed processes.
    /// </summary>
    private async Task<IQueryable<RatProcView>> ProcessesOfSteps(Guid userUid, Expression<Func<RatProcessStep, bool>> stepFilter,
        int? isArchive, CancellationToken ct)
    {
        var subst = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Ratification, ct);
        var procUids = _sphereContext.RatProcessStep.AsNoTracking()
            .Where(stepFilter)
            .Where(s => s.ResponsibleUid != null && subst.Contains(s.ResponsibleUid.Value)
                        || s.RatProcessStepXtResponsiblelist.Any(r => subst.Contains(r.ResponsibleUid)))
            .Select(s => s.ProcUid);

        return _sphereContext.RatProcView.AsNoTracking()
            .Include(r => r.RatProcessXtResponsiblelist)
            .Where(r => procUids.Contains(r.Uid) && (isArchive == null || r.IsArchive == isArchive));
    }

    /// <summary>
    /// Процессы по шагам пользователя, новые первыми; searchLimit 0 и меньше - без ограничения
    /// </summary>
    public async Task<IEnumerable<RatProcView>?> GetProcessesOfSteps(Guid userUid, Expression<Func<RatProcessStep, bool>> stepFilter,
        int? isArchive, int searchLimit, CancellationToken ct)
    {
        try
        {
            var query = (await ProcessesOfSteps(userUid, stepFilter, isArchive, ct)).OrderByDescending(r => r.DateAdd);
            return searchLimit > 0
                ? await query.Take(searchLimit).ToArrayAsync(ct)
                : await query.ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения процессов по шагам пользователя {userUid}");
            return null;
        }
    }

    /// <summary>
    /// Страница процессов по шагам пользователя
    /// </summary>
    public async Task<IEnumerable<RatProcView>?> GetProcessesOfStepsLazy(Guid userUid, Expression<Func<RatProcessStep, bool>> stepFilter,
        LazyLoadArgs args, CancellationToken ct)
    {
        try
        {
            return await (await ProcessesOfSteps(userUid, stepFilter, null, ct)).LazyLoadAsync(args, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения части процессов по шагам пользователя {userUid}");
            return null;
        }
    }

    /// <summary>
    /// Количество процессов по шагам пользователя
    /// </summary>
    public async Task<int?> GetProcessesOfStepsCount(Guid userUid, Expression<Func<RatProcessStep, bool>> stepFilter,
        LazyLoadArgs args, CancellationToken ct)
    {
        try
        {
            return await (await ProcessesOfSteps(userUid, stepFilter, null, ct)).LazyGetCountAsync(args, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения количества процессов по шагам пользователя {userUid}");
            return null;
        }
    }

    /// <summary>
    /// Open processes with admonitions that are not removed: those the user, or one he substitutes,
    /// raised (mine) and those on processes they started (fromMe).
    /// </summary>
    public async Task<IEnumerable<RatProcView>?> GetProcessesWithAdmonitions(Guid userUid, bool mine, bool fromMe, int searchLimit,
        CancellationToken ct)
    {
        try
        {
            var subst = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Ratification, ct);
            var removed = (int)ProcessAdmonitionStatus.Снято;
            var query = _sphereContext.RatProcView.AsNoTracking()
                .Include(r => r.RatProcessXtResponsiblelist)
                .Where(r => r.IsArchive == 0 && _sphereContext.RatProcessAdmonition.Any(a => a.ProcUid == r.Uid
                    && a.AdmonitionStateId != removed
                    && (mine && a.AdmonitionAuthorUid != null && subst.Contains(a.AdmonitionAuthorUid.Value)
                        || fromMe && r.AuthorUid != null && subst.Contains(r.AuthorUid.Value))))
                .OrderByDescending(r => r.DateAdd);

            return searchLimit > 0
                ? await query.Take(searchLimit).ToArrayAsync(ct)
                : await query.ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения процессов с замечаниями пользователя {userUid}");
            return null;
        }
    }
}
