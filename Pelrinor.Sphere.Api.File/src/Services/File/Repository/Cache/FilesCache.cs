using Microsoft.Extensions.Caching.Distributed;
using System.Collections.Generic;
using System.Text.Json;

namespace Pelrinor.Sphere.Api.File.Services.File.Repository.Cache;

/// <summary>
/// Реализация кэша
/// </summary>
public class FilesCache
{
    /// <summary>
    /// Экземпляр распределенного кэша
    /// </summary>
    private readonly IDistributedCache _cache;

    /// <summary>
    /// Логгер
    /// </summary>
    private readonly ILogger<FilesCache> _logger;

    /// <summary>
    /// Параметры для сохранения в кэше
    /// </summary>
    public static DistributedCacheEntryOptions Options => new()
    {
        AbsoluteExpiration = DateTime.UtcNow.AddHours(5),
    };

    /// <summary>
    /// Конструктор класса
    /// </summary>
    /// <param name="cache">Экземпляр распределенного кэша</param>
    /// <param name="logger">Логгер</param>
    public FilesCache(IDistributedCache cache, ILogger<FilesCache> logger)
    {
        _cache = cache;
        _logger = logger;
    }

    /// <summary>
    /// Получить запись из кэша
    /// </summary>
    /// <param name="key">Ключ записи в кэше</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Запись кэша</returns>
    public async Task<Data.Models.DocFile?> GetEntry(Guid key, CancellationToken ct)
    {
        try
        {
            // A cache miss and a read or deserialization failure both return null, so callers
            // cannot tell them apart and should fall back to the store either way.
            var serializedEntry = await _cache.GetStringAsync(Keys.File(key), ct);
            return serializedEntry is null ? null : JsonSerializer.Deserialize<Data.Models.DocFile>(serializedEntry);
        }
        catch (Exception e)
        {
            // Errors are logged and swallowed so that a cache outage never fails the request; the
            // key is included to locate the entry.
            _logger.LogError(e, $"Ошибка получения элемента {Keys.File(key)} из кэша");
            return null;
        }
    }

    /// <summary>
    /// Получить список идентификаторов файлов для объекта из кэша
    /// </summary>
    /// <param name="objUid">Идентификатор объекта</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Запись кэша - список идентификаторов</returns>
    public async Task<IEnumerable<Guid>?> GetFileUidsForObject(Guid objUid, CancellationToken ct)
    {
        try
        {
            var serializedFileUids = await _cache.GetStringAsync(Keys.FileUidsForObject(objUid), ct);
            // A cached empty array comes back as an empty sequence, not null, so an object with no
            // files still counts as a cache hit.
            return serializedFileUids is null ? null : JsonSerializer.Deserialize<Guid[]>(serializedFileUids);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения списка файлов {Keys.FileUidsForObject(objUid)} из кэша");
            return null;
        }
    }

    /// <summary>
    /// Добавить запись в кэш
    /// </summary>
    /// <param name="key">Ключ в кэше</param>
    /// <param name="entry">Запись в кэше</param>
    /// <returns>Была ли добавлена запись в кэш?</returns>
    public async Task<bool> SetEntry(Guid key, Data.Models.DocFile entry)
    {
        // A null record is not cached, so null stays reserved for "not in cache" on read.
        if (entry is null)
            return false;

        try
        {
            // Options is rebuilt on every access, so each write gets an absolute expiry five hours
            // from the moment of writing, not from startup.
            await _cache.SetStringAsync(Keys.File(key), JsonSerializer.Serialize(entry), Options);
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка записи элемента {Keys.File(key)} в кэш");
            return false;
        }
    }

    /// <summary>
    /// Удалить запись в кэше
    /// </summary>
    /// <param name="key">Ключ в кэше</param>
    /// <returns>Была ли удалена запись в кэше?</returns>
    public async Task<bool> RemoveEntry(Guid key)
    {
        try
        {
            // Removing a key that does not exist still succeeds, so true means only that the cache
            // raised no error, not that an entry was present.
            await _cache.RemoveAsync(Keys.File(key));
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка удаления элемента {Keys.File(key)} из кэша");
            return false;
        }
    }

    /// <summary>
    /// Добавить список идентификаторов файлов для объекта в кэш
    /// </summary>
    /// <param name="objUid">Идентификатор объекта</param>
    /// <param name="fileUids">Идентификаторы файлов</param>
    /// <returns>Добавлен ли список идентификаторов в кэш?</returns>
    public async Task<bool> SetFileUidsForObject(Guid objUid, IEnumerable<Guid> fileUids)
    {
        // The empty identifier is rejected so that no list is ever stored under
        // files-for-object:00000000-0000-0000-0000-000000000000:uids; an empty list is still
        // cached.
        if (objUid == Guid.Empty || fileUids is null)
            return false;

        try
        {
            // The sequence is enumerated once during serialization, so a deferred query runs here,
            // and its exceptions end in the catch below.
            await _cache.SetStringAsync(Keys.FileUidsForObject(objUid), JsonSerializer.Serialize(fileUids), Options);
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка записи списка файлов {Keys.FileUidsForObject(objUid)} в кэш");
            return false;
        }
    }

    /// <summary>
    /// Удалить список идентификаторов файлов для объекта из кэша
    /// </summary>
    /// <param name="objUid">Идентификатор объекта</param>
    /// <returns>Был ли удален список идентификаторов из кэша?</returns>
    public async Task<bool> RemoveFileUidsForObject(Guid objUid)
    {
        try
        {
            await _cache.RemoveAsync(Keys.FileUidsForObject(objUid));
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка удаления списка файлов {Keys.FileUidsForObject(objUid)} из кэша");
            return false;
        }
    }
}
