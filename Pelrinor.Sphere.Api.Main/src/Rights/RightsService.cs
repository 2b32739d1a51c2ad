using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Extensions.ModelsExtesions;
using Pelrinor.Sphere.Api.Main.Services.Rights.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Pelrinor.Sphere.Api.Main.Services.Rights;

/// <summary>
/// Registered as scoped, so one instance and its repository serve each DI scope.
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class RightsService
{
    private readonly RightsRepository _repository;
    private readonly ILogger<RightsService> _logger;

    public RightsService(RightsRepository repository, ILogger<RightsService> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    #region ОБЩИЕ МЕТОДЫ

    /// <summary>
    /// Получить все категории прав
    /// </summary>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<IEnumerable<SecRightCat>> GetAllCatRights(CancellationToken ct = default)
    {
        var catRights = await _repository.GetAllCatRights(ct);

        return catRights;
    }

    /// <summary>
    /// Получить все категории прав в виде узлов дерева
    /// </summary>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<IEnumerable<TreeNode<SecRightCat>>> GetAllCatRightsTree(CancellationToken ct = default)
    {
        var catRights = await _repository.GetAllCatRights(ct);

        // Nodes are linked by Id to the parent CatId and labelled by Name. A null list from the
        // repository gives null rather than an empty tree.
        return catRights?.ToTreeNodes(
            d => d.Id,
            p => p.CatId,
            l => l.Name) ?? null;
    }

    /// <summary>
    /// Получить список списков прав по catId
    /// </summary>
    /// <param name="catId"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<IEnumerable<SecRightCat>> GetCatRightsByCatId(int? catId, CancellationToken ct = default)
    {
        var catRights = await _repository.GetCatRightsByCatId(catId, ct);

        return catRights;
    }

    /// <summary>
    /// Получить все права
    /// </summary>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<IEnumerable<SecRight>> GetAllRights(CancellationToken ct = default)
    {
        var rights = await _repository.GetAllRights(ct);

        return rights;
    }

    /// <summary>
    /// Получить права роли
    /// </summary>
    /// <param name="roleUid">UID роли</param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<IEnumerable<SecRoleRightCat>> GetRolePermissions(Guid roleUid, CancellationToken ct = default)
    {
        // An empty Guid returns null rather than an empty set, so callers must handle null.
        if (roleUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка запроса прав для роли без указания Guid роли");
            return null;
        }

        var roleRights = await _repository.GetRolePermissions(roleUid, ct);

        return roleRights;
    }

    /// <summary>
    /// Получить права пользователя
    /// </summary>
    /// <param name="userUid">UID пользователя</param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<IEnumerable<SecRoleRightCat>> GetUserPermissions(Guid userUid, CancellationToken ct = default)
    {
        // As with roles, an empty Guid returns null without calling the repository.
        if (userUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка запроса прав для пользователя без указания Guid пользователя");
            return null;
        }

        var userRights = await _repository.GetUserPermissions(userUid, ct);

        return userRights;
    }

    /// <summary>
    /// Обновить права
    /// </summary>
    /// <param name="right"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<SecRight> UpdateRight(SecRight right, CancellationToken ct = default)
    {
        // A null input is logged and returned as null, and the repository is never called.
        if (right == null)
        {
            _logger.LogInformation("Попытка обновления несуществующего правила");
            return null;
        }

        var result = await _repository.UpdateRight(right, ct);

        return result;
    }

    /// <summary>
    /// Обновить права для роли
    /// </summary>
    /// <param name="roleRight"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<SecRoleRightCat> UpdateRightsForRole(SecRoleRightCat roleRight, CancellationToken ct = default)
    {
        // A null input is logged and returned as null before any repository write.
        if (roleRight == null)
        {
            _logger.LogInformation("Попытка обновления несуществующего правила для роли");
            return null;
        }

        var result = await _repository.UpdateRightsForRole(roleRight, ct);

        return result;
    }

    /// <summary>
    /// Проверить, есть ли у пользователя userUid право rightCatId c Val = val
    /// </summary>
    /// <param name="userUid"></param>
    /// <param name="catId"></param>
    /// <param name="val"></param>
    /// <param name="ct"></param>
    /// <returns>true - есть, false - нет</returns>
    public async Task<bool> CheckRights(Guid userUid, int catId, int val, CancellationToken ct = default)
    {
        // An empty userUid yields null here, so the overload below returns false unless catId or
        // val is -1.
        var currentRightsForRole = await GetUserPermissions(userUid, ct);

        var result = await CheckRights(currentRightsForRole, catId, val, ct);

        return result;
    }

    /// <summary>
    /// Проверить, есть ли в наборе прав currentRights право rightCatId c Val = val
    /// </summary>
    /// <param name="currentRights"></param>
    /// <param name="catId"></param>
    /// <param name="val"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public Task<bool> CheckRights(IEnumerable<SecRoleRightCat> currentRights, int catId, int val, CancellationToken ct = default)
    {
        // Если не указаны категория или val, то возвращаем true (право по умолчанию есть)
        if (catId == -1 || val == -1)
            return Task.FromResult(true);

        // если currentRights == null или пуст, то возвращаем false
        if (currentRights == null || !currentRights.Any())
            return Task.FromResult(false);

        // This query is lazy, so Any and First below each enumerate currentRights again.
        var rightRoleForUser = currentRights.Where(x => x.CatId == catId);

        // Only the first entry for catId is consulted, and Rules is looked up by val as a string
        // (val 5 reads key "5"). The result is false if Rules is null, if the key is missing or if
        // the stored flag is false.
        var result = rightRoleForUser.Any() && (rightRoleForUser.First().Rules?.TryGetValue(val.ToString(), out var res) ?? false) && res;

        return Task.FromResult(result);
    }

    #endregion
}
