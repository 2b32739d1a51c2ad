using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.News.Repository.Cache;

/// <summary>
/// Сервис кэша данных для новостей
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class NewsCache : CacheService
{
	private readonly ILogger<NewsCache> _logger;

	public NewsCache(IDistributedCache cache, ILogger<NewsCache> logger) : base(cache)
	{
		_logger = logger;
	}

	/// <summary>
	/// получить новость из кэша
	/// </summary>
	/// <param name="newsId">id новости</param>
	public async Task<MsgNews?> GetNews(int newsId, CancellationToken ct)
	{
		try
		{
			// Cache read failures are logged and reported as null, so callers cannot tell a cache
			// error from a missing entry and must fall back to their own source.
			return await GetEntry<MsgNews?>(CacheKeys.NewsById(newsId), ct);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"Ошибка получения новости из кэша");
			return null;
		}
	}

	/// <summary>
	/// добавить или обновить новость
	/// </summary>
	/// <param name="news">новость</param>
	public async Task<MsgNews?> UpdateNews(MsgNews news)
	{
		// A null item is logged and returns null rather than throwing; the same null also signals
		// a failed write.
		if (news is null)
		{
			_logger.LogInformation($"Попытка добавления/обновления несуществующей новости");
			return null;
		}
		try
		{
			// The key comes from news.Id, so storing an item replaces any cached item with the
			// same id.
			await SetEntry(CacheKeys.NewsById(news.Id), news);
			return news;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"Ошибка добавления/обновления новости в кэше");
			return null;
		}
	}

	/// <summary>
	/// удалить новость
	/// </summary>
	/// <param name="newsId">id новости</param>
	public async Task<bool> DeleteNews(int newsId)
	{
		try
		{
			// Returns true when the remove call completes without throwing, whether or not the key
			// existed.
			await RemoveEntry(CacheKeys.NewsById(newsId));
			return true;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"Ошибка удаления новости {newsId} из кэша");
			return false;
		}
	}
}
