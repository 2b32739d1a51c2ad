/*
 * Loads one contract record from the DocContractView set of the database context. It finds either
 * the actual version of a contract by its Uid or Id, or one specific version by its VersId or
 * VersUid. Each lookup reads without change tracking and passes the matched row, or null when
 * nothing matched, to FillContractData. Any exception is logged with the requested key and turned
 * into a null result, so callers cannot tell a failure from a null that FillContractData returns.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Contracts.Repository;

[SphereService(ServiceLifetime.Scoped)]
public partial class ContractsRepository
{
    /// <summary>
    /// The actual version is the row whose VersId equals its own ActualVersionId, so other versions
    /// of the same contract are filtered out. forUserUid is only forwarded to FillContractData.
    /// </summary>
    public async Task<DocContractView?> GetActual(Guid contractUid, CancellationToken ct, Guid? forUserUid = null)
    {
        try
        {
            var entity = await _sphereContext.DocContractView.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Uid == contractUid && x.VersId == x.ActualVersionId, ct);

            return await FillContractData(entity, ct, forUserUid);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения актуальной версии договора {contractUid}");
            return null;
        }
    }
    
    public async Task<DocContractView?> GetActual(int contractId, CancellationToken ct, Guid? forUserUid = null)
    {
        try
        {
            var entity = await _sphereContext.DocContractView.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == contractId && x.VersId == x.ActualVersionId, ct);

            return await FillContractData(entity, ct, forUserUid);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения актуальной версии договора {contractId}");
            return null;
        }
    }

    /// <summary>
    /// Version lookups apply no actual-version filter and pass no user to FillContractData, so any
    /// stored version can be returned.
    /// </summary>
    public async Task<DocContractView?> Get(int contractVersId, CancellationToken ct)
    {
        try
        {
            var entity = _sphereContext.DocContractView.AsNoTracking()
                .FirstOrDefault(x => x.VersId == contractVersId);

            return await FillContractData(entity, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения версии договора {contractVersId}");
            return null;
        }
    }

    public async Task<DocContractView?> Get(Guid contractVersUid, CancellationToken ct)
    {
        try
        {
            var entity = await _sphereContext.DocContractView.AsNoTracking()
                .FirstOrDefaultAsync(x => x.VersUid == contractVersUid, ct);

            return await FillContractData(entity, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения версии договора {contractVersUid}");
            return null;
        }
    }
}
