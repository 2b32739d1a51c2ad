using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Domains;
using Pelrinor.Sphere.Api.Main.Services.Users;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Contracts.Repository;

// The pieces that ContractsService calls from files left out of the build (README, "Left out of the
// build"): the fields and constructor of ContractsRepository.cs, the versions of .4, .6 and .14, the
// removal of .15 and the offer search of .3, with the collection query of the offer search.
/// <summary>
/// Repository for managing contract data across all versions
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public partial class ContractsRepository
{
    private readonly sphereContext _sphereContext;
    private readonly UsersService _usersService;
    private readonly DomainsService _domainsService;
    private readonly ILogger<ContractsRepository> _logger;

    public ContractsRepository(sphereContext sphereContext, UsersService usersService, DomainsService domainsService, ILogger<ContractsRepository> logger)
    {
        _sphereContext = sphereContext;
        _usersService = usersService;
        _domainsService = domainsService;
        _logger = logger;
    }

    /// <summary>
    /// Checks whether the object is bound to the given domain
    /// </summary>
    private static readonly Func<sphereContext, Guid, Guid, CancellationToken, Task<bool>> _domainExists
        = EF.CompileAsyncQuery((sphereContext context, Guid docUid, Guid domainUid, CancellationToken ct) =>
            context.AppObjectDomain.Any(x => x.ObjectUid == docUid
                                             && x.DomainUid == domainUid));

    /// <summary>
    /// Wraps a single document for the collection overload. A null document is returned as is.
    /// </summary>
    private async Task<DocContractView> FillContractData(
        DocContractView doc,
        CancellationToken ct,
        Guid? isFavoritesForUser = null)
    {
        if (doc == null)
            return doc;
        var filled = await FillContractData(new[] { doc }, ct, isFavoritesForUser);
        return filled != null
            ? filled.First()
            : null;
    }

    public async Task<DocContractView?> GetActual(Guid contractUid, CancellationToken ct, Guid? forUserUid = null)
    {
        try
        {
            // The current version is the row whose VersId equals its own ActualVersionId; other
            // version rows of the same contract are skipped.
            var entity = await _sphereContext.DocContractView.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Uid == contractUid && x.VersId == x.ActualVersionId, ct);

            // entity may be null when nothing matches, and it is still passed on to
            // FillContractData.
            return await FillContractData(entity, ct, forUserUid);
        }
        catch (Exception e)
        {
            // Any failure, including cancellation, is logged and turned into null, so callers
            // cannot tell an error from a missing contract.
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

    public async Task<DocContractView?> Get(int contractVersId, CancellationToken ct)
    {
        try
        {
            // Unlike the other lookups, this runs synchronously and ignores ct, so cancellation is
            // not observed until FillContractData.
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

    /// <summary>
    /// A failure is logged and returned as false instead of thrown. A profitId that matches no row
    /// still returns true.
    /// </summary>
    public async Task<bool> DeleteOblProfitAsync(int profitId, CancellationToken ct)
    {
        try
        {
            _sphereContext.OblProfit.RemoveRange(_sphereContext.OblProfit.Where(x => x.Id == profitId));
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, $"Ошибка удаления записи о факте оплаты {profitId}");
            return false;
        }
    }

    /// <summary>
    /// Проверка оферты (предварительный поиск в контрактах поставщика оферты)
    /// </summary>
    /// <param name="offer">Оферта</param>
    /// <param name="ct">Токен отмены</param>
    public async Task<IEnumerable<DocContractView>?> GetOfferAsync(
        DocContractView offer,
        CancellationToken ct
    )
    {
        // A search needs both a contract date and a non-blank contract number. If either is
        // missing, a warning is logged and null is returned without querying.
        if (
            !(
                offer.Contractor.ContractDate.HasValue
                && !string.IsNullOrWhiteSpace(offer.Contractor.ContractNumber)
            )
        )
        {
            _logger.LogWarning(
                "Попытка поиска оферт по неуказанной дате и/или номеру договора"
            );
            return null;
        }

        try
        {
            // Matches contracts on the offer's procurement, contract date, contract number and
            // supplier organisation. Contracts in the Template state are excluded, so templates
            // never count as existing contracts.
            var retIds = FilterBuilder.Execute(
                CreateContractsQuery()
                    .Where(x =>
                        x.docContract.StateId != (int)ContractState.Template
                        && x.docContract.ZakupEPId == offer.ZakupEPId
                        && x.contractor.ContractDate == offer.Contractor.ContractDate
                        && x.contractor.ContractNumber == offer.ContractNumber
                        && x.contractor.OrgUid == offer.Contractor.OrgUid
                    ),
                0,
                0
            );

            // Loads the full views for the matched version ids. The query is read-only, so change
            // tracking is skipped.
            var ret2 = await (
                from v in _sphereContext.DocContractView.AsNoTracking()
                where retIds.Contains(v.VersId)
                select v
            ).ToArrayAsync(ct);

            var ret3 = await FillContractData(ret2, ct);

            return ret3;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка проверки оферты {offer.Uid}");
            return null;
        }
    }

    /// <summary>
    /// Актуальные версии договоров (кроме удаленных) с контрагентом, заказчиком и номенклатурой
    /// </summary>
    private IQueryable<ContractFilterAggregator> CreateContractsQuery()
        => from docContract in _sphereContext.DocContractView.AsNoTracking()
            where docContract.VersId == docContract.ActualVersionId && docContract.StateId != 16
            from contractor in _sphereContext.DocContractPartyView.AsNoTracking()
                .Where(x => x.Uid == docContract.ContractorUid).DefaultIfEmpty()
            from customer in _sphereContext.DocContractPartyView.AsNoTracking()
                .Where(x => x.Uid == docContract.CustomerUid).DefaultIfEmpty()
            from nomenclature in _sphereContext.DocContractNomenclatureView.AsNoTracking()
                .Where(x => x.ContractUid == docContract.VersUid).DefaultIfEmpty()
            select new ContractFilterAggregator
            {
                docContract = docContract, contractor = contractor, customer = customer, nomenclature = nomenclature
            };
}
