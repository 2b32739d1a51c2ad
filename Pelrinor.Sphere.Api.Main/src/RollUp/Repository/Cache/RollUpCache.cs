using System;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.RollUp.Repository.Cache;

/// <summary>
/// Представляет механизм кэширования данных об итогах для пользователей
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class RollUpCache : CacheService
{
    readonly ILogger<RollUpCache> _logger;

    /// <summary>
    /// Scoped lifetime comes from the attribute; the cache itself is held by the base CacheService.
    /// </summary>
    public RollUpCache(IDistributedCache cache, ILogger<RollUpCache> logger) : base(cache)
    {
        _logger = logger;
    }

    /// <summary>
    /// Получить из кэша счетчики для документов для указанного пользователя
    /// </summary>
    /// <param name="userUid">UID пользователя</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Успех выполнения операции</returns>
    public async Task<RollUpDocLetter?> GetDocRollUp(Guid userUid, CancellationToken ct)
    {
        try
        {
            // Any failure while reading is logged and turned into null, so callers cannot tell a
            // cache error from a missing entry.
            return await GetEntry<RollUpDocLetter>(CacheKeys.DocRollUp(userUid), ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения счетчика документов для пользователя {userUid} из кэша");
            return null!;
        }
    }

    /// <summary>
    /// Обновить в кэше счетчики для документов для указанного пользователя
    /// </summary>
    /// <param name="userUid">UID пользователя</param>
    /// <param name="docRollUp">Объект счетчиков</param>
    /// <returns>Успех выполнения операции</returns>
    public async Task<RollUpDocLetter?> UpdateDocRollUp(Guid userUid, RollUpDocLetter docRollUp)
    {
        try
        {
            // Stores the whole object under the user's key; the same instance is returned so
            // callers can tell success from a logged failure.
            await SetEntry(CacheKeys.DocRollUp(userUid), docRollUp);
            return docRollUp;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка обновления счетчика документов для пользователя {userUid} в кэше");
            return null!;
        }
    }

    /// <summary>
    /// Обновить в кэше счетчик для документов для указанного пользователя
    /// </summary>
    /// <param name="userUid">UID пользователя</param>
    /// <param name="propSelector">Селектор для выбора счетчика</param>
    /// <param name="valueFunc">
    /// Функция для изменения значения счетчика
    /// <br/> По умолчанию будет выполняться сброс значения счетчика (установка в <b>NULL</b>)
    /// </param>
    /// <returns>Успех выполнения операции</returns>
    public async Task<RollUpDocLetter?> UpdateDocRollUp(Guid userUid,
        Expression<Func<RollUpDocLetter, int?>> propSelector, Func<int?, int?>? valueFunc = null)
    {
        try
        {
            var propName = ChangesDetector.GetPropertyName(propSelector);
            var prop = typeof(RollUpDocLetter).GetProperty(propName);

            // A selector naming a property that RollUpDocLetter does not have ends the update with
            // null before the cache is touched.
            if (prop is null)
                return null;
            
            // Reads the whole stored object, changes one property and writes the whole object
            // back, so two concurrent updates for the same user can overwrite each other's change.
            var docRollUp = await GetDocRollUp(userUid, CancellationToken.None);
            // A user with no cached entry yields null rather than creating a new entry; the same
            // null comes back when the read itself fails, since GetDocRollUp logs and swallows
            // errors.
            if (docRollUp is null)
                return null;

            var value = (int?)prop.GetValue(docRollUp);
            // A null valueFunc leaves value null, so omitting it clears the counter rather than
            // keeping it; e.g. valueFunc v => v + 1 turns 4 into 5, but null in stays null in v =>
            // v + 1.
            value = valueFunc?.Invoke(value);
            prop.SetValue(docRollUp, value);

            // Goes through the logging overload, so a failed write also returns null instead of
            // throwing here.
            var result = await UpdateDocRollUp(userUid, docRollUp);
            return result;
        }
        catch (Exception ex)
        {
            // The selector is parsed again for the message; if parsing was what failed, this call
            // can throw out of the catch block.
            _logger.LogError(ex, $"Ошибка обновления счетчика {ChangesDetector.GetPropertyName(propSelector)} " +
                                 $"документов для пользователя {userUid} в кэше");
            return null!;
        }
    }
    
    /// <summary>
    /// Получить из кэша счетчики задач для указанного пользователя
    /// </summary>
    /// <param name="userUid">UID пользователя</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Успех выполнения операции</returns>
    public async Task<RollUpTask?> GetUserTaskRollUp(Guid userUid, CancellationToken ct)
    {
        try
        {
            return await GetEntry<RollUpTask>(CacheKeys.UserTaskRollUp(userUid), ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения счетчика задач для пользователя {userUid} из кэша");
            return null!;
        }
    }

    /// <summary>
    /// Обновить в кэше счетчки задач для указанного пользователя
    /// </summary>
    /// <param name="userUid">UID пользователя</param>
    /// <param name="rollUp">Объект счетчиков задач</param>
    /// <returns>Успех выполнения операции</returns>
    public async Task<RollUpTask?> UpdateUserTaskRollUp(Guid userUid, RollUpTask rollUp)
    {
        try
        {
            await SetEntry(CacheKeys.UserTaskRollUp(userUid), rollUp);
            return rollUp;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка обновления счетчика задач для пользователя {userUid} в кэше");
            return null!;
        }
    }

    /// <summary>
    /// Обновить в кэше счетчик задач для указанного пользователя
    /// </summary>
    /// <param name="userUid">UID пользователя</param>
    /// <param name="propSelector">Селектор для выбора счетчика</param>
    /// <param name="valueFunc">
    /// Функция для изменения значения счетчика
    /// <br/> По умолчанию будет выполняться сброс значения счетчика (установка в <b>NULL</b>)
    /// </param>
    /// <returns>Успех выполнения операции</returns>
    public async Task<RollUpTask?> UpdateUserTaskRollUp(Guid userUid,
        Expression<Func<RollUpTask, int?>> propSelector, Func<int?, int?>? valueFunc = null)
    {
        try
        {
            var propName = ChangesDetector.GetPropertyName(propSelector);
            var prop = typeof(RollUpTask).GetProperty(propName);

            // A selector naming a property that RollUpTask does not have ends the update with null
            // before the cache is touched.
            if (prop is null)
                return null;

            // No cancellation is passed, so the read-modify-write runs to the end once started; a
            // missing entry or a failed read returns null.
            var userTaskRollUp = await GetUserTaskRollUp(userUid, CancellationToken.None);
            if (userTaskRollUp is null)
                return null;

            var value = (int?)prop.GetValue(userTaskRollUp);
            // As with documents, a missing valueFunc resets the counter to null; the function also
            // receives null when the counter was never set.
            value = valueFunc?.Invoke(value);
            prop.SetValue(userTaskRollUp, value);

            var result = await UpdateUserTaskRollUp(userUid, userTaskRollUp);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка обновления счетчика задач {ChangesDetector.GetPropertyName(propSelector)} " +
                                 $"для пользователя {userUid} в кэше");
            return null!;
        }
    }
}
