/*
 * Marks one parser action as checked: it is loaded by id from the database context, flagged and
 * saved, with the outcome reported as a boolean rather than an exception.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.ProductionPlanning.Repository;

/// <summary>
/// репозиторий для работы с БЗ по ПП
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public partial class ProductionPlanningRepository
{
    /// <summary>
    /// асинхронная отметка обработанного действия
    /// </summary>
    /// <param name="actionId">идентификатор действия</param>
    /// <param name="ct">токен отмены</param>
    /// <returns>true - успешно</returns>
    public async Task<bool> SetActionClosed(int actionId, CancellationToken ct)
    {
        try
        {
            PpParserAction action = await _sphereContext.PpParserAction.Where(x => x.Id == actionId).FirstOrDefaultAsync(ct);
            // An unknown id saves nothing and returns false.
            if (action == null)
                return false;

            action.IsChecked = true;
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is logged with the action id and turned into
            // false, same as a missing action.
            _logger.LogError(ex, $"Ошибка закрытия действия {actionId}");
            return false;
        }
    }
}
