/*
 * Validates identifiers and tag objects, then hands tag queries and changes to TagsRepository,
 * which does the actual work. Every method except GetTagObjectsForObject checks its inputs first.
 * An empty Guid or a null tag is logged at information level and never reaches the repository. In
 * that case queries and AddTag return null, while updates, removals and links return false.
 * Otherwise the repository's result is passed back unchanged, so the service holds no state beyond
 * its two injected dependencies.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Tags.Repository;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Tags;

[SphereService(ServiceLifetime.Scoped)]
public class TagsService
{
    private readonly TagsRepository _repository;
    private readonly ILogger<TagsService> _logger;

    public TagsService(TagsRepository repository, ILogger<TagsService> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    /// <summary>
    /// Callers must handle null for an empty ownerUid. That null is separate from whatever the
    /// repository returns for an owner with no tags.
    /// </summary>
    public async Task<IEnumerable<AppListTag>> GetTagsForOwner(Guid ownerUid, CancellationToken ct = default)
    {
        if (ownerUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка поиска тэгов для владельца без указания Guid владельца");
            return null;
        }

        return await _repository.GetTagsForOwner(ownerUid, ct);
    }

    public async Task<IEnumerable<AppListTag>> GetTagsForUser(Guid userUid, CancellationToken ct = default)
    {
        if (userUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка получения списка доступных тэгов для пользователя без указания Guid");
            return null;
        }

        return await _repository.GetTagsForUser(userUid, ct);
    }

    /// <summary>
    /// A null tag yields null rather than an exception. For a real tag, the repository's returned
    /// tag is passed through as is.
    /// </summary>
    public async Task<AppListTag> AddTag(AppListTag tag, CancellationToken ct = default)
    {
        if (tag is null)
        {
            _logger.LogInformation("Попытка добавления несуществующего тэга");
            return null;
        }

        return await _repository.AddTag(tag, ct);
    }

    public async Task<bool> UpdateTag(AppListTag tag, CancellationToken ct = default)
    {
        if (tag is null)
        {
            _logger.LogInformation("Попытка обновления несуществующего тэга");
            return false;
        }

        return await _repository.UpdateTag(tag, ct);
    }

    public async Task<bool> RemoveTag(Guid tagUid, CancellationToken ct = default)
    {
        if (tagUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка удаления тэга без указания Guid");
            return false;
        }

        return await _repository.RemoveTag(tagUid, ct);
    }

    public async Task<IEnumerable<AppListTag>> GetTagsForObject(Guid objectUid, CancellationToken ct = default)
    {
        if (objectUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка получения тэгов для объекта без указания Guid объекта");
            return null;
        }

        return await _repository.GetTagsForObject(objectUid, ct);
    }

    public async Task<bool> AddTagToObject(Guid tagUid, Guid objUid, Guid userAddUid, CancellationToken ct = default)
    {
        // If any one of the three Guids is empty, the link is rejected. For example, an empty
        // tagUid with a valid objUid and userAddUid returns false. All three values are logged so
        // the missing one can be seen.
        if (tagUid == Guid.Empty || objUid == Guid.Empty || userAddUid == Guid.Empty)
        {
            _logger.LogInformation($"Попытка добавления связи тэга с объектом без указания Guid (тэг - {tagUid}, объект - {objUid}, пользователь - {userAddUid})");
            return false;
        }

        return await _repository.AddTagToObject(tagUid, objUid, userAddUid, ct);
    }

    /// <summary>
    /// The argument order is object first, then tag, which is the reverse of AddTagToObject.
    /// </summary>
    public async Task<bool> RemoveTagFromObject(Guid objUid, Guid tagUid, CancellationToken ct = default)
    {
        if (objUid == Guid.Empty || tagUid == Guid.Empty)
        {
            _logger.LogInformation($"Попытка удаления связки тэга с объектом без указания Guid ({objUid} - {tagUid})");
            return false;
        }

        return await _repository.RemoveTagFromObject(objUid, tagUid, ct);
    }

    /// <summary>
    /// Unlike the other methods, this has no Guid.Empty check, so an empty objUid goes straight to
    /// the repository.
    /// </summary>
    public async Task<IEnumerable<AppObjectTag>> GetTagObjectsForObject(Guid objUid, CancellationToken ct = default)
    {
        var result = await _repository.GetTagObjectsForObject(objUid, ct);
        return result;
    }
}
