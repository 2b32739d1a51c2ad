/*
 * Deletes OblProfit rows by id through the shared EF Core context and returns a success flag
 * instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Contracts.Repository;

public partial class ContractsRepository
{
#pragma warning disable CA1031
    public async Task<bool> DeleteOblProfitAsync(int profitId, CancellationToken ct)
    {
        try
        {
            // If no row has this id, nothing is removed and the method still returns true.
            _sphereContext.OblProfit.RemoveRange(_sphereContext.OblProfit.Where(x => x.Id == profitId));
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception exception)
        {
            // Any failure, including cancellation through ct, is logged and becomes false.
            _logger.LogError(exception, $"Ошибка удаления записи о факте оплаты {profitId}");
            return false;
        }
    }
#pragma warning restore CA1031
}
