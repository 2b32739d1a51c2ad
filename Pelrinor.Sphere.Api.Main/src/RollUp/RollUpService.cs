using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.RollUp.Repository.Cache;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;

namespace Pelrinor.Sphere.Api.Main.Services.RollUp;

/// <summary>
/// Сервис итогов (счетчиков) пользователей: сбрасывает в кэше счетчики, которые изменились.
/// Сброшенный счетчик (NULL) означает "не посчитан", в отличие от нуля.
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class RollUpService
{
    private readonly RollUpCache _rollUpCache;
    private readonly SubstitutionsService _substitutionsService;

    public RollUpService(RollUpCache rollUpCache, SubstitutionsService substitutionsService)
    {
        _rollUpCache = rollUpCache;
        _substitutionsService = substitutionsService;
    }

    /// <summary>
    /// Пользователи, в итогах которых учтены документы пользователя: он сам и те, кто его сейчас замещает
    /// </summary>
    /// <param name="userUid">UID пользователя</param>
    public async Task<IEnumerable<Guid?>> GetRollUpUidsForUser(Guid userUid)
    {
        var substitutions = await _substitutionsService.GetUserSubstitutions(userUid, SubstitutionTypes.Documents) ?? [];
        return substitutions
            .Where(x => x.MainUid == userUid)
            .Select(x => x.SubUid)
            .Prepend(userUid)
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// Сбросить все счетчики пользователя (документов и задач)
    /// </summary>
    /// <param name="userUid">UID пользователя</param>
    public async Task InvalidateUserCacheAsync(Guid userUid)
    {
        await _rollUpCache.UpdateDocRollUp(userUid, new RollUpDocLetter());
        await _rollUpCache.UpdateUserTaskRollUp(userUid, new RollUpTask());
    }

    /// <summary>
    /// Сбросить один счетчик документов пользователя
    /// </summary>
    /// <param name="userUid">UID пользователя</param>
    /// <param name="propSelector">Селектор счетчика</param>
    public async Task InvalidateDocRollUp(Guid userUid, Expression<Func<RollUpDocLetter, int?>> propSelector)
    {
        await _rollUpCache.UpdateDocRollUp(userUid, propSelector);
    }
}
