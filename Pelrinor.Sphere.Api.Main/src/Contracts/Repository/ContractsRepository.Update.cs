/*
 * Updates an existing contract in one database transaction by casting the incoming DocContractView
 * into document, version, contract, party and nomenclature entities and saving them in a set
 * order. The document is saved first so its Id can be given to the version, and the contract is
 * saved before the parties and nomenclature because they are keyed by its Uid. Domain links are
 * added for the creator's domain and for the responsible employee's domain when missing. After
 * commit the view row is reloaded and passed to FillContractData; any failure is logged and yields
 * null.
 */
using Pelrinor.Sphere.Api.Data.Models;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Contracts.Repository;

/// <summary>
/// Репозитория для работы с контрактами
/// </summary>
public partial class ContractsRepository
{
    /// <summary>
    /// Обновление договора
    /// </summary>
    /// <param name="contract">Договор с новыми данными</param>
    /// <param name="creator">Пользователь, выполняющий обновление</param>
    /// <param name="ct">Токен отмены операции</param>
    /// <returns>Обновленный договор</returns>
    public async Task<DocContractView?> UpstarteContractAsync(DocContractView contract, SecUser creator, CancellationToken ct)
    {
        // A non-positive Id means there is no stored contract to update, so nothing is written and
        // null is returned.
        if (contract.Id <= 0)
        {
            return null;
        }
        try
        {
            // If an exception leaves the block before Commit, disposing the transaction rolls back
            // every SaveChanges made inside it.
            await using (var transaction = await _sphereContext.Database.BeginTransactionAsync(ct))
            {
                try
                {
                    var document = (DocDocument)contract;
                    document.AuthorUid = creator.Uid;
                    _sphereContext.DocDocument.Update(document);
                    await _sphereContext.SaveChangesAsync(ct);
                    // newVers here means the document has no link to the creator's domain yet; the
                    // variable is reused below for the employee's domain.
                    var newVers = !await _domainExists(_sphereContext, document.Uid, creator.DomainUid, ct);
                    if (newVers)
                    {
                        _sphereContext.AppObjectDomain.Add(new AppObjectDomain
                        {
                            AuthorUid = creator.Uid,
                            DateCreate = DateTime.Now,
                            DomainUid = creator.DomainUid,
                            ObjectUid = document.Uid,
                        });
                    }
                    // Runs only for a set, non-empty responsible employee who differs from the
                    // creator, since the creator's domain is handled above.
                    if(contract.ResponsibleEmployeeUid is not null && contract.ResponsibleEmployeeUid!=Guid.Empty && contract.ResponsibleEmployeeUid != creator.Uid)
                    {
                        var user = await _usersService.GetUser((Guid)contract.ResponsibleEmployeeUid!, ct);
                        var domainUid = user?.DomainUid;
                        // An unknown user or one without a domain adds no link.
                        newVers = domainUid is not null;
                        if (newVers)
                        {
                            newVers = !await _domainExists(_sphereContext, document.Uid, (Guid)domainUid!, ct);
                        }
                        if (newVers)
                        {
                            _sphereContext.AppObjectDomain.Add(new AppObjectDomain
                            {
                                AuthorUid = creator.Uid,
                                DateCreate = DateTime.Now,
                                DomainUid = domainUid,
                                ObjectUid = document.Uid,
                            });
                        }
                    }
                    var version = (DocDocumentVersion)contract;
                    version.DocumentId = document.Id;
                    _sphereContext.DocDocumentVersion.Update(version);
                    // IsTemplate is excluded from the update, so the stored value stays as it is.
                    _sphereContext.Entry(version).Property(x => x.IsTemplate).IsModified = false;
                    await _sphereContext.SaveChangesAsync(ct);
                    // The document is still tracked, so setting the actual version here is written
                    // by the next SaveChanges.
                    if (document.ActualVersionId is null || document.ActualVersionId <= 0)
                        document.ActualVersionId = version.Id;
                    var docContract = (DocContract)contract;
                    _sphereContext.DocContract.Update(docContract);
                    await _sphereContext.SaveChangesAsync(ct);
                    if (contract.Contractor is not null)
                    {
                        // A party without an Id is inserted first so its generated Uid can be
                        // stored in ContractorUid, then detached so later saves do not touch it
                        // again. The new ContractorUid is written by the final SaveChanges.
                        if (contract.Contractor.Id is null or <= 0)
                        {
                            var contractor = (DocContractParty)contract.Contractor;
                            contractor.ContractUid = (Guid)docContract.Uid!;
                            _sphereContext.DocContractParty.Add(contractor);
                            await _sphereContext.SaveChangesAsync(ct);
                            docContract.ContractorUid = contractor.Uid;
                            _sphereContext.Entry(contractor).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                            contractor = null;
                        }
                        else
                            _sphereContext.DocContractParty.Update((DocContractParty)contract.Contractor);
                    }
                    if (contract.Customer is not null)
                    {
                        // Same steps as for the contractor, filling CustomerUid.
                        if (contract.Customer.Id is null or <= 0)
                        {
                            var customer = (DocContractParty)contract.Customer;
                            customer.ContractUid = (Guid)docContract.Uid!;
                            _sphereContext.DocContractParty.Add(customer);
                            await _sphereContext.SaveChangesAsync(ct);
                            docContract.CustomerUid = customer.Uid;
                            _sphereContext.Entry(customer).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                            customer = null;
                        }
                        else
                            _sphereContext.DocContractParty.Update((DocContractParty)contract.Customer);
                    }
                    // Stamps each incoming nomenclature row with this contract's Uid, so the rows
                    // are compared and saved against the right contract.
                    void exec(DocContractNomenclature item)
                    {
                        item.ContractUid = docContract.Uid!.Value;
                    }
                    var arrContract = contract.Nomenclature.Select(x => (DocContractNomenclature)x).ToArray();
                    arrContract.AsParallel().ForAll(exec);
                    // Stored rows are read without tracking, so UpdateRange can attach the
                    // incoming instances with the same keys without a tracking clash.
                    var arrDb = await _sphereContext.DocContractNomenclature.AsNoTracking()
                        .Where(x => x.ContractUid == docContract.Uid).ToArrayAsync(ct);
                    // The split uses the comparer: with incoming rows A and B and stored rows B
                    // and C, B is updated, A is added and C is removed.
                    var toUpdate = arrContract.Intersect(arrDb, new NomenclatureByIdAndUidComparer()).ToArray();
                    var toAdd = arrContract.Except(arrDb, new NomenclatureByIdAndUidComparer()).ToArray();
                    var toDelete = arrDb.Except(arrContract, new NomenclatureByIdAndUidComparer()).ToArray();
                    _sphereContext.DocContractNomenclature.UpdateRange(toUpdate);
                    _sphereContext.DocContractNomenclature.AddRange(toAdd);
                    _sphereContext.DocContractNomenclature.RemoveRange(toDelete);
                    await _sphereContext.SaveChangesAsync(ct);
                    // Gives contract.Id the saved contract's Id, which the reload below matches
                    // against VersId.
                    contract.Id = docContract.Id;
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Ошибка транзакции при обновлении договора");
                    return null;
                }
            }
            // Runs after commit with CancellationToken.None, so the reload is not cancelled by ct.
            // If no row matches, FirstAsync throws and the outer catch returns null.
            var doc = await _sphereContext.DocContractView.AsNoTracking()
                .Where(x => x.VersId == contract.Id).FirstAsync(CancellationToken.None);
            contract = doc as DocContractView;
            var end = await FillContractData(contract, CancellationToken.None);
            return end;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при обновлении договора");
            return null;
        }
    }
}
