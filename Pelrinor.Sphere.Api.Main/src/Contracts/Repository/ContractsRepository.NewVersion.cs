using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Contracts.Repository;

/// <summary>
/// Работает как с исходным, так и с отображаемым пользователю видом документа
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public partial class ContractsRepository
{
    /// <summary>
    /// Создается клон договора, так как версии контракта не связаны между собой
    /// Опорный документ меняется с возможными последующими версиями
    /// Устанавливается коммит транзакция, так как документ связан с внешними ключами с этими таблицами
    /// , таким образом сохранение независимых друг от друга сущностей невозможно, только через транзакцию
    /// </summary>
    public async Task<DocContractView?> CreateNewVersion(SecUser creator, DocContractView contract, CancellationToken ct)
    {
        try
        {
            // Устанавливаем автора новой версии
            contract.VersAuthorUid = creator.Uid;
            // Обновляем дату создания версии на текущую
            contract.VersDateCreate = DateTime.Now;
            // У копированной версии контракта идет новый UID, в том числе и у мутабельных его свойств
            contract.VersUid = null;
            
            // Clearing the keys makes Entity Framework insert new rows for the version, parties
            // and line items instead of updating the originals. ContractUid is cleared here
            // because it is set again once the new contract has an identifier.
            contract.VersId = null;
            contract.CustomerUid = null;
            contract.ContractorUid = null;
            if (contract.Customer is not null)
            {
                contract.Customer.Id = null;
                contract.Customer.Uid = null;
                contract.Customer.ContractUid = null;
            }
            if (contract.Contractor is not null)
            {
                contract.Contractor.Id = null;
                contract.Contractor.Uid = null;
                contract.Contractor.ContractUid = null;
            }
            contract.Nomenclature?.ForEach(x =>
            {
                x.Id = null;
                x.Uid = null;
                x.ContractUid = null;
            });
            
            #region Сохранение в таблицы
            await using (var transaction = await _sphereContext.Database.BeginTransactionAsync(ct))
            {
                var anyObjectDomain = await _sphereContext.AppObjectDomain.AnyAsync(x =>
                    x.DomainUid == creator.DomainUid &&
                    x.ObjectUid == contract.Uid, ct);
                // contract.Uid is not cleared, so the domain link is added only once per contract
                // Uid and domain, and later versions reuse it.
                if (!anyObjectDomain)
                {
                    _sphereContext.AppObjectDomain.Add(new AppObjectDomain
                    {
                        AuthorUid = creator.Uid,
                        DateCreate = DateTime.Now,
                        DomainUid = creator.DomainUid,
                        ObjectUid = contract.Uid
                    });
                }
                
                var docDocumentVersion = (DocDocumentVersion)contract;
                _sphereContext.DocDocumentVersion.Add(docDocumentVersion);
                // The version row is saved first so that its generated Id and Uid exist before the
                // contract row needs them.
                await _sphereContext.SaveChangesAsync(ct);
                
                var docContract = (DocContract)contract;
                // The contract row reuses the Id and Uid of the version row, so the two rows share
                // one identity.
                docContract.Id = docDocumentVersion.Id;
                docContract.Uid = docDocumentVersion.Uid;
                _sphereContext.DocContract.Add(docContract);
                await _sphereContext.SaveChangesAsync(ct);

                // Устанавливаем UID контрагентов после обновления опорного договора
                if (contract.Customer is not null)
                {
                    var customer = (DocContractParty)contract.Customer!;
                    // Parties need the new contract's Uid, so they can only be added after the
                    // contract row has been saved.
                    customer.ContractUid = docContract.Uid!.Value;
                    _sphereContext.DocContractParty.Add(customer);
                    // This is saved on its own so that the party's generated Uid is available. The
                    // contract's CustomerUid is assigned after this and is only written by a later
                    // SaveChangesAsync.
                    await _sphereContext.SaveChangesAsync(ct);
                    docContract.CustomerUid = customer.Uid;
                }
                if (contract.Contractor is not null)
                {
                    var contractor = (DocContractParty)contract.Contractor!;
                    contractor.ContractUid = docContract.Uid!.Value;
                    _sphereContext.DocContractParty.Add(contractor);
                    await _sphereContext.SaveChangesAsync(ct);
                    docContract.ContractorUid = contractor.Uid;
                }
                
                if (contract.Nomenclature is not null && contract.Nomenclature.Any())
                {
                    var nomenclatures = contract.Nomenclature.Select(x => (DocContractNomenclature)x).ToArray();
                    nomenclatures.AsParallel().ForAll(x => x.ContractUid = docContract.Uid!.Value);
                    _sphereContext.DocContractNomenclature.AddRange(nomenclatures);
                }
                // This runs even when there are no line items, because it also persists the
                // CustomerUid and ContractorUid set above.
                await _sphereContext.SaveChangesAsync(ct);
                
                // If any step throws before this point, the transaction is disposed without a
                // commit, so none of the rows are kept.
                await transaction.CommitAsync(ct);
                // Прямое обновление представления, так как обновление уже созданного объекта не приводит к обновлению его представления
                contract.VersId = docContract.Id;
            }
            #endregion

            // Повторное получение представления из БД, так как обновление уже созданного объекта не приводит к обновлению его представления
            contract = await _sphereContext.DocContractView.AsNoTracking().FirstAsync(x => x.VersId == contract.VersId);
            contract = await FillContractData(contract, ct);
            return contract;
        }
        catch (Exception e)
        {
            // Every failure, including cancellation, is logged and reported to the caller as null
            // rather than rethrown.
            _logger.LogError(e, "Ошибка при создании новой версии договора");
            return null;
        }
    }
}
