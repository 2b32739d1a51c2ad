/*
 * Reads contract version rows from the contract view without change tracking. It counts versions
 * in a creation-date period, optionally narrowed by responsible employee and author, and loads
 * every row for one contract by numeric Id or by Uid before handing them to FillContractData. Each
 * method catches any exception, logs it and returns null, so null means failure, not zero or
 * empty.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Contracts.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public partial class ContractsRepository
    {
        public async Task<int?> CountContractsAsync(Period period, Guid? responsibleUid, Guid? authorUid, CancellationToken ct)
        {
            try
            {
                // A default Start or End leaves that side open. Bounds compare the date part only,
                // so a row created 31 March 18:00 still counts when End is 31 March. Rows with
                // null DateCreate drop out once any bound is set.
                return await _sphereContext.DocContractView.AsNoTracking()
                    .Where(x => (period.Start == default || x.DateCreate != null && x.DateCreate.Value.Date >= period.Start) &&
                        (period.End == default || x.DateCreate != null && x.DateCreate.Value.Date <= period.End))
                    .If(responsibleUid.HasValue, x => x.ResponsibleEmployeeUid == responsibleUid.Value)
                    .If(authorUid.HasValue, x => x.VersAuthorUid == authorUid.Value)
                    .Distinct().CountAsync(ct);
            }
            catch (Exception ex)
            {
                // Cancellation through ct also lands here and yields null.
                _logger.LogError(ex, "Ошибка получения кол-ва версий договоров");
                return null;
            }
        }

        public async Task<IEnumerable<DocContractView>?> GetContractVersionsAsync(int contractId,
            CancellationToken ct)
        {
            try
            {
                // Every view row sharing this Id is returned, and an empty array still goes
                // through FillContractData.
                var contracts = await _sphereContext.DocContractView.AsNoTracking()
                    .Where(x => x.Id == contractId)
                    .ToArrayAsync(ct);
                return await FillContractData(contracts, ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения версий договора {contractId}");
                return null;
            }
        }

        public async Task<IEnumerable<DocContractView>?> GetContractVersionsAsync(Guid contractUid,
            CancellationToken ct)
        {
            try
            {
                // Same lookup as the Id overload, keyed by Uid instead.
                var contracts = await _sphereContext.DocContractView.AsNoTracking()
                    .Where(x => x.Uid == contractUid)
                    .ToArrayAsync(ct);
                return await FillContractData(contracts, ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения версий договора {contractUid}");
                return null;
            }
        }
    }
}
