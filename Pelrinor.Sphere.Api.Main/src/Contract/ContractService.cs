/*
 * A scoped service between callers and ContractRepository that turns stored contracts into
 * ContractExt objects carrying their step lists. Reads fetch the contracts first and then ask for
 * each contract's steps in turn. Add and update write the contract before its steps, so the steps
 * can take the stored contract's Uid. An update first reconciles the stored steps against the
 * request through StepCheck, then updates each requested step. Failures and empty results come
 * back as null with an information log entry, and removals pass straight to the repository.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Contract.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Contract
{
    [SphereService(ServiceLifetime.Scoped)]
    public class ContractService
    {
        private readonly ContractRepository _repository;
        private readonly ILogger<ContractService> _logger;

        public ContractService(ContractRepository repository, ILogger<ContractService> logger)
        {
            _repository = repository;
            _logger = logger;
        }

        /// <summary>
        /// Получение всех контрактов
        /// </summary>
        /// <returns>Все контракты</returns>
        public async Task<IEnumerable<ContractExt>> GetAllContracts()
        {
            var contracts = await _repository.GetAllContracts();
            
            if (contracts == null)
            {
                _logger.LogInformation("Контракты не найдены");
                return null;
            }

            var result = new List<ContractExt>();

            // Steps are loaded with one awaited repository call per contract, one after another,
            // so N contracts cost N+1 repository calls.
            foreach (var contract in contracts)
            {
                var contractSteps = await _repository.GetContractSteps(contract.Uid);
                result.Add(new ContractExt(contract, contractSteps.ToList()));
            }

            return result;
        }

        /// <summary>
        /// Получение списка контрактов с ленивой загрузкой
        /// </summary>
        public async Task<IEnumerable<ContractExt>> GetAllContractsLazy(LazyLoadArgs args)
        {
            // The args go to the repository unchanged, so paging and filtering are decided there;
            // step loading below follows the same per-contract pattern as GetAllContracts.
            var contracts = await _repository.GetAllContractsLazy(args);
            
            if (contracts == null)
            {
                _logger.LogInformation("Контракты не найдены");
                return null;
            }

            var result = new List<ContractExt>();

            foreach (var contract in contracts)
            {
                var contractSteps = await _repository.GetContractSteps(contract.Uid);
                result.Add(new ContractExt(contract, contractSteps.ToList()));
            }

            return result;
        }

        /// <summary>
        /// Получение количества контрактов с ленивой загрузкой
        /// </summary>
        public async Task<int?> GetAllContractsLazyCount(LazyLoadArgs args)
        {
            var count = await _repository.GetAllContractsLazyCount(args);
            
            // Zero is handled like a missing count: both log and return null, so a caller sees
            // null for an empty set as well as for no answer.
            if (count is null or 0)
            {
                _logger.LogInformation("Контракты не найдены");
                return null;
            }

            return count;
        }

        /// <summary>
        /// Добавление Contract
        /// </summary>
        /// <returns>Contract</returns>
        public async Task<ContractExt> AddContract(ContractExt contractExt)
        {
            if (contractExt == null)
            {
                _logger.LogInformation("Попытка добавления несуществующего контракта");
                return null;
            }

            // The contract is stored before any step, because each step needs the Uid the stored
            // contract comes back with.
            var contract = await _repository.AddContract(contractExt);
            
            if (contract == null)
            {
                _logger.LogInformation($"Ошибка добавления контракта {contractExt.Id}");
                return null;
            }

            var steps = new List<ContractStep>();
            
            if (contractExt.Steps != null)
            {
                foreach (var step in contractExt.Steps)
                {
                    // Each incoming step object is changed in place to point at the newly stored
                    // contract.
                    step.ContractUid = contract.Uid;
                    
                    var newStep = await _repository.AddContractStep(step);

                    // A step the repository does not return is left out of the result, and the
                    // loop goes on with the remaining steps.
                    if (newStep != null)
                    {
                        steps.Add(newStep);
                    }
                }
            }

            // The repository result must be a ContractExt at run time, otherwise this cast throws
            // InvalidCastException.
            var resultContract = (ContractExt)contract;
            resultContract.Steps = steps;
            
            foreach (var step in resultContract.Steps)
            {
                // The reference from each returned step back to its contract object is cleared, so
                // the result holds the steps without that navigation.
                step.ContractU = null;
            }
            
            return resultContract;
        }

        public async Task<ContractExt> UpdateContractExt(ContractExt contractExt)
        {
            if (contractExt == null)
            {
                _logger.LogInformation("Попытка изменения несуществующего контракта");
                return null;
            }

            var contract = await _repository.UpdateContract(contractExt);

            if (contract == null)
            {
                _logger.LogInformation($"Ошибка изменения контракта {contractExt.Id}");
                return null;
            }

            if (contractExt.Steps != null)
            {
                // Reconciliation runs before the update loop, so steps inserted here are then
                // passed to UpdateContractStep as well, along with the steps that already existed.
                await StepCheck(contractExt);
            }
            
            var steps = new List<ContractStep>();
            
            if (contractExt.Steps != null)
            {
                foreach (var step in contractExt.Steps)
                {
                    var newStep = await _repository.UpdateContractStep(step);

                    if (newStep != null)
                    {
                        steps.Add(newStep);
                    }
                }
            }

            var resultContract = (ContractExt)contract;
            resultContract.Steps = steps;
            
            foreach (var step in resultContract.Steps)
            {
                step.ContractU = null;
            }
            
            return resultContract;
        }

        private async Task StepCheck(ContractExt contractExt)
        {
            // Materialized into a list because it is used on both sides of the two set differences
            // below.
            var stepsInBD = (await _repository.GetContractSteps(contractExt.Uid)).ToList();

            // Steps in the request whose entries equal a stored step under the type's equality are
            // kept; the stored steps not matched are deleted by Id.
            var forDell = stepsInBD.Except(contractExt.Steps);
            
            // Except is deferred, so Any and the foreach each run the set difference again; the
            // result is an empty sequence rather than null when nothing differs.
            if (forDell != null && forDell.Any())
            {
                foreach (var step in forDell)
                {
                    await _repository.RemoveContractStep(step.Id);
                }
            }

            // Example: stored A, B, C and requested B, D delete A and C and create D. Except also
            // drops duplicates, so a step repeated in the request is created once.
            var forCreate = contractExt.Steps.Except(stepsInBD);

            if (forCreate != null && forCreate.Any())
            {
                foreach (var step in forCreate)
                {
                    // The new step is tied to the Uid carried by the request, not to one read back
                    // from the repository.
                    step.ContractUid = contractExt.Uid;
                    await _repository.AddContractStep(step);
                }
            }
        }

        public async Task<bool> RemoveContract(int id)
        {
            // The repository's result is returned unchanged, and nothing is logged on failure
            // here.
            var removed = await _repository.RemoveContract(id);

            return removed;
        }
        
        public async Task<bool> RemoveContractStep(int id)
        {
            // Like RemoveContract, this passes the step Id through and returns the repository's
            // answer as is.
            var removed = await _repository.RemoveContractStep(id);

            return removed;
        }
    }
}
