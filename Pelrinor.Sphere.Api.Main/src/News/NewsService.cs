/*
 * Passes news reads and edits through to NewsRepository, guarding the user-specific and write
 * calls first. An empty user Guid or a null message is logged at information level and answered
 * with null, with no repository call. Every other call hands its arguments and cancellation token
 * straight to the repository and returns its result unchanged.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.News.Repository;

namespace Pelrinor.Sphere.Api.Main.Services.News;

/// <summary>
/// Scoped lifetime gives one instance per scope, sharing that scope's injected repository.
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class NewsService
{
    private readonly NewsRepository _repository;
    private readonly ILogger<NewsService> _logger;

    public NewsService(NewsRepository repository, ILogger<NewsService> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    public async Task<IEnumerable<MsgNews>> GetAllNews(CancellationToken ct = default)
    {
        return await _repository.GetAllNews(ct);
    }

    public async Task<IEnumerable<MsgNews>?> GetAllNewsForUser(Guid userUid, int newsCount, CancellationToken ct = default)
    {
        // Guid.Empty counts as "no user", so callers must handle a null result, which is distinct
        // from an empty sequence.
        if (userUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка запроса всех новостей для пользователя без указания Guid пользователя");
            return null!;
        }

        return await _repository.GetAllNewsForUser(userUid, newsCount, ct);
    }
    /// <summary>
    /// Получить самые последние новости
    /// </summary>
    /// <param name="newsCount">Необходимое количество последних новостей</param>
    public async Task<IEnumerable<MsgNews>> GetLastNews(int newsCount, CancellationToken ct = default)
    {
        return await _repository.GetLastNews(newsCount, ct);
    }

    public async Task<IEnumerable<MsgNews>?> GetRequiredForUserNews(Guid userUid,  CancellationToken ct = default)
    {
        // Same guard as in GetAllNewsForUser, so a missing user yields null rather than an empty
        // list.
        if (userUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка запроса обязательных к прочтению новостей без указания Guid пользователя");
            return null!;
        }
        
        return await _repository.GetRequiredForUserNews(userUid,  ct);
    }

    /// <summary>
    /// newsId is not checked here, so the result for an unknown id depends on the repository.
    /// </summary>
    public async Task<string> GetNewsContent(int newsId, CancellationToken ct = default)
    {
        return await _repository.GetNewsContent(newsId, ct);
    }

    public async Task<MsgNews?> AddNews(MsgNews newsMessage, CancellationToken ct = default)
    {
        // A null message never reaches the repository; the caller gets null back.
        if (newsMessage == null!)
        {
            _logger.LogInformation("Попытка добавления несуществующей новости");
            return null!;
        }

        return await _repository.AddNews(newsMessage, ct);
    }

    public async Task<MsgNews?> UpdateNews(MsgNews  newsMessage, CancellationToken ct = default)
    {
        // Same guard as in AddNews, applied before an update.
        if (newsMessage == null!)
        {
            _logger.LogInformation("Попытка обновления несуществующей новости");
            return null!;
        }

        return await _repository.UpdateNews(newsMessage, ct);
    }

    public async Task<bool> DeleteNews(int newsMessageId, CancellationToken ct = default)
    {
        // The repository's boolean is returned as is.
        return await _repository.DeleteNews(newsMessageId, ct);
    }
}
