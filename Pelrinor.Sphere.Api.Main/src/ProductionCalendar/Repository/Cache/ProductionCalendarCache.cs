/*
 * Keeps the production calendar list in a distributed cache under one fixed key, using the base
 * class's GetEntry and SetEntry. Neither method lets a cache exception reach its caller: a failed
 * read returns null and a failed write is only logged.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using System.Threading;
using Pelrinor.Sphere.Api.Main.Services.ProductionCalendar.Repository.Cache;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.ProductionCalendar.Repository.Cache
{
    /// <summary>
    /// Сервис кэширования производственного календаря
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public class ProductionCalendarCache : CacheService
    {
        /// <summary>
        /// Used only to record cache read and write failures.
        /// </summary>
        private readonly ILogger<ProductionCalendarCache> _logger;

        /// <summary>
        /// .ctor
        /// </summary>
        /// <param name="cache">кэш</param>
        /// <param name="logger">логгер</param>
        public ProductionCalendarCache(IDistributedCache cache, ILogger<ProductionCalendarCache> logger) : base(cache)
        {
            _logger = logger;
        }

        /// <summary>
        /// Получить производственные календари
        /// </summary>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Производственные календари</returns>
        public async Task<IEnumerable<AppProductionCalendar>?> GetProductionCalendars(CancellationToken ct)
        {
            try
            {
                // The setter stores under the same key, so whatever it saved is what this reads
                // back.
                return await GetEntry<IEnumerable<AppProductionCalendar>>(CacheKeys.ProductionCalendars, ct);
            }
            catch (Exception ex)
            {
                // Every exception type is caught here, so the caller gets null instead of an
                // exception.
                _logger.LogError(ex, $"Ошибка получения производственных календарей из кэша");
            }

            return null;
        }

        /// <summary>
        /// Установка производственных календарей в кэш
        /// </summary>
        /// <param name="calendars">Производственные календари</param>
        /// <returns>Таска</returns>
        public async Task SetProductionCalendars(IEnumerable<AppProductionCalendar> calendars)
        {
            try
            {
                // No cancellation token is passed, so the caller cannot cancel this write.
                await SetEntry(CacheKeys.ProductionCalendars, calendars);
            }
            catch (Exception ex)
            {
                // The error is only logged, and the returned task still completes successfully.
                _logger.LogError(ex, $"Ошибка сохранения производственных календарей в кэш");
            }
        }
    }
}
