using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.Models.Helpers;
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
                // Only the date part of DateCreate is compared, so both period bounds are
                // inclusive whole days. A default Start or End leaves that side open; rows with no
                // DateCreate are excluded whenever either bound is set.
                return await _sphereContext.DocContractView.AsNoTracking()
                    .Where(x => (period.Start == default || x.DateCreate != null && x.DateCreate.Value.Date >= period.Start) &&
                        (period.End == default || x.DateCreate != null && x.DateCreate.Value.Date <= period.End))
                    .If(responsibleUid.HasValue, x => x.ResponsibleEmployeeUid == responsibleUid.Value)
                    .If(authorUid.HasValue, x => x.VersAuthorUid == authorUid.Value)
                    .Distinct().CountAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка получения кол-ва версий договоров");
                // Null distinguishes a failed query from a genuine count of zero.
                return null;
            }
        }

        public async Task<IEnumerable<DocContractView>?> GetContractVersionsAsync(int contractId,
            CancellationToken ct)
        {
            try
            {
                var contracts = await _sphereContext.DocContractView.AsNoTracking()
                    .Where(x => x.Id == contractId)
                    .ToArrayAsync(ct);
                // Each row is one version sharing the contract id; an empty array is still passed
                // on for filling.
                return await FillContractData(contracts, ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения версий договора {contractId}");
                // Null on any failure, including cancellation, after logging.
                return null;
            }
        }

        public async Task<IEnumerable<DocContractView>?> GetContractVersionsAsync(Guid contractUid,
            CancellationToken ct)
        {
            try
            {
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

        public async Task<bool> UpdateContractDocumentKindsAsync(int profitId, CancellationToken ct)
        {
            try
            {
                var projectUids =
                    await _sphereContext.B2bProjectManagerView.AsNoTracking()
                        .Where(x => x.ProfitFundId == profitId)
                        .Select(x => x.Uid)
                        .ToArrayAsync(ct);

                // With no projects for the profit centre nothing is updated and false is returned
                // without a second query.
                if (projectUids.Any())
                {
                    // Bulk update runs as one SQL statement against the database and bypasses the
                    // change tracker, so entities already loaded in this context keep their old
                    // ContractKind. Null contractor uids are passed as Guid.Empty.
                    var updated = await _sphereContext.DocContractView
                        .Where(x => x.SubjectProjectUid != null && projectUids.Contains(x.SubjectProjectUid.Value))
                        .ExecuteUpdateAsync((x) => x
                            .SetProperty(c => c.ContractKind, c => AppQueryableExtensions.GetContractKind(
                                c.SupContractorUid ?? default, c.SupEntKind, c.ProjectUid, c.ContractorUid ?? default,
                                c.ContractorEntKind,
                                ProjectsExtions.PelrinorProfitUid, c.ResponsibleEmployeeUid, c.VersAuthorUid))
                        , ct);
                    // False also when matching projects exist but no version row referenced them.
                    return updated > 0;
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка обновления типов организаций в версиях договоров");
                return false;
            }
        }
    }
}
