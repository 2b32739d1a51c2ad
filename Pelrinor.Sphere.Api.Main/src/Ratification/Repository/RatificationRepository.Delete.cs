/*
 * Reads and deletes ratification rows through the scoped `_sphereContext`. The read is untracked
 * and materialised into an array. Each delete loads the rows matching a Uid, marks them removed
 * and saves at once. Every method logs any exception and returns null, so callers must tell null
 * (failure) apart from an empty result or true.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository;

/// <summary>
/// Репозиторий данных для работы с согласованием
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public partial class RatificationRepository
{
    /// <summary>
    /// Получить объекты согласования
    /// </summary>
    /// <param name="procUid">Uid согласования</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Объекты согласования</returns>
    public async Task<IEnumerable<RatProcessObject>?> GetProcObjects(Guid procUid, CancellationToken ct)
    {
        try
        {
            // AsNoTracking keeps the returned entities detached, so editing them is not saved by a
            // later SaveChangesAsync on this context. An empty array means the process has no
            // objects.
            var procObjs = await _sphereContext.RatProcessObject
                .AsNoTracking()
                .Where(o => o.ProcUid == procUid)
                .ToArrayAsync(ct);

            return procObjs;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения объектов согласования для процесса {procUid}");
            return null;
        }
    }

    /// <summary>
    /// Удалить процесс алгоритма Ratification
    /// </summary>
    /// <param name="procUid">Uid процесса согласования</param>
    /// <param name="ct">Токен отмены</param>
    public async Task<bool?> DeleteProcess(Guid procUid, CancellationToken ct)
    {
        try
        {
            // RemoveRange runs the query, loads the matching rows and marks them Deleted. Nothing
            // reaches the database until SaveChangesAsync.
            _sphereContext.RatProcess.RemoveRange(_sphereContext.RatProcess.Where(x => x.Uid == procUid));

            // Saves every pending change on the shared context, including changes left by earlier
            // calls in the same scope.
            await _sphereContext.SaveChangesAsync(ct);

            // Also true when no row matched the Uid, so it does not prove the process existed.
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка удаления процесса {procUid}");
            return null;
        }
    }

    /// <summary>
    /// Удалить шаг алгоритма Ratification
    /// </summary>
    /// <param name="stepUid">Uid этапа</param>
    /// <param name="ct">Токен отмены</param>
    public async Task<bool?> DeleteProcessStep(Guid stepUid, CancellationToken ct)
    {
        try
        {
            // Uses the same load-then-remove pattern as DeleteProcess, but for step rows.
            _sphereContext.RatProcessStep.RemoveRange(_sphereContext.RatProcessStep.Where(x => x.Uid == stepUid));

            await _sphereContext.SaveChangesAsync(ct);

            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка удаления шага {stepUid}");
            return null;
        }
    }
}
