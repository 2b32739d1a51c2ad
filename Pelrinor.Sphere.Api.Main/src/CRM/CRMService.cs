using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.CRM.Repository;

namespace Pelrinor.Sphere.Api.Main.Services.CRM;

/// <summary>
/// Scoped lifetime gives one instance per request, sharing that scope's repository; it should not
/// be injected into singletons.
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class CRMService
{
    private readonly CRMRepository _repository;
    private readonly ILogger<CRMService> _logger;

    public CRMService(CRMRepository repository, ILogger<CRMService> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    /// <summary>
    /// Получить информацию о контрагенте
    /// </summary>
    /// <param name="partnerUid">УИД контрагента</param>
    /// <param name="ct">токен отмены</param>
    /// <returns>информация о контрагенте</returns>
    public async Task<CrmPartnerView?> GetPartner(Guid partnerUid, CancellationToken ct = default)
    {
        // Guid.Empty is treated as "no partner" and answered with null without a repository call;
        // null therefore means both "bad input" and whatever the repository returns for an unknown
        // UID.
        if (partnerUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка запроса инфо о контрагенте с пустым Guid");
            return null;
        }

        var result = await _repository.GetPartnerByUid(partnerUid, ct);

        return result;
    }

    /// <summary>
    /// Получить информацию о контрагентах
    /// </summary>
    /// <param name="args">параметры выборки</param>
    /// <param name="ct">токен отмены</param>
    /// <returns>информация о контрагентах для ленивой загрузки</returns>
    public async Task<IEnumerable<CrmPartnerView>?> GetPartnersLazy(LazyLoadArgs args, CancellationToken ct = default)
    {
        // Null paging args give null rather than an empty list, so callers must handle null as
        // well as an empty sequence.
        if (args == null)
        {
            _logger.LogInformation("Попытка запроса инфо о контрагентах без указания параметров");
            return null;
        }

        var result = await _repository.GetPartnersLazy(args, ct);

        return result;
    }

    /// <summary>
    /// Получить кол-во контрагентов
    /// </summary>
    /// <param name="ct">токен отмены</param>
    /// <returns>кол-во контрагентов</returns>
    public async Task<int?> GetPartnersCount(CancellationToken ct = default)
    {
        var result = await _repository.GetPartnersCount(ct);

        return result;
    }

    /// <summary>
    /// Проверить ИНН на дубликат
    /// </summary>
    /// <param name="inn">ИНН</param>
    /// <param name="ct">токен отмены</param>
    /// <returns>есть дубликат или нет</returns>
    public async Task<bool> CheckINN(string inn, CancellationToken ct = default)
    {
        // The INN is passed on unchecked; null or empty handling, and what counts as a duplicate,
        // are left to the repository.
        var result = await _repository.CheckINN(inn, ct);

        return result;
    }

    /// <summary>
    /// Найти контрагентов по запросу
    /// </summary>
    /// <param name="pattern">строка для поиска</param>
    /// <param name="ct">токен отмены</param>
    /// <returns>список найденных контрагентов</returns>
    public async Task<IEnumerable<CrmPartnerView>?> FindPartners(string pattern, CancellationToken ct = default)
    {
        // Only null and "" are rejected here; a whitespace-only pattern passes through to the
        // repository search.
        if (string.IsNullOrEmpty(pattern))
        {
            _logger.LogInformation("Попытка поиска контрагента по пустой строке");
            return null;
        }

        var result = await _repository.FindPartners(pattern, ct);

        return result;
    }

    /// <summary>
    /// Получить неиспользуемых контрагентов
    /// </summary>
    /// <param name="ct">токен отмены</param>
    /// <returns>список контрагентов</returns>
    public async Task<IEnumerable<CrmPartnerView>?> GetPartnersNotUsed(CancellationToken ct = default)
    {
        var result = await _repository.GetUnUsedPartners(ct);

        return result;
    }

    /// <summary>
    /// Добавить контрагента
    /// </summary>
    /// <param name="partner">данные контрагента</param>
    /// <param name="ct">токен отмены</param>
    /// <returns>добавленный контрагент</returns>
    public async Task<CrmPartnerView?> AddPartner(CrmPartnerView? partner, CancellationToken ct = default)
    {
        // A null partner is logged and gives null, the same value a failed insert in the
        // repository may produce.
        if (partner == null)
        {
            _logger.LogInformation("Попытка добавления несуществующего контрагента");
            return null;
        }

        var result = await _repository.AddPartner(partner, ct);

        return result;
    }

    /// <summary>
    /// Обновить контрагента
    /// </summary>
    /// <param name="partner">данные контрагента</param>
    /// <param name="ct">токен отмены</param>
    /// <returns>обновленный контрагент</returns>
    public async Task<CrmPartnerView?> UpdatePartner(CrmPartnerView? partner, CancellationToken ct = default)
    {
        // Null input gives null; whether the partner exists is checked only in the repository.
        if (partner == null)
        {
            _logger.LogInformation("Попытка обновления несуществующего контрагента");
            return null;
        }

        var result = await _repository.UpdatePartner(partner, ct);

        return result;
    }

    /// <summary>
    /// Удалить контрагента
    /// </summary>
    /// <param name="partnerId">ID контрагента</param>
    /// <param name="ct">токен отмены</param>
    /// <returns>получилось или нет</returns>
    public async Task<bool> DeletePartner(int partnerId, CancellationToken ct = default)
    {
        // The ID is not range-checked, so zero or negative IDs reach the repository and its result
        // decides the returned bool.
        var result = await _repository.DeletePartner(partnerId, ct);

        return result;
    }

    /// <summary>
    /// Удалить контрагентов
    /// </summary>
    /// <param name="partnersId">список ID контрагентов</param>
    /// <param name="ct">токен отмены</param>
    /// <returns>получилось или нет</returns>
    public async Task<bool> DeletePartners(IEnumerable<int> partnersId, CancellationToken ct = default)
    {
        // Null and an empty sequence both return false, the same value as a failed delete, so
        // callers cannot tell "nothing to delete" from a failure. Any() starts an enumeration and
        // the repository enumerates again, so a lazily built sequence runs twice.
        if (partnersId == null || !partnersId.Any())
        {
            _logger.LogInformation("Неиспользуемые контрагенты отсутствуют");
            return false;
        }

        var result = await _repository.DeletePartners(partnersId, ct);

        return result;
    }

    /// <summary>
    /// Получить типы контрагентов
    /// </summary>
    /// <param name="ct">токен отмены</param>
    /// <returns>список типов контрагентов</returns>
    public async Task<IEnumerable<CrmPartnerType>?> GetPartnerTypes(CancellationToken ct = default)
    {
        var result = await _repository.GetPartnerTypes(ct);

        return result;
    }

    /// <summary>
    /// Добавить тип контрагента
    /// </summary>
    /// <param name="type">тип контрагента</param>
    /// <param name="ct">токен отмены</param>
    /// <returns>добавленный тип контрагента</returns>
    public async Task<CrmPartnerType?> AddPartnerType(CrmPartnerType? type, CancellationToken ct = default)
    {
        // Unlike the other null guards in this class, a null type is returned as null without a
        // log entry.
        if (type == null)
        {
            return null;
        }

        var result = await _repository.AddPartnerType(type, ct);

        return result;
    }

    /// <summary>
    /// Обновить тип контрагента
    /// </summary>
    /// <param name="type">тип контрагента</param>
    /// <param name="ct">токен отмены</param>
    /// <returns>обновленный тип контрагента</returns>
    public async Task<CrmPartnerType?> UpdatePartnerType(CrmPartnerType? type, CancellationToken ct = default)
    {
        // A null type returns null silently, with no log entry, like AddPartnerType.
        if (type == null)
        {
            return null;
        }
            
        var result = await _repository.UpdatePartnerType(type, ct);

        return result;
    }

    /// <summary>
    /// Удалить тип контрагента
    /// </summary>
    /// <param name="partnerTypeId">ID типа контрагента</param>
    /// <param name="ct">токен отмены</param>
    /// <returns>получилось или нет</returns>
    public async Task<bool> DeletePartnerType(int partnerTypeId, CancellationToken ct = default)
    {
        // No guard on the ID; the repository alone decides what happens for an unknown or
        // referenced type.
        var result = await _repository.DeletePartnerType(partnerTypeId, ct);

        return result;
    }

    /// <summary>
    /// Получить список сотрудников контрагента
    /// </summary>
    /// <param name="partnerUid">УИД контрагента</param>
    /// <param name="ct">токен отмены</param>
    /// <returns>список сотрудников контрагента</returns>
    public async Task<IEnumerable<CrmPartnerUser>?> GetPartnerUsersByPartner(Guid partnerUid, CancellationToken ct = default)
    {
        if (partnerUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка поиска сотрудников контрагента по пустому Guid");
            return null;
        }

        var result = await _repository.GetPartnerUsersByPartner(partnerUid, ct);

        return result;
    }

    /// <summary>
    /// Получить список сотрудников контрагента
    /// </summary>
    /// <param name="partnerUid">УИД контрагента</param>
    /// <param name="args">параметры получения данных</param>
    /// <param name="ct">токен отмены</param>
    /// <returns>сотрудники контрагента для ленивой загрузки</returns>
    public async Task<IEnumerable<CrmPartnerUser>?> GetPartnerUsersByPartnerLazy(Guid? partnerUid, LazyLoadArgs args, CancellationToken ct = default)
    {
        // A missing UID and missing paging args give the same log message and the same null
        // result; a non-null Guid.Empty is not rejected here, unlike in GetPartnerUsersByPartner.
        if (partnerUid == null || args == null)
        {
            _logger.LogInformation("Попытка поиска сотрудников контрагента по пустому Guid");
            return null;
        }

        var result = await _repository.GetPartnerUsersByPartnerLazy(partnerUid.Value, args, ct);

        return result;
    }

    /// <summary>
    /// Получить количество сотрудников контрагента
    /// </summary>
    /// <param name="partnerUid">УИД контрагента</param>
    /// <param name="ct">токен отмены</param>
    /// <returns>количество сотрудников контрагента</returns>
    public async Task<int?> GetPartnerUsersCountByPartner(Guid? partnerUid, CancellationToken ct = default)
    {
        // Only null is rejected; Guid.Empty reaches the repository, so the empty-Guid handling
        // differs between these methods and the non-nullable overload.
        if (partnerUid == null)
        {
            _logger.LogInformation("Попытка поиска сотрудников контрагента по пустому Guid");
            return null;
        }

        var result = await _repository.GetPartnerUsersCountByPartner(partnerUid!.Value, ct);

        return result;
    }

    /// <summary>
    /// Добавить сотрудника контрагента
    /// </summary>
    /// <param name="partnerUser">данные сотрудника контрагента</param>
    /// <param name="ct">токен отмены</param>
    /// <returns>добавленный сотрудника контрагента</returns>
    public async Task<CrmPartnerUser?> AddPartnerUser(CrmPartnerUser? partnerUser, CancellationToken ct = default)
    {
        // Null input is logged and gives null; field validation is left to the repository.
        if (partnerUser == null)
        {
            _logger.LogInformation("Попытка добавления несуществующего сотрудника контрагента");
            return null;
        }

        var result = await _repository.AddPartnerUser(partnerUser, ct);

        return result;
    }

    /// <summary>
    /// Обновить сотрудника контрагента
    /// </summary>
    /// <param name="partnerUser">данные сотрудника контрагента</param>
    /// <param name="ct">токен отмены</param>
    /// <returns>обновленный сотрудника контрагента</returns>
    public async Task<CrmPartnerUser?> UpdatePartnerUser(CrmPartnerUser? partnerUser, CancellationToken ct = default)
    {
        // Null input gives null; existence of the user is checked only in the repository.
        if (partnerUser == null)
        {
            _logger.LogInformation("Попытка обновления несуществующего сотрудника контрагента");
            return null;
        }
        
        var result = await _repository.UpdatePartnerUser(partnerUser, ct);

        return result;
    }

    /// <summary>
    /// Удалить сотрудника контрагента
    /// </summary>
    /// <param name="partnerUserId">ID сотрудника контрагента</param>
    /// <param name="ct">токен отмены</param>
    /// <returns>получилось или нет</returns>
    public async Task<bool> DeletePartnerUser(int partnerUserId, CancellationToken ct = default)
    {
        // No guard on the ID; the result comes straight from the repository.
        var result = await _repository.DeletePartnerUser(partnerUserId, ct);

        return result;
    }
}
