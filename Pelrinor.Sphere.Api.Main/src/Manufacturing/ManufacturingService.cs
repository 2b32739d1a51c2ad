/*
 * Thin scoped service over ManufacturingRepository that handles OKPD records and their tags:
 * searching, listing (in full or lazily), looking up by Guid, and adding, updating and deleting.
 * Each method awaits one repository call and returns its result unchanged. The only extra work is
 * guarding null or empty input: the method logs an information message and returns null without
 * touching the repository. The service keeps no state of its own beyond the two injected
 * dependencies.
 */
using Pelrinor.Sphere.Api.Main.Services.Manufacturing.Repository;
using Microsoft.Extensions.DependencyInjection;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.Extensions;

namespace Pelrinor.Sphere.Api.Main.Services.Manufacturing;

[SphereService(ServiceLifetime.Scoped)]
public class ManufacturingService
{
    private readonly ManufacturingRepository _repository;
    private readonly ILogger<ManufacturingService> _logger;

    public ManufacturingService(
        ManufacturingRepository repository,
        ILogger<ManufacturingService> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    /// <summary>
    /// Найти активный ОКПД по фразе
    /// </summary>
    public async Task<IEnumerable<ManOkpd>?> FindActiveOkpd(string searchPattern, CancellationToken ct = default)
    {
        // IsNullOrEmpty rejects null and "", but a whitespace-only pattern such as "  " still
        // reaches the repository. Callers must treat this null as "no search made", which is not
        // the same as an empty result.
        if (string.IsNullOrEmpty(searchPattern))
        {
            _logger.LogInformation("Попытка поиска активных ОКПД по пустой строке");
            return null;
        }
        var result = await _repository.FindActiveOkpd(searchPattern, ct);
        return result;
    }

    /// <summary>
    /// Получить список всех ОКПД
    /// </summary>
    public async Task<IEnumerable<ManOkpd>> GetAllOkpd(bool onlyActive, CancellationToken ct = default)
    {
        // No guard here; onlyActive is passed straight through, so filtering is left to the
        // repository.
        var result = await _repository.GetAllOkpd(onlyActive, ct);
        return result;
    }

    /// <summary>
    /// Получить lazy подгружаемый список записей
    /// </summary>
    public async Task<IEnumerable<ManOkpd>?> GetAllOkpdLazy(bool onlyActive, LazyLoadArgs args, CancellationToken ct = default)
    {
        // The args are forwarded untouched, so paging limits and validation are the repository's
        // job; the result is declared nullable, unlike GetAllOkpd.
        var result = await _repository.GetAllOkpdLazy(onlyActive, args, ct);
        return result;
    }

    /// <summary>
    /// Получить ОКПД по идентификатору
    /// </summary>
    public async Task<ManOkpd?> GetOkpdByUid(Guid okpdUid, CancellationToken ct = default)
    {
        // Guid.Empty is not checked and is passed on as-is.
        var result = await _repository.GetOkpdByUid(okpdUid, ct);
        return result;

    }

    /// <summary>
    /// Добавить новый ОКПД 
    /// </summary>
    public async Task<ManOkpd?> AddOkpd(ManOkpd manOkpd, CancellationToken ct = default)
    {
        // A null entity is logged at information level rather than thrown, so the caller gets null
        // and no repository call is made.
        if (manOkpd == null)
        {
            _logger.LogInformation("Попытка добавления несуществующего ОКПД");
            return null;
        }
        var result = await _repository.AddOkpd(manOkpd, ct);
        return result;
    }

    /// <summary>
    /// Обновить ОКПД
    /// </summary>
    public async Task<ManOkpd?> UpdateOkpd(ManOkpd manOkpd, CancellationToken ct = default)
    {
        // Same rule as AddOkpd: null input gives a null result with no repository call.
        if (manOkpd == null)
        {
            _logger.LogInformation("Попытка обновления несуществующего ОКПД");
            return null;
        }
        var result = await _repository.UpdateOkpd(manOkpd, ct);
        return result;
    }

    /// <summary>
    /// Удалить ОКПД
    /// </summary>
    public async Task<bool> DeleteOkpd(int okpdId, CancellationToken ct = default)
    {
        // Deletion is keyed by the int id, not the Guid used by GetOkpdByUid; zero or negative ids
        // are not checked here.
        var result = await _repository.DeleteOkpd(okpdId, ct);
        return result;
    }

    /// <summary>
    /// Получить список тегов ОКПД
    /// </summary>
    public async Task<IEnumerable<ManOkpdTag>> GetOkpdTags(int okpdId, CancellationToken ct = default)
    {
        var result = await _repository.GetOkpdTags(okpdId, ct);
        return result;
    }

    /// <summary>
    /// Добавить номенклатуру ОКПД
    /// </summary>
    public async Task<ManOkpdTag?> AddOkpdTag(ManOkpdTag manOkpd, CancellationToken ct = default)
    {
        // Tags follow the same null guard as OKPD records, returning null instead of throwing.
        if (manOkpd == null)
        {
            _logger.LogInformation("Попытка добавления несуществующей номенклатуры");
            return null;
        }
        var result = await _repository.AddOkpdTag(manOkpd, ct);
        return result;
    }

    /// <summary>
    /// Обновить номенклатуру ОКПД
    /// </summary>
    public async Task<ManOkpdTag?> UpdateOkpdTag(ManOkpdTag manOkpd, CancellationToken ct = default)
    {
        if (manOkpd == null)
        {
            _logger.LogInformation("Попытка обновления несуществующей номенклатуры");
            return null;
        }
        var result = await _repository.UpdateOkpdTag(manOkpd, ct);
        return result;
    }

    /// <summary>
    /// Удалить номенклатуру ОКПД
    /// </summary>
    public async Task<bool> DeleteOkpdTag(int tagId, CancellationToken ct = default)
    {
        // Like DeleteOkpd, the tag id is forwarded without any check.
        var result = await _repository.DeleteOkpdTag(tagId, ct);
        return result;
    }
}
