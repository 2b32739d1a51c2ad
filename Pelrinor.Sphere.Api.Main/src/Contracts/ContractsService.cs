using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Contracts.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Contracts
{
    /// <summary>
    /// Сервис для работы с договрами
    /// </summary>
    [SphereService(lifetime: ServiceLifetime.Scoped)]
    public class ContractsService
    {
        /// <summary>
        /// Scoped lifetime via SphereService means one instance per request scope, so this service
        /// and the repository it holds share that scope; do not cache it in a singleton.
        /// </summary>
        private readonly ILogger<ContractsService> _logger;
        private readonly ContractsRepository _repository;
        
        public ContractsService(ContractsRepository repository,
                                ILogger<ContractsService> logger)
        {
            _repository = repository;
            _logger = logger;
        }
        
        /// <summary>
        /// Получить версию договора по id записи в БД
        /// </summary>
        /// <param name="contractVersId">id записи в БД</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Версия контракта</returns>
        public async Task<DocContractView?> GetContractVersion(int contractVersId,
                                                               CancellationToken ct = default)
        {
            var contract = await _repository.Get(contractVersId, ct);
            return contract;
        }

        /// <summary>
        /// Получить версию договора по Uid
        /// </summary>
        /// <param name="contractVersUid">Uid версии договора</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Версия контракта</returns>
        public async Task<DocContractView?> GetContractVersion(Guid contractVersUid,
                                                               CancellationToken ct = default)
        {
            // Guid.Empty is treated as "no identifier given": the repository is never queried and
            // the caller gets null, the same result as a version that does not exist, so callers
            // cannot tell the two cases apart.
            if (contractVersUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения версии договора без указания Guid версии");
                return null;
            }
            
            var contract = await _repository.Get(contractVersUid, ct);
            return contract;
        }

        /// <summary>
        /// Получить все версии одного договора
        /// </summary>
        /// <param name="contractId">id записи в БД любой версии договора</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Список версий одного договора</returns>
        public async Task<IEnumerable<DocContractView>?> GetVersionsForContract(int contractId,
                                                                                CancellationToken ct = default)
        {
            var contractVersions = await _repository.GetContractVersionsAsync(contractId, ct);
            return contractVersions;
        }

        /// <summary>
        /// Получить все версии одного договора
        /// </summary>
        /// <param name="contractUid">Uid договора</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Список версий одного договора</returns>
        public async Task<IEnumerable<DocContractView>?> GetVersionsForContract(Guid contractUid,
                                                                                CancellationToken ct = default)
        {
            // An empty contract Guid short-circuits to null rather than an empty list, so callers
            // must handle null separately from a contract with zero versions.
            if (contractUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения списка версий договора без указания Guid договора");
                return null;
            }
            
            var contractVersions = await _repository.GetContractVersionsAsync(contractUid, ct);
            return contractVersions;
        }

        /// <summary>
        /// Получить актуальную версию договора по id записи в БД
        /// </summary>
        /// <param name="contractId">id записи в БД любой версии договора</param>
        /// <param name="forUserUid">Uid пользователя (для проверки статуса избранного), необязательное поле</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Версия контракта</returns>
        public async Task<DocContractView?> GetActualVersionForContract(int contractId,
                                                                        Guid? forUserUid = null,
                                                                        CancellationToken ct = default)
        {
            // The int overload has no guard: any id, including zero or a negative value, goes
            // straight to the repository, unlike the Guid overload below.
            var contract = await _repository.GetActual(contractId, ct, forUserUid);
            return contract;
        }

        /// <summary>
        /// Получить актуальную версию договора по Uid договора
        /// </summary>
        /// <param name="contractUid">Uid договора</param>
        /// <param name="forUserUid">Uid пользователя (для проверки статуса избранного), необязательное поле</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Версия контракта</returns>
        public async Task<DocContractView?> GetActualVersionForContract(Guid contractUid,
                                                                        Guid? forUserUid = null,
                                                                        CancellationToken ct = default)
        {
            // Empty Guid returns null before the repository is touched; forUserUid is not checked
            // here and is passed through as given, including null.
            if (contractUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения актуальной версии договора без указания Guid договора");
                return null;
            }
            
            var contract = await _repository.GetActual(contractUid, ct, forUserUid);
            return contract;
        }

        /// <summary>
        /// Сформировать новую версию договора
        /// </summary>
        /// <param name="contract">Новая версия договора</param>
        /// <param name="creator">Пользователь, который создаёт новую версию договора</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Версия контракта</returns>
        public async Task<DocContractView?> CreateNewVersion(DocContractView contract,
                                                             SecUser creator,
                                                             CancellationToken ct = default)
        {
            // Both the contract and the creating user are required; if either is null nothing is
            // written and null is returned, so a null result does not by itself mean the
            // repository failed.
            if (contract is null ||
                creator is null)
            {
                _logger.LogInformation("Попытка добавления несуществующего договора");
                return null;
            }
            
            var createdContract = await _repository.CreateNewVersion(creator, contract, ct);
            return createdContract;
        }
        
        /// <summary>
        /// Выборка договоров с пагинацией (по последней версии)
        /// </summary>
        /// <param name="args">Аргументы ленивой выгрузки</param>
        /// <param name="userUid">UId пользователя</param>
        /// <param name="withoutDomains">Признак необходимости исключить договора с неактуальными данными относительно домена</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Список записей договора</returns>
        public async Task<IEnumerable<DocContractView>?> GetContractsLazy(LazyLoadArgs args,
                                                                          Guid userUid,
                                                                          bool withoutDomains,
                                                                          CancellationToken ct = default)
        {
            // Only args is checked; userUid is passed on even when it is Guid.Empty, so the
            // repository decides what an empty user means here.
            if (args is null)
            {
                _logger.LogInformation(
                    "Попытка поиска договоров по несуществующему фильтру");
                return null;
            }

            var contractVersions = await _repository.GetAsync(withoutDomains, userUid, ct, args);
            return contractVersions;
        }
        
        /// <summary>
        /// Выборка количества договоров (по последней версии)
        /// </summary>
        /// <param name="args">Аргументы ленивой выгрузки</param>
        /// <param name="userUid">UId пользователя</param>
        /// <param name="withoutDomains">Признак необходимости исключить договора с неактуальными данными относительно домена</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Количество записей договоров</returns>
        public async Task<int?> GetContractsCountLazy(LazyLoadArgs args,
                                                      Guid userUid,
                                                      bool withoutDomains,
                                                      CancellationToken ct = default)
        {
            // Same guard as GetContractsLazy so the count and the page are built from the same
            // inputs; a null args yields null rather than zero.
            if (args is null)
            {
                _logger.LogInformation(
                    "Попытка поиска договоров по несуществующему фильтру");
                return null;
            }

            var contractVersions = await _repository.GetCountAsync(withoutDomains, userUid, ct, args);
            return contractVersions;
        }

        /// <summary>
        /// Выборка договоров из фильтра, в котором условия соединяются через И (по последней версии)
        /// Выборка для БО и УО
        /// </summary>
        /// <param name="filter">Фильтр</param>
        /// <param name="userUid">Пользователь, который сделал запрос, чтобы привязать ему добавленное в избранное</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Список записей договоров</returns>
        public async Task<IEnumerable<DocContractView>?> GetContracts(DocContractFilter filter,
                                                                      Guid? userUid,
                                                                      CancellationToken ct = default)
        {
            // A null filter returns null without querying; userUid may be null and is forwarded as
            // is.
            if (filter is null)
            {
                _logger.LogInformation(
                    "Попытка поиска договоров по несуществующему фильтру");
                return null;
            }

            var contractVersions = await _repository.SelectDocsByFilter(filter, ct, userUid);
            return contractVersions;
        }

        /// <summary>
        /// Выборка договоров из фильтра (по последней версии) с пагинацией
        /// Выборка для ЮЗ
        /// </summary>
        /// <param name="args">Аргументы ленивой выгрузки</param>
        /// <param name="filter">Фильтр</param>
        /// <param name="userUid">Пользователь, который сделал запрос, чтобы привязать ему добавленное в избранное</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Список записей договоров</returns>
        public async Task<IEnumerable<DocContractView>?> GetMyContractsLazy(LazyLoadArgs args,
                                                                            DocContractFilter filter,
                                                                            Guid? userUid,
                                                                            CancellationToken ct = default)
        {
            // Only the filter is guarded here; args is forwarded even when null, unlike
            // GetContractsLazy, which rejects a null args.
            if (filter is null)
            {
                _logger.LogInformation(
                    "Попытка поиска договоров по несуществующему фильтру");
                return null;
            }

            var contractVersions = await _repository.FindContacts(filter, args, ct, userUid);
            return contractVersions;
        }

        /// <summary>
        /// Выборка количества договоров из фильтра (по последней версии)
        /// Выборка для ЮЗ
        /// </summary>
        /// <param name="filter">Фильтр</param>
        /// <param name="userUid">Пользователь, который сделал запрос, чтобы привязать ему добавленное в избранное</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Количесвто записей договоров</returns>
        public async Task<int?> GetMyContractsCount(DocContractFilter filter,
                                                    Guid? userUid,
                                                    CancellationToken ct = default)
        {
            // A null filter gives null instead of a count of zero, so callers should not add or
            // compare the result without checking for null.
            if (filter is null)
            {
                _logger.LogInformation(
                    "Попытка поиска договоров по несуществующему фильтру");
                return null;
            }

            var contractVersions = await _repository.ContractsSearch(userUid, filter, ct);
            return contractVersions;
        }

        /// <summary>
        /// Получить список избранных контрактов для пользователя (только актульный версии)
        /// </summary>
        /// <param name="userUid">Uid пользователя</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Список версий контрактов</returns>
        public async Task<IEnumerable<DocContractView>?> GetFavoriteContractsForUser(Guid userUid,
                                                                                     CancellationToken ct = default)
        {
            // An empty user Guid returns null before any query, so an anonymous or missing user
            // never reaches the favourites lookup.
            if (userUid == Guid.Empty)
            {
                _logger.LogInformation(
                    "Попытка получения списка избранных договоров для пользователя без указания Guid пользователя");
                return null;
            }

            var contracts = await _repository.GetFavouritesContractsAsync(userUid, ct);
            return contracts;
        }

        /// <summary>
        /// Получить список избранных контрактов для пользователя (только актульный версии) с пагинацией
        /// </summary>
        /// <param name="args">Аргументы ленивой выгрузки</param>
        /// <param name="userUid">Uid пользователя</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Список версий контрактов</returns>
        public async Task<IEnumerable<DocContractView>?> GetFavoriteContractsForUserLazy(LazyLoadArgs args,
                                                                                         Guid userUid,
                                                                                         CancellationToken ct = default)
        {
            // The user is checked but args is not; a null args is forwarded to the repository
            // unchanged.
            if (userUid == Guid.Empty)
            {
                _logger.LogInformation(
                    "Попытка получения списка избранных договоров для пользователя без указания Guid пользователя");
                return null;
            }

            var contracts = await _repository.GetFavouritesContractsAsync(userUid, args, ct);
            return contracts;
        }

        /// <summary>
        /// Получить кол-во избранных контрактов для пользователя (только актульный версии)
        /// </summary>
        /// <param name="userUid">Uid пользователя</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Кол-во избранных контрактов</returns>
        public async Task<int?> GetFavoriteContractsForUserCount(Guid userUid,
                                                                 CancellationToken ct = default)
        {
            // Returns null, not zero, for an empty user Guid, matching the list methods above.
            if (userUid == Guid.Empty)
            {
                _logger.LogInformation(
                    "Попытка получения списка избранных договоров для пользователя без указания Guid пользователя");
                return null;
            }

            var count = await _repository.GetFavouritesContractsCountAsync(userUid, ct);
            return count;
        }

        /// <summary>
        /// Получить кол-во версий договоров по полям Ответственный, Автор и Период создания
        /// </summary>
        /// <param name="responsibleUid">Uid ответственного пользователя, обязательное поле</param>
        /// <param name="authorUid">Uid автора договора или обязательство</param>
        /// <param name="period">Период создания</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Кол-во версий договоров</returns>
        public async Task<int?> GetVersionsCount(Guid? responsibleUid,
                                                 Guid? authorUid,
                                                 Period period = default,
                                                 CancellationToken ct = default)
        {
            // No argument is validated here: responsibleUid, authorUid and a default Period all go
            // to the repository, even though the documentation calls the responsible user
            // required.
            var contractVersionsCount =
                await _repository.CountContractsAsync(period, responsibleUid, authorUid, ct);

            return contractVersionsCount;
        }
        
        /// <summary>
        /// Добавление нового договора
        /// </summary>
        /// <param name="contract">Новый договор</param>
        /// <param name="creator">Пользователь, который создал договор</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Версия договора</returns>
        public async Task<DocContractView?> AddContract(DocContractView contract,
                                                        SecUser creator,
                                                        CancellationToken ct = default)
        {
            // Same precondition as CreateNewVersion: without both a contract and a creator nothing
            // is added and null is returned.
            if (contract == null ||
                creator == null)
            {
                _logger.LogInformation(
                    "Попытка добавления несуществующего договора");
                return null;
            }

            var addedContract = await _repository.AddContract(contract, creator, ct);
            
            return addedContract;
        }

        /// <summary>
        /// Обновление договора
        /// </summary>
        /// <param name="contract">Обновляемый договор</param>
        /// <param name="creator">Пользователь, который обновил договор</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Версия договора</returns>
        public async Task<DocContractView?> UpdateContract(DocContractView contract,
                                                           SecUser creator,
                                                           CancellationToken ct = default)
        {
            // A null contract or updater skips the repository call entirely and returns null.
            if (contract == null ||
                creator == null)
            {
                _logger.LogInformation(
                    "Попытка обновления несуществующего договора");
                return null;
            }

            var updatedContract = await _repository.UpstarteContractAsync(contract, creator, ct);
            
            return updatedContract;
        }
        
        /// <summary>
        /// Проверка существования такой же оферты
        /// </summary>
        /// <param name="offer">Новые данные для проверки</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Список записей договоров. (Если совпадений не найдено, то будет пустой список)</returns>
        public async Task<IEnumerable<DocContractView>?> CheckOfferExists(DocContractView offer,
                                                                          CancellationToken ct = default)
        {
            // A null offer returns null, whereas an offer with no duplicates is expected to come
            // back as an empty list, so null and empty mean different things.
            if (offer == null)
            {
                _logger.LogInformation(
                    "Попытка проверки несуществующей оферты");
                return null;
            }
            
            var contractVersions = await _repository.GetOfferAsync(offer, ct);
            
            return contractVersions;
        }

        /// <summary>
        /// Получение стоимость оферты
        /// </summary>
        /// <param name="isApproved">Согласованный или потенциальный заказчик</param>
        /// <param name="okpdCode">Код ОКПД</param>
        /// <param name="dateBegin">Дата начала действия</param>
        /// <param name="dateEnd">Дата окончания действия</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Стоимость контракта</returns>
        public async Task<double?> GetOfferPrice(bool isApproved,
                                                 string okpdCode,
                                                 DateTimeOffset? dateBegin,
                                                 DateTimeOffset? dateEnd,
                                                 CancellationToken ct = default)
        {
            // Both null and an empty string count as a missing code; whitespace-only codes are not
            // caught and go on to the repository.
            if (string.IsNullOrEmpty(okpdCode))
            {
                _logger.LogInformation(
                    "Попытка получения суммы без указания кода ОКПД");
                return null;
            }
            
            // The dates may be null and are passed on unchanged; isApproved selects between the
            // approved and the potential customer pricing.
            var price = await _repository.GetPriceByOkpdAsync(isApproved, okpdCode, dateBegin, dateEnd, ct);
            return price;
        }

        #region Обязательство

        /// <summary>
        /// Получение доходной Классификации по контракту
        /// </summary>
        /// <param name="contractUid">Uid контракта</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Список записей обязательств</returns>
        public async Task<IEnumerable<OblProfit>?> GetProfitForContract(Guid? contractUid,
                                                                        CancellationToken ct = default)
        {
            // A null or empty Guid returns null without logging, unlike the contract methods
            // above, which log the rejected call.
            if (contractUid is null ||
                contractUid == Guid.Empty)
            {
                return null;
            }

            // contractUid.Value is safe here because the null case has already returned.
            var profit = await _repository.GetPayInfoForContract(contractUid.Value, ct);
            return profit;
        }

        /// <summary>
        /// Добавление новой записи о Доходной классификации
        /// </summary>
        /// <param name="profit">Добавляемый объект</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Добавленная запись</returns>
        public async Task<OblProfit?> AddProfit(OblProfit profit,
                                                CancellationToken ct = default)
        {
            // A null profit record returns null silently; nothing is logged.
            if (profit is null)
            {
                return null;
            }

            var addedProfit = await _repository.AddProfit(profit, ct);
            return addedProfit;
        }

        /// <summary>
        /// Обновить запись о Доходной классификации
        /// </summary>
        /// <param name="profit">Обновляемый объект</param>
        /// <param name="ct">Token</param>
        /// <returns>Обновленная запись о классификации</returns>
        public async Task<OblProfit?> UpdateProfit(OblProfit profit,
                                                   CancellationToken ct = default)
        {
            // A null profit record returns null silently, as in AddProfit.
            if (profit is null)
            {
                return null;
            }

            var updateProfit = await _repository.UpdateProfitAsync(profit, ct);
            return updateProfit;
        }

        /// <summary>
        /// Удалить запись о Доходной классификации
        /// </summary>
        /// <param name="profitId">Id записи Доходной классификации для удаления</param>
        /// <param name="ct">Token</param>
        /// <returns>Признак удаления</returns>
        public async Task<bool> RemoveProfit(int? profitId,
                                             CancellationToken ct = default)
        {
            // A null id reports false, the same value the repository result may use for a record
            // that was not removed, so false does not show which case occurred.
            if (profitId is null)
            {
                return false;
            }

            var result = await _repository.DeleteOblProfitAsync(profitId.Value,ct);
            return result;
        }

        #endregion
    }
}
