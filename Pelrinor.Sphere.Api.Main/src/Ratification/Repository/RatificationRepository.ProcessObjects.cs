using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository;

/// <summary>
/// Класс репозитория для согласования
/// </summary>
public partial class RatificationRepository
{
    /// <summary>
    /// Получение наименьшей даты согласования для заданного объекта
    /// </summary>
    /// <param name="ratObjUid">Uid объекта согласования</param>
    /// <param name="ct">CancellationToken</param>
    /// <returns>Дата согласования</returns>
    public async Task<DateTime?> GetMinDateAddByRatObjUid(Guid ratObjUid, CancellationToken ct)
    {
        try
        {
            // MinAsync over a non-nullable DateTime throws when the object has no processes; the
            // catch turns that into null, so "no approvals" and a database error look the same to
            // callers.
            return await _sphereContext.RatProcessObject
                .AsNoTracking()
                .Join(_sphereContext.RatProcess.AsNoTracking(),
                    o => o.ProcUid,
                    rat => rat.Uid,
                    (o, rat) => new { o, rat })
                .Where(h => h.o.ObjUid == ratObjUid)
                .Select(h => h.rat.DateAdd)
                .MinAsync(ct);
        }
        catch (Exception e)
        {
            // Every failure, including cancellation through ct, is logged and reported as null
            // rather than rethrown.
            _logger.LogError(e, "Ошибка получения наименьшей даты согласований для объекта {ratObjUid}", ratObjUid);
            return null;
        }
    }

    /// <summary>
    /// Получение шага согласования по Uid
    /// </summary>
    /// <param name="stepUid">Uid шага согласования</param>
    /// <param name="ct">Токен закрытия потока</param>
    /// <returns>Шаг согласования</returns>
    public async Task<RatProcStepView?> GetRatProcStepView(Guid stepUid, CancellationToken ct)
    {
        try
        {
            // Loaded without tracking, so changes to the returned step or its responsible persons
            // are not saved through this context.
            var ratProcStepView = await _sphereContext.RatProcStepView
                .AsNoTracking()
                .Include(s => s.StepResponsibleList!)// оставлено для совместимости с прошлой версией апи
                .Where(x => x.Uid == stepUid)
                .FirstOrDefaultAsync(ct);

            // Null both when no step has this Uid and when the query fails.
            return ratProcStepView;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения шага согласования {stepUid}", stepUid);
            return null;
        }
    }

    /// <summary>
    /// Получение шага согласования по reference
    /// </summary>
    /// <param name="id">id шага информационной модели</param>
    /// <param name="ct">Токен закрытия потока</param>
    /// <returns>Шаг согласования</returns>
    public async Task<RatProcStepView?> GetRatProcStepView(int id, CancellationToken ct)
    {
        try
        {
            // Looks the step up by its integer Id rather than its Uid; otherwise the same as the
            // Uid overload.
            var ratProcStepView = await _sphereContext.RatProcStepView
                .AsNoTracking()
                .Include(s => s.StepResponsibleList!)// оставлено для совместимости с прошлой версией апи
                .Where(x => x.Id == id)
                .FirstOrDefaultAsync(ct);

            return ratProcStepView;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения шага согласования {id}", id);
            return null;
        }
    }
    /// <summary>
    /// Получение объекта согласования для заданного процесса
    /// </summary>
    /// <param name="parentUid">Uid родительского шага связанного с шагом переданным в процедуру</param>
    /// <param name="procUid">Uid процесса</param>
    /// <param name="ct">CancellationToken</param>
    /// <returns>Широкий объект согласования</returns>
    public async Task<RatProcessObject?> GetRatProcessObjectForProcess(Guid? parentUid, Guid procUid, CancellationToken ct)
    {
        try
        {
            RatProcessStep? findingParentStep = null;

            // An empty Guid counts the same as no parent, so the lookup falls back to procUid
            // instead of matching a step with an all-zero key.
            if (parentUid.HasValue && !parentUid.Value.Equals(Guid.Empty))
            {
                findingParentStep = await _sphereContext.RatProcessStep
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Uid == parentUid, ct);
            }

            // The parent step's process wins over procUid; procUid is used only when there is no
            // parent, the parent is not found, or it has no process.
            if (findingParentStep?.ProcUid != null)
            {
                // FirstOrDefault without ordering returns an arbitrary object when a process has
                // several.
                return await _sphereContext.RatProcessObject
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.ProcUid == findingParentStep.ProcUid, ct);
            }
            return await _sphereContext.RatProcessObject
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.ProcUid == procUid, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения объекта согласования для процесса {procUid}", procUid);
            return null;
        }
    }
}
