/*
 * Creates a contract and its related rows in one database transaction. The document comes first,
 * then its domain links, then a version, the contract row, the two parties and the nomenclature
 * lines. Each later row takes keys generated by an earlier save. After commit, the contract is
 * read back from the view and completed by FillContractData. Payment records are added with a
 * single save. Both methods log any exception and return null instead of throwing.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Contracts;
using Pelrinor.Sphere.Api.Main.Services.Users;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Contracts.Repository;

public partial class ContractsRepository
{
    /// <summary>
    /// A null result means nothing was committed or the read-back failed, so callers must check it.
    /// Cancellation through ct also ends up in the catch and returns null.
    /// </summary>
    public async Task<DocContractView?> AddContract(DocContractView contract, SecUser creator,
        CancellationToken ct)
    {
        try
        {
            // Incoming keys are cleared on the view and its children so the database assigns new
            // ones during the inserts below.
            contract.Id = 0;
            contract.DateCreate = DateTime.Now;
            contract.VersDateCreate = DateTime.Now;
            contract.AuthorUid = creator.Uid;
            contract.VersAuthorUid = creator.Uid;

            if (contract.Customer != null)
            {
                contract.Customer.Id = null;
                contract.Customer.Uid = null;
                contract.Customer.ContractUid = null;
            }

            if (contract.Contractor != null)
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
            // создаём документ 
            await using (var transaction = await _sphereContext.Database.BeginTransactionAsync(ct))
            {
                DocContract? docContract;

                var document = (DocDocument) contract;
                // This is saved at once so that document.Id and document.Uid, used by the domain
                // link and the version, are already filled in.
                _sphereContext.DocDocument.Add(document);
                await _sphereContext.SaveChangesAsync(ct);

                _sphereContext.AppObjectDomain.Add(new AppObjectDomain
                {
                    AuthorUid = creator.Uid,
                    DateCreate = DateTime.Now,
                    DomainUid = creator.DomainUid,
                    ObjectUid = document.Uid
                });

                // A second domain link is added only for a responsible employee who is set,
                // non-empty, not the creator, and in another domain. For example, a creator in
                // domain A and an employee in B gives links for both A and B. If GetUser returns
                // null, no extra link is added.
                if (contract.ResponsibleEmployeeUid is not null && contract.ResponsibleEmployeeUid != Guid.Empty &&
                    contract.ResponsibleEmployeeUid != creator.Uid)
                {
                    var user = await _usersService.GetUser(contract.ResponsibleEmployeeUid.Value, ct);

                    if (user?.DomainUid is not null && user.DomainUid != creator.DomainUid)
                    {
                        _sphereContext.AppObjectDomain.Add(new AppObjectDomain
                        {
                            AuthorUid = creator.Uid,
                            DateCreate = DateTime.Now,
                            DomainUid = user.DomainUid,
                            ObjectUid = document.Uid
                        });
                    }
                }

                var version = (DocDocumentVersion) contract;
                version.DocumentId = document.Id;
                version.AuthorUid = document.AuthorUid;
                version.DateCreate = DateTime.Now;

                _sphereContext.DocDocumentVersion.Add(version);
                await _sphereContext.SaveChangesAsync(ct);

                // The document is still tracked, so ActualVersionId is written by the next
                // SaveChangesAsync.
                document.ActualVersionId = version.Id;

                docContract = (DocContract) contract;
                // The contract row reuses the version's Id and Uid, so a contract is keyed by its
                // version.
                docContract.Id = version.Id;
                docContract.Uid = version.Uid;
                _sphereContext.DocContract.Add(docContract);
                await _sphereContext.SaveChangesAsync(ct);

                if (contract.Customer is not null)
                {
                    var customer = (DocContractParty) contract.Customer;
                    customer.Id = 0;
                    customer.Uid = null;
                    customer.ContractUid = (Guid) docContract.Uid!;

                    _sphereContext.DocContractParty.Add(customer);
                    // The customer is saved alone to get its generated Uid for CustomerUid. It is
                    // then detached, while the contractor below stays tracked. CustomerUid and
                    // ContractorUid are persisted by the final save.
                    await _sphereContext.SaveChangesAsync(ct);

                    docContract.CustomerUid = customer.Uid;
                    _sphereContext.Entry(customer).State = EntityState.Detached;
                    customer = null;
                }

                if (contract.Contractor is not null)
                {
                    var contractor = (DocContractParty) contract.Contractor;
                    contractor.Id = 0;
                    contractor.Uid = null;
                    contractor.ContractUid = (Guid) docContract.Uid!;
                    _sphereContext.DocContractParty.Add(contractor);
                    await _sphereContext.SaveChangesAsync(ct);

                    docContract.ContractorUid = contractor.Uid;
                }

                if (contract.Nomenclature != null && contract.Nomenclature.Any())
                {
                    var nomenclature = contract.Nomenclature.Select(x => (DocContractNomenclature) x).ToArray();

                    // Each element is a separate object, so setting fields in parallel touches no
                    // shared state.
                    nomenclature.AsParallel().ForAll(x =>
                    {
                        x.Uid = null;
                        x.ContractUid = (Guid) docContract.Uid!;
                    });

                    _sphereContext.DocContractNomenclature.AddRange(nomenclature);
                }

                // This final save stores the nomenclature lines together with the party links set
                // on docContract.
                await _sphereContext.SaveChangesAsync(ct);

                // VersId equals the version's Id and is the key used for the read-back after
                // commit.
                contract.VersId = docContract.Id;

                // If any step throws before this point, the transaction is disposed uncommitted
                // and its writes roll back.
                transaction.Commit();
            }

            // The read-back bypasses the change tracker. FirstAsync throws if no row matches, and
            // that also yields null.
            contract = await _sphereContext.DocContractView.AsNoTracking()
                .FirstAsync(x => x.VersId == contract.VersId);
            contract = await FillContractData(contract, ct);
            return contract;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при добавлении договора");
            return null;
        }
    }

    /// <summary>
    ///     Добавление записи факта оплаты
    /// </summary>
    /// <param name="profit"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<OblProfit?> AddProfit(OblProfit profit, CancellationToken ct)
    {
        try
        {
            // The key is reset so the database generates it. The entity is detached after saving,
            // so the returned object carries the new key but is no longer tracked.
            profit.Id = 0;
            _sphereContext.OblProfit.Add(profit);
            await _sphereContext.SaveChangesAsync(ct);
            _sphereContext.Entry(profit).State = EntityState.Detached;

            return profit;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка Добавления записи о факте оплаты");
            return null;
        }
    }
}
