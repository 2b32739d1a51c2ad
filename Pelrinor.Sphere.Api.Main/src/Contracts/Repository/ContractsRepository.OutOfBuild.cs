// Members of ContractsRepository written against another contract model than sphereContext's
// DocContractView: a view with ManagerUid, QualityManagerUid, DetailsUid, Stage, DeleteMark,
// Parties and nomenclatures that know their contract, OblProfit's plan fields (ContractsRepository.cs);
// a contract card with the bosses of both sides, payment and transfer terms and extra files (.Offer.cs);
// party views that know the contractor and customer (.NewVersion.cs); a filter applier and a StatusDt (.Get.cs);
// a `_dataManager` with contracts, companies and persons (a piece that is gone); B2bProjectManagerView and contract
// kinds (.Versions.cs); a document with Number, Version, JsonData and party links (.DeleteOblProfit.cs). They stay out of the
// build (the project's Compile Remove list); the jobs they name run through the built members:
// Get, GetActual, GetContractVersionsAsync, CountContractsAsync, CreateNewVersion, GetAsync and
// GetCountAsync, SelectDocsByFilter, FindContacts, ContractsSearch, GetFavouritesContractsAsync,
// AddContract, UpstarteContractAsync, GetOfferAsync, GetPriceByOkpdAsync, GetPayInfoForContract,
// AddProfit, UpdateProfitAsync, DeleteOblProfitAsync and FillContractData.
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using Pelrinor.Sphere.Api.ActionsQueue;
using Pelrinor.Sphere.Api.Core.Models.Contract;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Dbo.Aggregators;
using Pelrinor.Sphere.Api.Data.Enums;
using Pelrinor.Sphere.Api.Data.Exceptions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.Models.Const;
using Pelrinor.Sphere.Api.Data.Models.Helpers;
using Pelrinor.Sphere.Api.Data.Repository;
using Pelrinor.Sphere.Api.Main.Constants;
using Pelrinor.Sphere.Api.Main.Enums;
using Pelrinor.Sphere.Api.Main.Handlers;
using Pelrinor.Sphere.Api.Main.Handlers.Contracts;
using Pelrinor.Sphere.Api.Main.Helpers;
using Pelrinor.Sphere.Api.Main.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using OpenXmlExtensions=Pelrinor.Sphere.Api.DataProtection.Algorithms.OpenXmlExtensions;

namespace Pelrinor.Sphere.Api.Main.Services.Contracts.Repository;

/// <summary>
/// Репозиторий договоров.
/// </summary>
public partial class ContractsRepository
{
    /// <summary>
    /// Get contract version by integer id
    /// </summary>
    public async Task<DocContractView> GetContractVersion(int contractVersId, CancellationToken ct)
    {
        // Only rows with both managers and a non-empty DetailsUid count as contracts; a row
        // failing any test is reported as null. FillContractData runs before FirstOrDefault picks
        // the first row.
        var result = (await FillContractData(_sphereContext.DocContractView.Where(x => x.ManagerUid != null && x.QualityManagerUid != null &&
                        x.Id == contractVersId && x.DetailsUid != null &&
                        x.DetailsUid.Value != Guid.Empty), ct)).FirstOrDefault();
        return result;
    }

    /// <summary>
    /// Get contract version by Uid (system guid stuff)
    /// Используется для происхождения версий, папок, таргетов договора
    /// </summary>
    public async Task<DocContractView> GetContractVersion(Guid contractVersUid, CancellationToken ct)
    {
        // Same completeness rules, with the version looked up by its VersUid.
        var result = (await FillContractData(_sphereContext.DocContractView.Where(x => x.ManagerUid != null && x.QualityManagerUid != null &&
                        x.VersUid == contractVersUid && x.DetailsUid != null &&
                        x.DetailsUid.Value != Guid.Empty && x.VersUid != null), ct)).FirstOrDefault();
        return result;
    }

    /// <summary>
    /// Get all versions for contract by int id
    /// </summary>
    public async Task<IEnumerable<DocContractView>> GetVersionsForContract(
        int contractId, CancellationToken ct)
    {
        // Versions of a contract are the rows whose CauseId equals the contract id. Returns an
        // empty sequence when there are none.
        var result = await FillContractData(_sphereContext.DocContractView.Where(x =>
            x.CauseId == contractId && x.ManagerUid != null && x.QualityManagerUid != null &&
            x.DetailsUid != null && x.DetailsUid.Value != Guid.Empty), ct);
        return result;
    }

    /// <summary>
    /// Get all versions for contract by Uid
    /// </summary>
    public async Task<IEnumerable<DocContractView>> GetVersionsForContract(
        Guid contractUid, CancellationToken ct)
    {
        // Same as the int overload, with CauseUid matched instead of CauseId.
        var result = await FillContractData(_sphereContext.DocContractView.Where(x =>
            x.CauseUid == contractUid && x.ManagerUid != null && x.QualityManagerUid != null &&
            x.DetailsUid != null && x.DetailsUid != Guid.Empty), ct);
        return result;
    }
    
    /// <summary>
    /// The actual version is chosen in memory after FillContractData: the newest DocVersDateCreate
    /// wins. A null date sorts last in descending order, and the result is null when no version
    /// exists.
    /// </summary>
    public async Task<DocContractView> GetActualVersionForContract(int contractId, Guid? forUserUid, CancellationToken ct)
    {
        var result = (await FillContractData(_sphereContext.DocContractView
                .Where(x => x.CauseId == contractId && x.ManagerUid != null && x.QualityManagerUid != null &&
                            x.DetailsUid != null && x.DetailsUid != Guid.Empty), ct, forUserUid))
            .OrderByDescending(x => x.DocVersDateCreate)
            .FirstOrDefault();
        return result;
    }

    /// <summary>
    /// Same as the int overload, matching CauseUid and passing forUserUid to FillContractData.
    /// </summary>
    public async Task<DocContractView> GetActualVersionForContract(Guid contractUid, Guid? forUserUid, CancellationToken ct)
    {
        var result = (await FillContractData(_sphereContext.DocContractView
                .Where(x => x.CauseUid == contractUid && x.ManagerUid != null && x.QualityManagerUid != null &&
                            x.DetailsUid != null && x.DetailsUid != Guid.Empty), ct, forUserUid))
            .OrderByDescending(x => x.DocVersDateCreate)
            .FirstOrDefault();
        return result;
    }

    /// <summary>
    /// Создание новой версии на основе старой с ЧАСТИЧНЫМ заполнением
    /// </summary>
    public async Task<DocContractView> CreateNewVersion(DocContractView contract, SecUser creator, CancellationToken ct)
    {
        // The caller must pass the Id of an existing row; a null Id throws before anything is
        // changed.
        if (contract.Id == null)
            throw new Exception($"Для добавления версии договора следует указать айдишник. В данном случае его не указали {nameof(contract.Id)}");
        
        // Resetting the key makes Add below insert a new row.
        contract.Id = default;
        // First throws when no party is the buyer. A buyer with no ContractingPartyUid falls back
        // to Guid.Empty.
        var innPartyUidGuid = contract.Parties.First(x => x.IsBuyer).ContractingPartyUid;
        var innPartyUid = innPartyUidGuid.GetValueOrDefault();
        // The suffix loop below builds on the ContractNumber held after this call.
        contract.GenerateContractNumber(_sphereContext, innPartyUid, contract.DateBegin);

        // The flag named isExist is true once no row carries the candidate number. The loop tries
        // N/0, N/1 and so on, running one synchronous query per try. If N/0 and N/1 exist,
        // ContractNumber becomes N/2. previousVersion is empty at the exit, so Addendum becomes 1.
        var isExist = false;
        var i = 0;
        while (isExist == false)
        {
            var current = contract.ContractNumber + $"/{i}";
            var previousVersion = _sphereContext.DocContractView
                .Where(x =>
                    x.ContractNumber == current && x.ManagerUid != null && x.QualityManagerUid != null &&
                    x.DetailsUid != null && x.DetailsUid.Value != Guid.Empty).ToList();
            isExist = !previousVersion.Any();
            if (!isExist)
            {
                i++;
                continue;
            }
            isExist = true;
            contract.ContractNumber = current;
            contract.Addendum = (previousVersion.LastOrDefault()?.Addendum ?? 0) + 1;
        }

        // VersUid null marks the current version, the form that the offer checks in
        // CheckOfferExist and GetOfferPrice filter on.
        contract.DocVersAuthorUid = creator.UserUid;
        contract.DocVersDateCreate = DateTime.Now;
        contract.DeleteMark = DeleteMark.ActualMark;
        contract.VersUid = null;

        // The timeout applies to commands that this context runs after this line.
        _sphereContext.Database.SetCommandTimeout(TimeSpan.FromSeconds(30));
        _sphereContext.Add(contract);
        // This save writes the new row and gives it the Id that AddContract reads next.
        await _sphereContext.SaveChangesAsync(ct);

        // AddContract skips numbering, because ContractNumber is now set. It then runs
        // CheckOfferExist, moves the just-generated Id and Uid into CauseId and CauseUid, resets
        // them and adds the object again inside a transaction.
        var created = await AddContract(contract, creator, ct);
        return created;
    }

    /// <summary>
    /// Получение списка договоров с фильтрацией и загрузкой страниц
    /// </summary>
    public async Task<IEnumerable<DocContractView>> GetContractsLazy(LazyLoadArgs args, Guid userUid, bool withoutDomains, CancellationToken ct)
    {
        
        // GetLazyAndCount returns a pair: Item1 is the page, keyed by Id, that is passed to
        // FillContractData, and Item2 is the count task awaited in GetContractsCountLazy.
        var result = _sphereContext.DocContractView
            .Where(x => x.ManagerUid != null && x.QualityManagerUid != null &&
                        x.DetailsUid != null && x.DetailsUid != Guid.Empty)
            .GetLazyAndCount<DocContractView, int>(args, x => x.Id, withoutDomains);
        return await FillContractData(result.Item1, ct);
    }

    /// <summary>
    /// Builds the same query as GetContractsLazy but awaits only the count in Item2.
    /// </summary>
    public async Task<int?> GetContractsCountLazy(LazyLoadArgs args, Guid userUid, bool withoutDomains, CancellationToken ct)
    {
        var result = _sphereContext.DocContractView
            .Where(x => x.ManagerUid != null && x.QualityManagerUid != null &&
                        x.DetailsUid != null && x.DetailsUid != Guid.Empty)
            .GetLazyAndCount<DocContractView,int>(args, x => x.Id, withoutDomains);
        return await result.Item2;
    }

    /// <summary>
    /// Загрузка договоров для определенного пользователя (управляющего договорами)
    /// </summary>
    public async Task<IEnumerable<DocContractView>> GetContracts(DocContractFilter filter, Guid? userUid,
        CancellationToken ct)
    {
        // The caller's filter is applied first and the completeness rules after. All matching rows
        // are loaded without paging.
        var result = await filter.BuildQuery(_sphereContext.DocContractView)
            .Where(x => x.ManagerUid != null && x.QualityManagerUid != null &&
                        x.DetailsUid != null && x.DetailsUid != Guid.Empty)
            .ToArrayAsync(ct);
        return await FillContractData(result, ct);
    }

    /// <summary>
    /// Pages by Id like GetContractsLazy, with the filter applied first and no withoutDomains
    /// option.
    /// </summary>
    public async Task<IEnumerable<DocContractView>> GetMyContractsLazy(LazyLoadArgs args, DocContractFilter filter, Guid? userUid,
        CancellationToken ct)
    {
        var result = filter.BuildQuery(_sphereContext.DocContractView)
            .Where(x => x.ManagerUid != null && x.QualityManagerUid != null &&
                        x.DetailsUid != null && x.DetailsUid != Guid.Empty)
            .GetLazyAndCount<DocContractView, int>(args, x => x.Id);
        return await FillContractData(result.Item1, ct);
    }

    /// <summary>
    /// GetLazyAndCount is called without paging arguments, and only its count is used.
    /// </summary>
    public async Task<int?> GetMyContractsCount(DocContractFilter filter, Guid? userUid,
        CancellationToken ct)
    {
        var result = filter.BuildQuery(_sphereContext.DocContractView)
            .Where(x => x.ManagerUid != null && x.QualityManagerUid != null &&
                        x.DetailsUid != null && x.DetailsUid != Guid.Empty)
            .GetLazyAndCount<DocContractView, int>();
        return await result.Item2;
    }

    /// <summary>
    /// A contract qualifies when Favourites holds an entry by this user whose ObjectUid is the
    /// contract's Uid.
    /// </summary>
    public async Task<IEnumerable<DocContractView>> GetFavoriteContractsForUser(Guid userUid, CancellationToken ct)
    {
        var result = await _sphereContext.DocContractView.Where(x =>
            x.ManagerUid != null && x.QualityManagerUid != null && x.DetailsUid != null && x.DetailsUid != Guid.Empty
            && _sphereContext.Favourites.Any(f => f.AuthorUid == userUid && f.ObjectUid == x.Uid))
            .ToListAsync(ct);
        // Only the user's favourites are loaded, so every returned row is flagged as a favourite.
        result.ForEach(x => x.IsFavorite = true);
        return await FillContractData(result, ct);
    }
    
    /// <summary>
    /// All favourites are loaded first and paged in memory, keyed by VersUid, before
    /// FillContractData runs on the page.
    /// </summary>
    public async Task<IEnumerable<DocContractView>> GetFavoriteContractsForUserLazy(LazyLoadArgs args, Guid userUid, CancellationToken ct)
    {
        var result = await _sphereContext.DocContractView.Where(x =>
            x.ManagerUid != null && x.QualityManagerUid != null && x.DetailsUid != null && x.DetailsUid != Guid.Empty
            && _sphereContext.Favourites.Any(f => f.AuthorUid == userUid && f.ObjectUid == x.Uid))
            .ToListAsync(ct);
        result.ForEach(x => x.IsFavorite = true);
        var lazy = result.GetLazyAndCount(args, x => x.VersUid);
        return await FillContractData(lazy.Item1, ct);
    }
    
    /// <summary>
    /// The rows are loaded and counted in memory; setting IsFavorite does not change the count.
    /// </summary>
    public async Task<int?> GetFavoriteContractsForUserCount(Guid userUid, CancellationToken ct)
    {
        var result = await _sphereContext.DocContractView.Where(x =>
            x.ManagerUid != null && x.QualityManagerUid != null && x.DetailsUid != null && x.DetailsUid != Guid.Empty
            && _sphereContext.Favourites.Any(f => f.AuthorUid == userUid && f.ObjectUid == x.Uid))
            .ToListAsync(ct);
        result.ForEach(x => x.IsFavorite = true);
        return result.Count();
    }

    /// <summary>
    /// Количество договоров, версии которых созданы за период
    /// </summary>
    public async Task<int?> GetVersionsCount(Guid? responsibleUid, Guid? authorUid, Period period, CancellationToken ct)
    {
        // Completeness rules as elsewhere; the filters below narrow the query only when their
        // argument is not null.
        var query = _sphereContext.DocContractView
            .Where(x => x.ManagerUid != null && x.QualityManagerUid != null &&
                        x.DetailsUid != null && x.DetailsUid != Guid.Empty);

        if (responsibleUid != null)
            query = query.Where(x => x.ManagerUid == responsibleUid);

        if (authorUid != null)
            query = query.Where(x => x.DocVersAuthorUid == authorUid);

        // The end is moved one day forward, so a DateTo at midnight of day D becomes midnight of
        // D+1. With <= below, versions created during day D and at that instant count.
        // period.DateTo is reassigned on the object passed in.
        period.DateTo = period.DateTo.AddDays(1);
        
        // DateTime drops the offset, so both bounds are compared as wall-clock values.
        query = query.Where(x => x.DocVersDateCreate != null
                                 && x.DocVersDateCreate >= period.DateFrom.DateTime
                                 && x.DocVersDateCreate <= period.DateTo.DateTime);

        IEnumerable<DocContractView> result = await query.ToArrayAsync(ct);
        result = await FillContractData(result, ct);
        // Versions are grouped by CauseId, so each contract counts once whatever its number of
        // versions. Versions with CauseId 5, 5 and 7 give 2.
        var res = result.GroupBy(g => g.CauseId).Select(x => x.Last()).Count();

        return res;
    }

    /// <summary>
    /// Добавление контракта с добавлением нового ID и Uid
    /// </summary>
    public async Task<DocContractView> AddContract(DocContractView contract, SecUser creator, CancellationToken ct)
    {
        // The name is required and limited to 128 characters; breaking either rule throws before
        // anything is written.
        if (contract.DocVersNote == null)
            throw new Exception("Договор должен содержать наименование");
        
        if (contract.DocVersNote.Length > 128)
            throw new Exception("Длина наименования не должна превышать 128 символов");

        // A number is generated only when none was given, using the same N/i suffix search as
        // CreateNewVersion.
        if (string.IsNullOrEmpty(contract.ContractNumber))
        {
            var innPartyUidGuid = contract.Parties.First(x => x.IsBuyer).ContractingPartyUid;
            var innPartyUid = innPartyUidGuid.GetValueOrDefault();
            contract.GenerateContractNumber(_sphereContext, innPartyUid, contract.DateBegin);
            var isExist = false;
            var i = 0;
            while (isExist == false)
            {
                var current = contract.ContractNumber + $"/{i}";
                var previousVersion = _sphereContext.DocContractView
                    .Where(x =>
                        x.ContractNumber == current && x.ManagerUid != null && x.QualityManagerUid != null &&
                        x.DetailsUid != null && x.DetailsUid.Value != Guid.Empty).ToList();
                isExist = !previousVersion.Any();
                if (!isExist)
                {
                    i++;
                    continue;
                }
                isExist = true;
                contract.ContractNumber = current;
                contract.Addendum = (previousVersion.LastOrDefault()?.Addendum ?? 0) + 1;
            }
        }

        // CheckOfferExist throws when the seller party is absent or the buyer's ContractingParty
        // is null, so such contracts stop here.
        await CheckOfferExist(contract, ct);
        
        // Each call creates fresh DocHeadUid and DocVersUid values. VersUid null marks the row as
        // the current version.
        contract.DocVersAuthorUid = creator.UserUid;
        contract.DocVersDateCreate = DateTime.Now;
        contract.DeleteMark = DeleteMark.ActualMark;
        contract.DocHeadUid = System.Guid.NewGuid();
        contract.DocVersUid = System.Guid.NewGuid();
        contract.VersUid = null;
        // CauseId and CauseUid take the incoming Id and Uid before those are reset, linking the
        // new row to the one it came from.
        contract.CauseId = contract.Id;
        contract.CauseUid = contract.Uid;

        contract.Id = default;
        contract.Uid = default;
        // await using disposes the transaction when the method ends. A failed save is rolled back
        // and the exception rethrown to the caller.
        await using var transaction = await _sphereContext.Database.BeginTransactionAsync(ct);
        try
        {
            _sphereContext.Add(contract);

            await _sphereContext.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
            return contract;
        }
        catch
        {
            await transaction.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Обновление документа договора
    /// </summary>
    public async Task<DocContractView> UpdateContract(DocContractView contract, SecUser creator, CancellationToken ct)
    {
        if (contract.DocVersNote == null)
            throw new Exception("Договор должен содержать наименование");
        
        if (contract.DocVersNote.Length > 128)
            throw new Exception("Длина наименования не должна превышать 128 символов");
        
        // Runs synchronously and takes the newest version sharing the caller's CauseId. Its
        // DocHeadUid and DocVersUid are reused; when none exists, new Guids are made.
        var database = _sphereContext.DocContractView.Where(x => x.ManagerUid != null && x.QualityManagerUid != null &&
                                                                 x.DetailsUid != null &&
                                                                 x.DetailsUid != Guid.Empty)
            .OrderByDescending(x => x.DocVersDateCreate)
            .FirstOrDefault(x => x.CauseId == contract.CauseId);

        await CheckOfferExist(contract, ct);
        
        contract.DocVersAuthorUid = creator.UserUid;
        contract.DocVersDateCreate = DateTime.Now;
        contract.DeleteMark = DeleteMark.ActualMark;
        contract.DocHeadUid = database?.DocHeadUid ?? System.Guid.NewGuid();
        contract.DocVersUid = database?.DocVersUid ?? System.Guid.NewGuid();
        // The incoming Id becomes CauseId, and the reset Id makes Add insert a new row.
        contract.CauseId = contract.Id;
        contract.CauseUid = contract.Uid;

        contract.Id = default;
        contract.Uid = default;
        // The transaction is opened on the context's database and committed after the save.
        _sphereContext.Database.BeginTransaction();
        _sphereContext.Add(contract);

        await _sphereContext.SaveChangesAsync(ct);
        await _sphereContext.Database.CommitTransactionAsync(ct);
        return contract;
    }

    /// <summary>
    /// Retrieves all existent offers for specified party in given nomenclatures ranges since its dates
    /// </summary>
    /// <param name="offer">new offer info to validate</param>
    /// <returns>Not empty enum if conflicts found</returns>
    public async Task<IEnumerable<DocContractView>> CheckOfferExist(DocContractView offer, CancellationToken ct)
    {
        // The seller is the first party that is not the buyer; without one an Exception is thrown.
        var sellerParty = offer.Parties.FirstOrDefault(x => x.IsBuyer == false) 
                            ?? throw new Exception("Необходимо указать контрагента в договоре");
        // First throws InvalidOperationException when no party is the buyer. A buyer without
        // ContractingParty throws the Exception given here.
        var ryrParty = offer.Parties.First(x => x.IsBuyer).ContractingParty?.Uid ?? throw new Exception("Отсутствует Контрагент у Ryr стороны в договоре");
        var contractingPartyUid = sellerParty.ContractingPartyUid;

        // Only nomenclatures of type Offer are checked; other lines never cause conflicts.
        var offerNomenclatures = offer.Nomenclatures.Where(x => x.NomenclatureType == NomenclatureType.Offer);
        var conflicts = new List<DocContractView>();
        
        // For each offer line, one database query loads the candidate records, and the date
        // overlap is then tested in memory by Filter.
        foreach (var nomenclature in offerNomenclatures)
        {
            var iquery = GetExistantNomenclatureRecords(ryrParty, contractingPartyUid, nomenclature);
            
            var alreadyExisting = await iquery.ToArrayAsync(ct);

            var filtered = Filter(nomenclature.DateBegin, nomenclature.DateEnd, alreadyExisting);
            
            if (filtered.Length != 0)
                conflicts.AddRange(filtered);
        }

        return conflicts;

        // A record conflicts when the new begin date or the new end date falls inside an existing
        // [DateBegin, DateEnd], bounds included, or when the new period encloses it. A missing date
        // counts as DateTimeOffset.MinValue. For example, a new offer from 10 to 20 conflicts with
        // an existing one from 15 to 30, because 20 lies inside 15..30, and one from 10 to 40 does too.
        DocContractView[] Filter(DateTimeOffset? offerDateBegin, DateTimeOffset? offerDateEnd, IEnumerable<DocContractNomenclatureView> alreadyExistent)
        {
            // Contains compares the Contract references, so each contract enters the list at most
            // once even when several of its lines overlap.
            var result = new List<DocContractView>();
            
            foreach (var docNomenclature in alreadyExistent)
            {
                //new offer begin lies within existent range
                if (offerDateBegin.GetValueOrDefault() >= docNomenclature.DateBegin.GetValueOrDefault()
                    && offerDateBegin.GetValueOrDefault() <= docNomenclature.DateEnd.GetValueOrDefault())
                {
                    if (!result.Contains(docNomenclature.Contract))
                        result.Add(docNomenclature.Contract);
                }
                
                //new offer end lies within existent range
                if (offerDateEnd.GetValueOrDefault() <= docNomenclature.DateEnd.GetValueOrDefault()
                    && offerDateEnd.GetValueOrDefault() >= docNomenclature.DateBegin.GetValueOrDefault())
                {
                    if (!result.Contains(docNomenclature.Contract))
                        result.Add(docNomenclature.Contract);
                }

                //new offer encloses existent range
                if (offerDateBegin.GetValueOrDefault() <= docNomenclature.DateBegin.GetValueOrDefault()
                    && offerDateEnd.GetValueOrDefault() >= docNomenclature.DateEnd.GetValueOrDefault())
                {
                    if (!result.Contains(docNomenclature.Contract))
                        result.Add(docNomenclature.Contract);
                }
            }

            // Distinct runs after the Contains checks and returns the conflicting contracts as an
            // array.
            return result.Distinct().ToArray();
        }

        // Candidates are offer lines of current versions (ActualMark, VersUid null) outside Draft,
        // on contracts that have both parties among their Parties, with the same OkpdUid.
        IQueryable<DocContractNomenclatureView> GetExistantNomenclatureRecords(Guid ryrParty, Guid? contractingParty, DocContractNomenclatureView newNomenclature)
        {
            return _sphereContext.DocContractNomenclatureView
                .Where(x => x.Contract.DeleteMark == DeleteMark.ActualMark)
                .Where(x => x.Contract.VersUid == null)
                .Where(x => x.NomenclatureType == NomenclatureType.Offer)
                .Where(x => x.Contract.Stage != Stage.Draft)
                .Where(x => x.Contract.Parties.Any(p => p.ContractingPartyUid == ryrParty))
                .Where(x => x.Contract.Parties.Any(p => p.ContractingPartyUid == contractingParty))
                .Where(x => x.OkpdUid == newNomenclature.OkpdUid);
        }
    }

    /// <summary>
    /// Возвращает сумму цен подписанных предложений с указанным кодом ОКПД за период
    /// </summary>
    public async Task<double?> GetOfferPrice(bool isApproved, string okpdCode, DateTimeOffset? dateBegin,
        DateTimeOffset? dateEnd, CancellationToken ct)
    {
        // Unapproved requests return null without querying.
        if (isApproved == false)
            return null;

        var nomenclatures = await _sphereContext.DocContractNomenclatureView
            .Where(x => x.Contract.DeleteMark == DeleteMark.ActualMark
                        && x.Contract.VersUid == null
                        && x.Contract.Stage == Stage.Signed
                        && x.OkpdCode == okpdCode
                        && ((x.DateBegin.GetValueOrDefault() >= dateBegin.GetValueOrDefault()
                             && x.DateBegin.GetValueOrDefault() <= dateEnd.GetValueOrDefault())
                            || (x.DateEnd.GetValueOrDefault() <= dateEnd.GetValueOrDefault()
                                && x.DateEnd.GetValueOrDefault() >= dateBegin.GetValueOrDefault())))
            .Select(x => x.Price.GetValueOrDefault())
            .ToArrayAsync(ct);
        
        // Null means no line matched, while lines with missing prices count as 0, so the result
        // can be 0.
        return nomenclatures.Length == 0 ? null : nomenclatures.Sum();
    }

    /// <summary>
    /// Получение плана выполнения (автоматически сгенерированного) для договора
    /// </summary>
    public async Task<IEnumerable<OblProfit>> GetProfitForContract(Guid contractUid, CancellationToken ct)
    {
        // Rows come back in database order, and that order decides the firsts picked below.
        var result = await _sphereContext.OblProfit
            .Where(x => x.ContractUid == contractUid)
            .ToArrayAsync(ct);

        if (result == null)
            throw new Exception($"Договора с идентификатором {contractUid} не существует");

        // When every ExecutePlanDate equals the same one of the two fixed dates compared here, one
        // of them being DateTime's default, the rows are returned without intervals. An empty
        // array also returns here, because All is true for it.
        if (result.All(x => x.ExecutePlanDate == new DateTime(2000, 1, 1))
            || result.All(x => x.ExecutePlanDate == new DateTime(0001, 1, 1)))
            return result;

        // For each row x, only rows planned later than x are considered. The interval stays zero
        // when the first such row in array order belongs to x's nomenclature, or when none belongs
        // to another. Otherwise it runs to the first later row, in array order, of another
        // nomenclature.
        result = result
            .Select(x =>
            {
                var interval = TimeSpan.Zero;
                if ((result?.FirstOrDefault(f => f.ExecutePlanDate > x.ExecutePlanDate)?.ContractNomenclatureUid
                    ?? Guid.Empty)
                    == x.ContractNomenclatureUid
                    || result
                        .Where(w => w.ExecutePlanDate > x.ExecutePlanDate)
                        .All(f => f.ContractNomenclatureUid != x.ContractNomenclatureUid))
                {
                }
                else if (result
                    .Where(w => w.ExecutePlanDate > x.ExecutePlanDate)
                    .Any(f => f.ContractNomenclatureUid != x.ContractNomenclatureUid))
                {
                    // A row A at day 1 followed by a row B at day 3 gives a two-day interval.
                    interval = (result
                        .Where(w => w.ExecutePlanDate > x.ExecutePlanDate)
                        .FirstOrDefault(f => f.ContractNomenclatureUid != x.ContractNomenclatureUid)?.ExecutePlanDate
                        ?? x.ExecutePlanDate) - x.ExecutePlanDate;
                }

                // Days, hours and minutes with nonzero values are written with Russian unit
                // letters, and seconds are dropped. 1 day 2 hours gives "1д 2ч ", and a zero
                // interval gives an empty string.
                x.IntervalToNextNomenclature = (interval.Days > 0 ? $"{interval.Days}д " : string.Empty)
                    + (interval.Hours > 0 ? $"{interval.Hours}ч " : string.Empty)
                    + (interval.Minutes > 0 ? $"{interval.Minutes}м" : string.Empty);
                return x;
            }).ToArray();

        return result;
    }

    /// <summary>
    /// Добавление в план выполнения контракта
    /// </summary>
    public async Task<OblProfit> AddProfit(OblProfit profit, CancellationToken ct)
    {
        // Keys are reset so the database assigns new ones. The profit is saved before any
        // recalculation, so it stays stored even if the lookup below throws.
        profit.Id = default;
        profit.Uid = default;
        _sphereContext.Add(profit);
        await _sphereContext.SaveChangesAsync(ct);

        // The contract totals and stage are recalculated only when the profit carries a nonzero
        // part.
        if (profit.ExecutionPart != 0 || profit.SummaExecutionPart != 0)
        {
            // The newest version whose DetailsUid equals the profit's ContractUid is the document
            // that gets updated.
            var document = _sphereContext.DocContractView
                .Where(x => x.DetailsUid == profit.ContractUid)
                .OrderByDescending(x => x.DocVersDateCreate)
                .FirstOrDefault();

            if (document == null)
                throw new Exception($"Документ договора {profit.ContractUid} не найден");

            // Footprint records are left out of the total, as in UpdateProfit.
            var allProfits = _sphereContext.OblProfit
                .Where(x => x.ContractUid == profit.ContractUid && x.IsFootprint == false)
                .ToArray();

            // DistinctBy keeps the first record of each ContractNomenclatureUid in array order.
            // Records A:100, A:50 and B:30 sum to 130.
            var profitForDoc = allProfits
                .DistinctBy(x => x.ContractNomenclatureUid)
                .Sum(x => x.ExecutionSumma);

            document.ExecutionPart = profitForDoc;
            // Only Executing, Planned, Signed and Signing can change. A fully planned contract
            // becomes Executed once the sum reaches ContractSumma or the NDS price minus its fact
            // value. Otherwise Planned moves to Executing. With ContractSumma 1000, a sum of 1000
            // gives Executed, and a sum of 400 moves Planned to Executing.
            document.Stage = (document.Stage == Stage.Executing
                              || document.Stage == Stage.Planned
                              || document.Stage == Stage.Signed
                              || document.Stage == Stage.Signing)
                ? ((profitForDoc >= document.ContractSumma
                    || (profitForDoc >= (document.ContractPriceWithNds - document.ContractPriceWithNdsFact))) &&
                   document.Stage != Stage.Executed) && document.IsFullyPlanned
                    ? Stage.Executed
                    : document.Stage == Stage.Planned
                        ? Stage.Executing
                        : document.Stage
                : document.Stage;

            // Rows of this contract with a null Id and a non-empty Uid receive the document's
            // DocVersUid. ForEachAsync streams them tracked, and the save below writes the change.
            await _sphereContext.OblProfit
                .Where(x => x.ContractUid == profit.ContractUid
                            && x.Id == null
                            && x.Uid != Guid.Empty
                            && x.Uid != null)
                .ForEachAsync(x => x.DocVersUid = document.DocVersUid, ct);

            // A single save writes ExecutionPart, the new Stage and the DocVersUid stamps.
            await _sphereContext.SaveChangesAsync(ct);
        }

        return profit;
    }

    /// <summary>
    /// Обновление данных о плане выполнения
    /// </summary>
    public async Task<OblProfit> UpdateProfit(OblProfit profit, CancellationToken ct)
    {
        // Runs synchronously: DocVersUid comes from the newest version whose CauseUid equals the
        // profit's ContractUid, or null when there is none.
        profit.DocVersUid =
            _sphereContext.DocContractView
                .Where(x => x.CauseUid == profit.ContractUid)
                .OrderByDescending(x => x.DocVersDateCreate)
                .FirstOrDefault()?.DocVersUid;
        
        // Update attaches the passed object and marks all of its columns as modified.
        _sphereContext.Update(profit);
        await _sphereContext.SaveChangesAsync(ct);

        // Same recalculation as AddProfit, with the document found by CauseUid.
        if (profit.ExecutionPart != 0 || profit.SummaExecutionPart != 0)
        {
            var document = _sphereContext.DocContractView
                .Where(x => x.CauseUid == profit.ContractUid)
                .OrderByDescending(x => x.DocVersDateCreate)
                .FirstOrDefault();

            if (document == null)
                throw new Exception($"Документ договора {profit.ContractUid} не найден");

            // As in AddProfit, footprint records are left out of the total.
            var allProfits = _sphereContext.OblProfit
                .Where(x => x.ContractUid == profit.ContractUid && x.IsFootprint == false)
                .ToArray();

            var profitForDoc = allProfits
                .DistinctBy(x => x.ContractNomenclatureUid)
                .Sum(x => x.ExecutionSumma);

            document.ExecutionPart = profitForDoc;
            document.Stage = (document.Stage == Stage.Executing
                              || document.Stage == Stage.Planned
                              || document.Stage == Stage.Signed
                              || document.Stage == Stage.Signing)
                ? ((profitForDoc >= document.ContractSumma
                    || (profitForDoc >= (document.ContractPriceWithNds - document.ContractPriceWithNdsFact)))
                   && document.Stage != Stage.Executed)
                  && document.IsFullyPlanned
                    ? Stage.Executed
                    : document.Stage == Stage.Planned
                        ? Stage.Executing
                        : document.Stage
                : document.Stage;

            await _sphereContext.SaveChangesAsync(ct);
        }

        return profit;
    }

    /// <summary>
    /// Удаление записи профита
    /// </summary>
    public async Task<bool> RemoveProfit(int profitId, CancellationToken ct)
    {
        // An unknown id throws rather than returning false.
        var profit = await _sphereContext.OblProfit.FirstOrDefaultAsync(x => x.Id == profitId, ct);
        if (profit == null)
            throw new Exception($"Профит для записи с айдишником {profitId} не найден");

        // The document is the newest version whose Uid equals the profit's ContractUid.
        var document = _sphereContext.DocContractView.Where(x => x.Uid == profit.ContractUid)
            .OrderByDescending(x => x.DocVersDateCreate)
            .FirstOrDefault();
        if (document == null)
            throw new Exception($"Документ договора {profit.ContractUid} не найден");

        // The stage is checked against the ExecutionPart that is left after the subtraction below.
        // An Executed contract drops back to Executing when that part is below ContractSumma.
        document.Stage = document.Stage == Stage.Executed && document.ExecutionPart - profit.ExecutionSumma < document.ContractSumma
            ? Stage.Executing
            : document.Stage;
        // With ExecutionPart 1000, ContractSumma 1000 and a removed profit of 200, an Executed
        // contract becomes Executing, and ExecutionPart becomes 800.
        document.ExecutionPart -= profit.ExecutionSumma;
        
        // The removal and the document changes are written in one save. The method returns true on
        // success and lets exceptions propagate.
        _sphereContext.Remove(profit);
        await _sphereContext.SaveChangesAsync(ct);

        return true;
    }

    public async Task<DocContractView> CreateNotification(
        SecUser creator,
        DocContractView contract,
        CancellationToken ct
    )
    {
        // The three inserts below share this transaction. Disposing it without a commit, as when
        // an exception escapes, rolls it back.
        await using var transaction = await _sphereContext.Database.BeginTransactionAsync(
            cancellationToken: ct
        );

        // The version row is stamped in UTC with the Notification data type and the default
        // approval state machine.
        var res = new DocDocumentVersion
        {
            Uid = Guid.NewGuid(),
            StateMachineId = (int)StateGroupApproval.Default,
            StateId = contract.StateId,
            CreateDate = DateTime.UtcNow,
            CreatorId = creator.Id,
            DataTypeId = (int)DataType.Notification,
        };

        await _sphereContext.DocDocumentVersion.AddAsync(res, cancellationToken: ct);
        // The version row is saved first so that its generated Id exists before the contract and
        // party rows need it.
        await _sphereContext.SaveChangesAsync(ct);

        // The notes document is rebuilt unless one exists with Status Ready; a null notes document
        // is rebuilt too.
        if (contract.NotesDocument is not { Status: DocumentStatus.Ready })
            contract.NotesDocument = await CreateNotesDocument(contract, creator.Id, true, ct);

        // A null collection counts as empty. Each file is loaded by FileId only when not already
        // attached, and stays null when no object has that Id.
        foreach (var file in contract.ContractExtraFiles ?? Array.Empty<ContractExtraFile>())
            file.File ??= await _sphereContext.CommonBinaryObject.FirstOrDefaultAsync(
                f => f.Id == file.FileId,
                cancellationToken: ct
            );

        #region Договор

        // VersId ties the new contract to the saved version row, and ParentVersId points to the
        // version it was made from. contract.Contractor must not be null, since ContractDate reads
        // it.
        var newContract = new DocContract
        {
            VersId = res.Id,
            Uid = contract.Uid,
            ParentVersId = contract.VersId,
            EavcUid = contract.EavcUid,
            Number = contract.Number,
            IsInventory = contract.IsInventory,
            IsExternal = contract.IsExternal,
            SophiaIndex = contract.SophiaIndex,
            SubdivisionId = contract.SubdivisionId,
            Version = contract.Version,
            Bic = contract.Bic,
            DocStatus = contract.DocStatus,
            CreatorId = creator.Id,
            CreateDate = DateTime.UtcNow,
            NotesDocument = contract.NotesDocument,
            ContractExtraFiles = contract.ContractExtraFiles,
            ContractConclusionDate = contract.ContractConclusionDate,
            ContractCurrency = contract.ContractCurrency,
            ContractDate = contract.Contractor.ContractDate,
            ContractfoundationDocument = contract.ContractfoundationDocument,
            ContractNumber = contract.ContractNumber,
            ContractPaymentDeferment = contract.ContractPaymentDeferment,
            ContractPrice = contract.ContractPrice,
            ContractType = contract.ContractType,
            ContragentBossDuty = contract.ContragentBossDuty,
            ContragentBossFName = contract.ContragentBossFName,
            ContragentBossMName = contract.ContragentBossMName,
            ContragentBossSName = contract.ContragentBossSName,
            CustomerBossDuty = contract.CustomerBossDuty,
            CustomerBossFName = contract.CustomerBossFName,
            CustomerBossMName = contract.CustomerBossMName,
            CustomerBossNameTranslit = contract.CustomerBossNameTranslit,
            CustomerBossPerson = contract.CustomerBossPerson,
            CustomerBossSName = contract.CustomerBossSName,
            ExecutionDate = contract.ExecutionDate,
            Explanation = contract.Explanation,
            FCDocumentUid = contract.FCDocumentUid,
            IsSigned = contract.IsSigned,
            PaymentTerms = contract.PaymentTerms,
            ProcedureUid = contract.ProcedureUid,
            PurchaseTypeCode = contract.PurchaseTypeCode,
            PurchaseUid = contract.PurchaseUid,
            Reason = contract.Reason,
            StartDate = contract.StartDate,
            TransferTerms = contract.TransferTerms,
            ViDocument = contract.ViDocument,
            ZakupEPId = contract.ZakupEPId,
            ZakupEPLotId = contract.ZakupEPLotId,
            ApprovalId = contract.ApprovalId,
            CustomerAssetManager = contract.CustomerAssetManager,
            MinistryOfEducationAndScience = contract.MinistryOfEducationAndScience,
            StateId = contract.StateId,
            SourceRequestDocumentUid = contract.SourceRequestDocumentUid,
        };

        await _sphereContext.DocContract.AddAsync(newContract, ct);

        #endregion

        #region Участник

        // The party comes from contract.Contractor, and ContractId takes the version's Id, res.Id,
        // the same value as VersId above.
        var party = new DocContractParty
        {
            ContractDate = contract.Contractor.ContractDate,
            ContractNumber = contract.Contractor.ContractNumber,
            DocflowOrgUid = contract.Contractor.DocflowOrgUid,
            IsBuyer = contract.Contractor.IsBuyer,
            Name = contract.Contractor.Name,
            NameTranslit = contract.Contractor.NameTranslit,
            OrgUid = contract.Contractor.OrgUid,
            PersonRoleUid = contract.Contractor.PersonRoleUid,
            PowerAttorneyDate = contract.Contractor.PowerAttorneyDate,
            PowerAttorneyNum = contract.Contractor.PowerAttorneyNum,
            RoleName = contract.Contractor.RoleName,
            ThisOrg = contract.Contractor.ThisOrg,
            ContractPersonRole = contract.Contractor.ContractPersonRole,
            CreatorId = creator.Id,
            CreateDate = DateTime.UtcNow,
            ContractId = res.Id,
        };

        await _sphereContext.DocContractParty.AddAsync(party, ct);
        // This SaveChanges writes the contract and party together; the version was saved above.
        await _sphereContext.SaveChangesAsync(ct);

        #endregion

        // The caller's contract object is returned, not newContract.
        await transaction.CommitAsync(ct);

        return contract;
    }

    /// <summary>
    /// Each query filters by the Uids of docs, which are sent as a list of values. Contractor rows
    /// are party rows with a non-empty ContractorUid, and customer rows those with a non-empty
    /// CustomerUid.
    /// </summary>
    private async Task<IEnumerable<DocContractView>> GetContracts(IEnumerable<DocContractView> docs, CancellationToken ct, Guid? isFavoritesForUser = null)
    {
        // Выполняем запросы к связанным таблицам параллельно
        var contractorsTask = _sphereContext
            .DocContractPartyView
            .AsNoTracking()
            .Where(x => x.ContractorUid != null &&
                        x.ContractorUid != Guid.Empty &&
                        docs
                            .Select(y => y.Uid)
                            .Any(y => y == x.ContractUid))
            .ToArrayAsync(ct);
        
        var customersTask = _sphereContext
            .DocContractPartyView
            .AsNoTracking()
            .Where(x => x.CustomerUid != null &&
                        x.CustomerUid != Guid.Empty &&
                        docs
                            .Select(y => y.Uid)
                            .Any(y => y == x.ContractUid))
            .ToArrayAsync(ct);
        
        var nomenclaturesTask = _sphereContext
            .DocContractNomenclatureView
            .AsNoTracking()
            .Where(x => x.ContractUid != null &&
                        docs
                            .Select(y => y.Uid)
                            .Any(y => y == x.ContractUid))
            .ToArrayAsync(ct);

        // Favourites are queried only when a user is given; otherwise IsFavorite is left untouched
        // below.
        Task<Guid[]>? favoritesTask = null;
        if (isFavoritesForUser is not null)
        {
            IQueryable<Favourites> favoritesQuery = _sphereContext
                .Favourites
                .AsNoTracking()
                .Where(x => x.ObjectUid != null &&
                            docs
                                .Select(y => y.Uid)
                                .Any(y => y == x.ObjectUid));
        
            favoritesQuery = favoritesQuery.Where(x => x.AuthorUid == isFavoritesForUser);
        
            favoritesTask = favoritesQuery.Select(x => x.ObjectUid!.Value)
                .ToArrayAsync(ct);
        }
        
        // Ожидаем и сохраняем результаты запроса контрагентов, номенклатуры и избранного
        var contractors = (await contractorsTask)
            .GroupBy(x => (Guid)x.ContractUid!)
            .ToDictionary(x => x.Key, x => x);
        
        // Grouping by ContractUid gives one dictionary entry per contract, so each lookup below is
        // a single TryGetValue.
        var customers = (await customersTask)
            .GroupBy(x => (Guid)x.ContractUid!)
            .ToDictionary(x => x.Key, x => x);
        
        var nomenclatures = (await nomenclaturesTask)
            .GroupBy(x => (Guid)x.ContractUid!)
            .ToDictionary(x => x.Key, x => x);
        
        Guid[]? favorites = null;
        if (isFavoritesForUser is not null)
        {
            favorites = await favoritesTask!;
        }

        // Подставляем связанные сущности в возвращаемые договоры (при их наличии)
        foreach (var contract in docs)
        {
            // Uid!.Value throws when a contract has no Uid. Only the first contractor and the
            // first customer are kept, while all nomenclatures are attached.
            if (contractors.TryGetValue(contract.Uid!.Value, out var contractor))
            {
                contract.Contractor = contractor.First();
            }

            if (customers.TryGetValue(contract.Uid!.Value, out var customer))
            {
                contract.Customer = customer.First();
            }

            if (nomenclatures.TryGetValue(contract.Uid!.Value, out var nomenclature))
            {
                contract.Nomenclature = nomenclature.ToList();
            }

            if (favorites is not null)
            {
                contract.IsFavorite = favorites.Contains(contract.Uid!.Value);
            }
        }
        
        // The same docs instance is returned, with its items filled in place.
        return docs;
    }

    public async Task<IEnumerable<DocContractView>> GetLast(DocContractFilter? filter, Guid? userUid, CancellationToken ct)
    {
        try
        {
            // A null filter is passed straight to ApplyFilter. Rows come back newest StatusDt
            // first, and all of them are loaded.
            var query = _sphereContext.DocContractView.AsNoTracking().ApplyFilter(filter);
            
            var entities = await query.OrderByDescending(x => x.StatusDt).ToArrayAsync(ct);
            
            return await FillContractData(entities, ct, userUid);
        }
        catch (Exception e)
        {
            // On failure the filter is logged as JSON and an empty sequence is returned rather
            // than null.
            _logger.LogError(e, $"Ошибка получения последних версий договоров по фильтру {filter?.SerializeToJsonString()}");
            return Enumerable.Empty<DocContractView>();
        }
    }

    /// <summary>
    /// Получить количество договоров удовлетворяющих запросу.
    /// </summary>
    /// <param name="filter">Фильтр выборки.</param>
    /// <param name="userUid">Идентификатор пользователя для которого производится выборка.</param>
    /// <param name="ct"><see cref="CancellationToken" />.</param>
    /// <returns>Количество удовлетворяющих запросу договоров.</returns>
    public async Task<int?> GetCountAsync ( DocContractFilter filter, Guid? userUid, CancellationToken ct ) {
        // A null filter throws before any query is built.
        filter.ThrowIfNull ( nameof ( filter ) );

        IQueryable<ContractFilterAggregator> contracts;
        // Inner joins with the type, the client company and the contractor company leave out
        // contracts that lack any of them.
        contracts = from c in _dataManager.Contracts
                        join cType in _dataManager.ContractTypes on c.IdType equals cType.Id
                        join legal in _dataManager.Companies on c.IdClient equals legal.Id
                        join contr in _dataManager.Companies on c.IdContractor equals contr.Id
                        select new ContractFilterAggregator()
                        { Contract = c, ContractType = cType, Legal = legal, Contractor = contr };
        // если фильтруем по пользователю - получаем только контракты связанные с пользователем из фильтра
        // в противном случае - получаем все
        if ( filter.FilterByUsers != null && filter.FilterByUsers.Any ( ) ) {
            // получили контракты привязанные к пользователю
            // через контрагента или заказчика!
            var contractsByUsers = await ( from c in _dataManager.Contracts
                                            join cType in _dataManager.ContractTypes on c.IdType equals cType.Id
                                            join legal in _dataManager.Companies on c.IdClient equals legal.Id
                                            join contr in _dataManager.Companies on c.IdContractor equals contr.Id
                                            where _dataManager.Persons.Any ( p => !p.IsDeleted && (Guid?) p.IdUser == userUid && ( p.IdCompany == c.IdContractor || p.IdCompany == c.IdClient ) )
                                            select new { c, cType, legal, contr } ).Select ( ag => new ContractFilterAggregator { Contract = ag.c, ContractType = ag.cType, Legal = ag.legal, Contractor = ag.contr } ).ToArrayAsync ( ct );
            // а еще получили все контракты в которых юзер указан как контактное лицо
            var contacts =
                from c in _dataManager.Contracts
                join contact in _dataManager.Contacts on c.Id equals contact.IdContract
                join cType in _dataManager.ContractTypes on c.IdType equals cType.Id
                join legal in _dataManager.Companies on c.IdClient equals legal.Id
                join contr in _dataManager.Companies on c.IdContractor equals contr.Id
                where contact.IdUser == userUid
                select new ContractFilterAggregator() { Contract = c, ContractType = cType, Legal = legal, Contractor = contr };
            // объединяем и если выборка не пуста - делаем запрос пересекающимся с теми контрактами которые перечислил пользователь в фильтре
            var contQuery = ( from c in contractsByUsers.Concat ( await contacts.ToArrayAsync ( ct ) )
                                    where c.Contract.Id.In ( filter.FilterByUsers )
                                    select c.Contract.Id ).ToArray ( );
            if ( contQuery is null ) return null;
            // Narrowing applies only when the user's contracts meet the listed ids. With
            // FilterByUsers {3, 8} and the user linked to 8 and 9, only 8 is counted. If the user
            // is linked only to 9, nothing is narrowed and every contract passing ApplyFilter
            // counts.
            if ( contQuery.Length != 0 )
                contracts = from c in contracts
                            where c.Contract.Id.In ( contQuery )
                            select c;
        }
        // фильтр по пользователю завершен
        return await ((ApplyFilter ( contracts, filter )).CountAsync ( ct ));
    }

    /// <summary>
    /// Получить предоставленную информацию о всех договорах.
    /// </summary>
    /// <param name="filter">Фильтр выборки.</param>
    /// <param name="userUid">Идентификатор пользователя для которого производится выборка.</param>
    /// <param name="args">Параметры для отложенной выборки данных.</param>
    /// <param name="ct"><see cref="CancellationToken" />.</param>
    /// <returns>Сведения о запрошенных договорах.</returns>
    public async Task<IEnumerable<DocContractView>> GetAsync(DocContractFilter filter, Guid? userUid, LazyLoadArgs args, CancellationToken ct)
    {
        // если фильтруем по пользователю - получаем только контракты связанные с пользователем из фильтра
        // в противном случае - получаем все
        IQueryable<ContractFilterAggregator> contracts;
        // Built like the base query in GetCountAsync; paging comes from args, passed to
        // ApplyFilter.
        contracts = from c in _dataManager.Contracts
                        join cType in _dataManager.ContractTypes on c.IdType equals cType.Id
                        join legal in _dataManager.Companies on c.IdClient equals legal.Id
                        join contr in _dataManager.Companies on c.IdContractor equals contr.Id
                    select new ContractFilterAggregator()
                    { Contract = c, ContractType = cType, Legal = legal, Contractor = contr };
        if (filter.FilterByUsers != null && filter.FilterByUsers.Any())
        {
            // получили контракты привязанные к пользователю
            // через контрагента или заказчика!
            var contractsByUsers = await (from c in _dataManager.Contracts
                                            join cType in _dataManager.ContractTypes on c.IdType equals cType.Id
                                            join legal in _dataManager.Companies on c.IdClient equals legal.Id
                                            join contr in _dataManager.Companies on c.IdContractor equals contr.Id
                                            where _dataManager.Persons.Any(p => !p.IsDeleted && (Guid?)p.IdUser == userUid &&
                                                (p.IdCompany == c.IdContractor || p.IdCompany == c.IdClient))
                                            select new { c, cType, legal, contr }
                                            ).Select(ag => new ContractFilterAggregator() { Contract = ag.c, ContractType = ag.cType, Legal = ag.legal, Contractor = ag.contr }).ToArrayAsync(ct);
            // а еще получили все контракты в которых юзер указан как контактное лицо
            var contacts =
                from c in _dataManager.Contracts
                join contact in _dataManager.Contacts on c.Id equals contact.IdContract
                join cType in _dataManager.ContractTypes on c.IdType equals cType.Id
                join legal in _dataManager.Companies on c.IdClient equals legal.Id
                join contr in _dataManager.Companies on c.IdContractor equals contr.Id
                where contact.IdUser == userUid
                select new ContractFilterAggregator() { Contract = c, ContractType = cType, Legal = legal, Contractor = contr };
            // объединяем и если выборка не пуста - делаем запрос пересекающимся с теми контрактами которые перечислил пользователь в фильтре
            var contQuery = (from c in contractsByUsers.Concat(await contacts.ToArrayAsync(ct))
                                    where c.Contract.Id.In(filter.FilterByUsers)
                                    select c.Contract).Distinct().ToArray();
            // As in GetCountAsync, an empty intersection leaves the query unnarrowed. Distinct
            // removes contracts found through both the company and the contact paths.
            if (contQuery != null && contQuery.Length > 0)
                contracts = from c in contracts
                    where c.Contract.Id.In(contQuery.Select(q => q.Id))
                select c;
        }
        // фильтр по пользователю завершен
        var result = (await ApplyFilter(contracts, filter, args).ToArrayAsync(ct))
                .Select ( c => new DocContractView ( _dataManager,
                                                      c.Contract,
                                                      c.Contractor,
                                                      c.Legal,
                                                      c.ContractType,
                                                      true ) );
        // The Select runs lazily over the loaded array, so the DocContractView constructors run
        // when the caller enumerates the result.
        return result;
    }

    public async Task<bool> UpdateContractDocumentKindsAsync(int profitId, CancellationToken ct)
    {
        try
        {
            // Finds the projects of the given profit fund; with no project, nothing is updated and
            // false is returned.
            var projectUids =
                await _sphereContext.B2bProjectManagerView.AsNoTracking()
                    .Where(x => x.ProfitFundId == profitId)
                    .Select(x => x.Uid)
                    .ToArrayAsync(ct);

            if (projectUids.Any())
            {
                // ExecuteUpdateAsync recomputes ContractKind in the database for every version
                // whose SubjectProjectUid is one of those projects. It runs at once and bypasses
                // the change tracker.
                var updated = await _sphereContext.DocContractView
                    .Where(x => x.SubjectProjectUid != null && projectUids.Contains(x.SubjectProjectUid.Value))
                    .ExecuteUpdateAsync((x) => x
                        .SetProperty(c => c.ContractKind, c => AppQueryableExtensions.GetContractKind(
                            c.SupContractorUid ?? default, c.SupEntKind, c.ProjectUid, c.ContractorUid ?? default,
                            c.ContractorEntKind,
                            ProjectsExtions.PelrinorProfitUid, c.ResponsibleEmployeeUid, c.VersAuthorUid))
                    , ct);
                // True only when at least one row changed; errors are logged and also give false.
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

    public async Task<DocContractView> UpdateContractAsync(
        DocContractView contract,
        SecUser creator,
        CancellationToken ct
    )
    {
        // The transaction is opened before the artefact is saved, and the nomenclature mapping
        // below runs before the try block.
        IDbContextTransaction? transaction = await _sphereContext.Database.BeginTransactionAsync(ct);
        var documentId = await _artefactRepository.SaveArtefactAsync(contract.Document, creator, ct);
        #region Новая модель
        // Each line needs a non-null Service and Unit, since their Ids are read here.
        var docNomenclatures = contract.Nomenclatures.Select(x => new DocContractNomenclature
        {
            Id = x.Id,
            ServiceId = x.Service.Id,
            Name = x.Name,
            Amount = x.Amount,
            UnitId = x.Unit.Id,
            Vat = x.Vat,
            Price = x.Price,
            UserCreatedId = creator.Id,
            DateCreated = DateTimeOffset.UtcNow,
        }).ToArray();
        #endregion

        try
        {
            // Each party becomes a link carrying the party Id and its MainParty flag.
            var parties = contract.Parties.Select(x => new DocContractPartyLink
            {
                PartyId = x.Id,
                MainParty = x.MainParty,
            }).ToList();

            // The document reuses the artefact's Id, and its product links come from the template,
            // not from contract.Nomenclatures.
            var document = new DocDocument
            {
                Id = documentId, Number = contract.Document.Number, DateCreated = contract.Document.DateCreated,
                ProductLinks = DocumentTemplateFactory.GetContractsNomenclaturesTemplate().Select(
                    x => new DocProductDocumentLink
                    {
                        ProductId = x.Id, Amount = x.Amount, UnitId = x.Unit.Id, Price = x.Price, VAT = x.Vat,
                    }
                ).ToArray(), Name = contract.Document.Name, TypeId = DocumentType.Dogovor,
            };

            // The new version is numbered 1, and its HtmlData is filled from the parties and the
            // nomenclature template.
            var version = new DocDocumentVersion
            {
                DocId = documentId, Version = 1, CreatorId = creator.Id, Status = 1, DocTypeId = 1,
                StatusInMatrix = 1,
                HtmlData = await FillDocumentTemplateAsync(
                    contract.Parties,
                    DocumentTemplateFactory.GetContractsNomenclaturesTemplate(),
                    ct
                ),
                JsonData = "{}",
                Store = true, DateCreated = DateTimeOffset.UtcNow, IsSaved = false,
            };

            // oldVersionIds is a query, not a list, so it runs as a subquery when the removal
            // below is saved.
            var oldVersionIds = _sphereContext.DocDocumentVersion
                                              .Where(x => x.DocId == documentId).Select(x => x.Id);

            // Nomenclatures of every existing version of the document are marked for removal and
            // deleted at the next save.
            _sphereContext.DocContractNomenclatures.RemoveRange(
                _sphereContext.DocContractNomenclatures.Where(x => oldVersionIds.Contains(x.VersionId))
            );
            // Runs at once in the database: existing versions move up by 1000, so Version 1
            // becomes 1001 and none of them keeps the number 1 that the new row uses.
            await _sphereContext.DocDocumentVersion.Where(x => x.Version > 0 && x.DocId == documentId).ExecuteUpdateAsync(
                builder => builder.SetProperty(
                    x => x.Version,
                    x => x.Version + 1000
                ), ct
            );

            await _sphereContext.Document.AddAsync(document, ct);
            // The document is saved first; result only accumulates the affected-row counts.
            var result = await _sphereContext.SaveChangesAsync(ct);

            // The version is saved in its own step so that its generated Id exists before the
            // party and nomenclature rows use it.
            await _sphereContext.DocDocumentVersion.AddAsync(version, ct);
            result += await _sphereContext.SaveChangesAsync(ct);
            // Parties and nomenclatures are written only when there is at least one of either. All
            // party links go into a single DocContractParties row.
            if (parties.Count > 0 || docNomenclatures.Length > 0)
            {
                await _sphereContext.DocContractParties.AddAsync(
                    new DocContractParties { ContractId = documentId, VersionId = version.Id, Parties = parties },
                    ct
                );
                #region Новая модель
                // The Id of the mapped lines is not copied, so each line is inserted with a new
                // key under the new version.
                await _sphereContext.DocContractNomenclatures.AddRangeAsync(docNomenclatures.Select(x => new DocContractNomenclature
                {
                    ServiceId = x.ServiceId,
                    Name = x.Name,
                    Amount = x.Amount,
                    UnitId = x.UnitId,
                    Vat = x.Vat,
                    Price = x.Price,
                    UserCreatedId = creator.Id,
                    DateCreated = DateTimeOffset.UtcNow,
                    VersionId = version.Id,
                }));
                #endregion
                result += await _sphereContext.SaveChangesAsync(ct);
            }

            // contract.Document.Id is set only after the commit succeeds.
            await transaction.CommitAsync(ct);
            contract.Document.Id = document.Id;
            return contract;
        }
        catch (Exception exception)
        {
            // The failure is logged with the creator's Id, rolled back and rethrown to the caller.
            _logger.LogError(exception, $"Ошибка обновления контракта для создателя {creator.Id}");
            await transaction.RollbackAsync(ct);

            throw;
        }
    }
}
