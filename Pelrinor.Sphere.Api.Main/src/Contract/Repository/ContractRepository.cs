/*
 * Wraps the Entity Framework context's Contract and ContractStep sets in read, add, update and
 * remove operations for contracts and their steps. Each method works on the one injected context
 * and hands back a completed task; only the count awaits the database. Errors caught inside each
 * method's try block are logged and turned into null, or into false for removals, so callers must
 * check for those values. Every write calls SaveChanges at once, so each call commits on its own,
 * together with anything else pending in the same context.
 */
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Pelrinor.Sphere.Api.Main.Services.Contract.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public class ContractRepository
    {
        /// <summary>
        /// Shared by every method. Entities that are added, updated or found for removal stay
        /// tracked here until SaveChanges, and a failed save leaves them tracked unless they are
        /// detached.
        /// </summary>
        private readonly sphereContext _sphereContext;

        private readonly ILogger<ContractRepository> _logger;

        public ContractRepository(sphereContext sphereContext,
                               ILogger<ContractRepository> logger)
        {
            _sphereContext = sphereContext;
            _logger = logger;
        }
        public Task<IEnumerable<Data.Models.Contract>> GetAllContracts()
        {
            try
            {
                // AsNoTracking keeps the returned contracts out of the change tracker. ToArray
                // runs the query here, so a database error is caught by this try block.
                var contracts = _sphereContext.Contract.AsNoTracking().ToArray();
                return Task.FromResult<IEnumerable<Data.Models.Contract>>(contracts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка получения списка контрактов");
                return Task.FromResult<IEnumerable<Data.Models.Contract>>(null);
            }
        }
        public Task<IEnumerable<Data.Models.Contract>> GetAllContractsLazy(LazyLoadArgs args)
        {
            try
            {
                // The arguments go unchanged to the LazyLoad extension, and its result is returned
                // as is, without being materialized here.
                var contracts = _sphereContext.Contract.LazyLoad(args);
                return Task.FromResult<IEnumerable<Data.Models.Contract>>(contracts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка получения списка контрактов");
                return Task.FromResult<IEnumerable<Data.Models.Contract>>(null);
            }
        }
        public async Task<int?> GetAllContractsLazyCount(LazyLoadArgs args)
        {
            try
            {
                // A null result marks a failure, so callers can tell it apart from a real count of
                // 0.
                var count = await _sphereContext.Contract.LazyGetCountAsync(args);

                return count;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка получения списка контрактов");
                return null;
            }
        }

        public Task<Data.Models.Contract> AddContract(Data.Models.Contract contract)
        {
            try
            {
                // On success the same instance is returned, carrying whatever values SaveChanges
                // wrote back into it.
                _sphereContext.Contract.Add(contract);
                _sphereContext.SaveChanges();
                return Task.FromResult(contract);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка добавления контракта");
                return Task.FromResult<Data.Models.Contract>(null);
            }
        }


        public Task<Data.Models.Contract> UpdateContract(Data.Models.Contract contract)
        {
            // Ids of 0 or below are rejected before the context is touched. For example, Id 0 logs
            // an information message and yields null without any database call.
            if (contract.Id <= 0)
            {
                _logger.LogInformation("Ошибка обновления контракта. Отcутствует id");
                return Task.FromResult<Data.Models.Contract>(null);
            }
            try
            {
                _sphereContext.Contract.Update(contract);
                _sphereContext.SaveChanges();
                return Task.FromResult(contract);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка обновления контракта {contract.Id}");
                return Task.FromResult<Data.Models.Contract>(null);
            }
        }


        public Task<bool> RemoveContract(int id)
        {
            try
            {
                // The lookup is tracked, which lets the found entity be passed straight to Remove.
                // A missing id is logged as information rather than as an error, and it returns
                // false just as an exception does, so the caller cannot tell the two apart.
                var contract = _sphereContext.Contract.FirstOrDefault(f => f.Id == id);
                if (contract == null)
                {
                    _logger.LogInformation($"Ошибка удаления контракта {id}. Контракт не найден");
                    return Task.FromResult(false);
                }
                _sphereContext.Contract.Remove(contract);
                _sphereContext.SaveChanges();
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка удаления контракта  {id}");
                return Task.FromResult(false);
            }
        }

        public Task<IEnumerable<ContractStep>> GetContractSteps(Guid contractUid)
        {
            try
            {
                // Only steps whose ContractUid equals the given Guid are returned. No match gives
                // an empty array, not null, while null means the query failed.
                var contracts = _sphereContext.ContractStep.AsNoTracking().Where(w => w.ContractUid == contractUid).ToArray();
                return Task.FromResult<IEnumerable<ContractStep>>(contracts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения списка этапов контракта {contractUid}");
                return Task.FromResult<IEnumerable<ContractStep>>(null);
            }
        }

        public Task<ContractStep> AddContractStep(Data.Models.ContractStep contractStep)
        {
            try
            {
                _sphereContext.ContractStep.Add(contractStep);
                _sphereContext.SaveChanges();
                return Task.FromResult(contractStep);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка добавления этапа контракта");
                // Detaching the step stops the context from tracking it as Added, so a later
                // SaveChanges on this scoped context does not try to insert it again.
                _sphereContext.Entry(contractStep).State = EntityState.Detached;
                return Task.FromResult<Data.Models.ContractStep>(null);
            }
        }


        public Task<ContractStep> UpdateContractStep(Data.Models.ContractStep contractStep)
        {
            // Same guard as UpdateContract: a step with Id 0 or below is refused and yields null
            // before Update is called.
            if (contractStep.Id <= 0)
            {
                _logger.LogInformation("Ошибка обновления этапа контракта. Отcутствует id");
                return Task.FromResult<Data.Models.ContractStep>(null);
            }
            try
            {
                _sphereContext.ContractStep.Update(contractStep);
                _sphereContext.SaveChanges();
                return Task.FromResult(contractStep);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка обновления этапа контракта {contractStep.Id}");
                // Detaching drops the Modified state set by Update, so a later SaveChanges in the
                // same scope does not resend the failed changes.
                _sphereContext.Entry(contractStep).State = EntityState.Detached;
                return Task.FromResult<Data.Models.ContractStep>(null);
            }
        }


        public Task<bool> RemoveContractStep(int id)
        {
            try
            {
                // Same order as RemoveContract: a tracked lookup of the step by its own Id, false
                // when it is absent, then Remove and an immediate save.
                var contract = _sphereContext.ContractStep.FirstOrDefault(f => f.Id == id);
                if (contract == null)
                {
                    _logger.LogInformation($"Ошибка удаления этапа контракта {id}. Этап контракта не найден");
                    return Task.FromResult(false);
                }
                _sphereContext.ContractStep.Remove(contract);
                _sphereContext.SaveChanges();
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка удаления этапа контракта {id}");
                return Task.FromResult(false);
            }
        }
    }
}
