/*
 * Reads and maintains user substitutions in the SecUserSub table and its views. Listing methods go
 * through GetSubstitutions, which filters SecUserSubActualWithTypeView and projects rows into
 * SecUserSub. Methods that only need the users a substitute stands in for go through GetMainUids.
 * Both match a work type by bitwise AND with the SubstitutionTypes mask, and a row with a null
 * TypeId matches any mask. Add and update run IsValid first. Enable, disable and remove are
 * set-based updates or deletes on the table, and most methods log a failure and return null, an
 * empty array or false instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Main.Services.Substitutions;

/// <summary>
/// Сервис замещений: пользователь (MainUid) назначает замещающего (SubUid) на срок и по видам
/// работ (TypeId - маска SubstitutionTypes, пустой тип - все виды). Замещение действует
/// (IsActual в представлениях), пока оно включено и сегодняшний день внутри его срока.
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class SubstitutionsService
{
    private readonly sphereContext _sphereContext;
    private readonly ILogger<SubstitutionsService> _logger;

    public SubstitutionsService(sphereContext sphereContext, ILogger<SubstitutionsService> logger)
    {
        _sphereContext = sphereContext;
        _logger = logger;
    }

    /// <summary>
    /// Действующие замещения пользователя, выданные им или полученные, выбранного вида
    /// </summary>
    public async Task<IEnumerable<SecUserSub>> GetUserSubstitutions(Guid userUid, SubstitutionTypes? subType, CancellationToken ct = default)
        => await GetSubstitutions(x => (x.MainUid == userUid || x.SubUid == userUid) && x.IsActual == true, subType, ct);

    /// <summary>
    /// Все замещения пользователя (выданные или полученные), и не действующие тоже
    /// </summary>
    public async Task<IEnumerable<SecUserSub>> GetAllUserSubstitutions(Guid userUid, CancellationToken ct = default)
        => await GetSubstitutions(x => x.MainUid == userUid || x.SubUid == userUid, null, ct);

    /// <summary>
    /// Действующие замещения, выданные пользователю (он - замещающий), выбранного вида
    /// </summary>
    public async Task<IEnumerable<SecUserSub>> GetSubstitutionsForUser(Guid userUid, SubstitutionTypes? subType, CancellationToken ct = default)
        => await GetSubstitutions(x => x.SubUid == userUid && x.IsActual == true, subType, ct);

    /// <summary>
    /// Все замещения, выданные пользователю (он - замещающий), и не действующие тоже
    /// </summary>
    public async Task<IEnumerable<SecUserSub>> GetAllSubstitutionsForUser(Guid userUid, CancellationToken ct = default)
        => await GetSubstitutions(x => x.SubUid == userUid, null, ct);

    /// <summary>
    /// Пользователь и те, кого он сейчас замещает в работах выбранного вида
    /// </summary>
    public async Task<IEnumerable<Guid>> GetForSubUsersList(Guid userUid, SubstitutionTypes substitutionType = SubstitutionTypes.All, CancellationToken ct = default)
    {
        // GetMainUids returns [] for None or on error, so the result always holds at least the
        // user. Prepending before Distinct keeps the user first and drops a repeat of them: for
        // user A with mains [B, A], the result is [A, B].
        var mains = await GetMainUids(userUid, substitutionType, false, ct);
        return mains.Prepend(userUid).Distinct().ToArray();
    }

    /// <summary>
    /// Пользователь и все, кого он сейчас замещает
    /// </summary>
    public async Task<IEnumerable<Guid>> GetSubstitutionsForUserWithSelf(Guid userUid, CancellationToken ct = default)
        => await GetForSubUsersList(userUid, SubstitutionTypes.All, ct);

    /// <summary>
    /// Те, кого пользователь сейчас замещает (без него самого)
    /// </summary>
    public async Task<IEnumerable<Guid>> GetSubsForUser(Guid userUid, CancellationToken ct = default)
    {
        try
        {
            // Unlike GetMainUids, this reads SecUserSubActualView with no type check, so a current
            // substitution of any work type counts. The user themself is excluded even when a row
            // names them as main.
            return await _sphereContext.SecUserSubActualView.AsNoTracking()
                .Where(x => x.SubUid == userUid && x.IsActual == true && x.MainUid != null && x.MainUid != userUid)
                .Select(x => x.MainUid!.Value)
                .Distinct()
                .ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения списка замещаемых пользователем {userUid}");
            // An error yields an empty list, the same result as substituting for no one.
            return [];
        }
    }

    /// <summary>
    /// Роли пользователя и тех, кого он замещает (с отключёнными замещениями, если withDisabled)
    /// </summary>
    public async Task<IEnumerable<SecUserRole>> GetUserSubstitutionsAsync(Guid userUid, bool withDisabled, SubstitutionTypes? subType, CancellationToken ct = default)
    {
        // A null subType widens to All. The user is appended without Distinct, which is harmless
        // because the list only feeds a Contains filter. The role query is not inside a try, so
        // its database errors reach the caller.
        var users = (await GetMainUids(userUid, subType ?? SubstitutionTypes.All, withDisabled, ct)).Append(userUid).ToArray();
        return await _sphereContext.SecUserRole.AsNoTracking()
            .Where(x => x.UserUid != null && users.Contains(x.UserUid.Value))
            .ToArrayAsync(ct);
    }

    /// <summary>
    /// Добавить замещение. Отказ (null): нет пользователей или они совпадают, пользователь не
    /// найден, окончание раньше начала.
    /// </summary>
    public async Task<SecUserSub> AddSubstitution(SecUserSub substitution, CancellationToken ct = default)
    {
        // Validation runs before the try, so an exception from its user lookup propagates instead
        // of giving null.
        if (!await IsValid(substitution, ct))
            return null;

        try
        {
            // Id is reset so the database assigns the key whatever the caller sent. IsActive
            // defaults to enabled only when it is not given, and DateAdded always takes the
            // server's local time.
            substitution.Id = 0;
            substitution.IsActive ??= true;
            substitution.DateAdded = DateTime.Now;
            _sphereContext.SecUserSub.Add(substitution);
            await _sphereContext.SaveChangesAsync(ct);
            // Detached after the save, so later changes to the returned object are not written by
            // another SaveChanges in the same scope.
            _sphereContext.Entry(substitution).State = EntityState.Detached;
            return substitution;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка добавления замещения {substitution.MainUid} пользователем {substitution.SubUid}");
            return null;
        }
    }

    /// <summary>
    /// Обновить пользователей, срок, вид, признак и примечание замещения; отказ - как при добавлении
    /// </summary>
    public async Task<SecUserSub> UpdateSubstitution(SecUserSub substitution, CancellationToken ct = default)
    {
        if (!await IsValid(substitution, ct))
            return null;

        try
        {
            // The stored entity is loaded and tracked, and only the fields below are copied onto
            // it. Fields not listed, such as DateAdded, keep their stored values.
            var entity = await _sphereContext.SecUserSub.FirstOrDefaultAsync(x => x.Id == substitution.Id, ct);
            if (entity == null)
                return null;

            entity.MainUid = substitution.MainUid;
            entity.SubUid = substitution.SubUid;
            entity.DateBegin = substitution.DateBegin;
            entity.DateEnd = substitution.DateEnd;
            entity.TypeId = substitution.TypeId;
            entity.Note = substitution.Note;
            // A null IsActive in the request keeps the current flag rather than clearing it.
            entity.IsActive = substitution.IsActive ?? entity.IsActive;
            await _sphereContext.SaveChangesAsync(ct);
            return entity;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка обновления замещения {substitution.Id}");
            return null;
        }
    }

    /// <summary>
    /// Returns false when no row has this Id, because SetActive runs without noneIsDone.
    /// </summary>
    public async Task<bool> EnableSubstitution(int subId, CancellationToken ct = default)
        => await SetActive(x => x.Id == subId, true, ct);

    public async Task<bool> DisableSubstitution(int subId, CancellationToken ct = default)
        => await SetActive(x => x.Id == subId, false, ct);

    /// <summary>
    /// Отключить все замещения, выданные пользователем или ему (увольнение)
    /// </summary>
    public async Task<bool> DisableAllSubstitutions(Guid userUid, CancellationToken ct = default)
        => await SetActive(x => x.MainUid == userUid || x.SubUid == userUid, false, ct, true);

    /// <summary>
    /// Returns false when no row has this Id. The whole-user variants pass noneIsDone, so a user
    /// with no substitutions still counts as done.
    /// </summary>
    public async Task<bool> RemoveSubstitution(int subId, CancellationToken ct = default)
        => await Remove(x => x.Id == subId, ct);

    /// <summary>
    /// Удалить все замещения, выданные пользователем или ему (удаление пользователя)
    /// </summary>
    public async Task<bool> RemoveAllSubstitutions(Guid userUid, CancellationToken ct = default)
        => await Remove(x => x.MainUid == userUid || x.SubUid == userUid, ct, true);

    /// <summary>
    /// Shared reader for the four listing methods. A null subType skips the type test, so
    /// substitutions of every type are returned. Rows come ordered by start date.
    /// </summary>
    private async Task<IEnumerable<SecUserSub>> GetSubstitutions(
        System.Linq.Expressions.Expression<Func<SecUserSubActualWithTypeView, bool>> filter,
        SubstitutionTypes? subType, CancellationToken ct)
    {
        try
        {
            var query = _sphereContext.SecUserSubActualWithTypeView.AsNoTracking().Where(filter);
            if (subType.HasValue)
            {
                var mask = (int)subType.Value;
                // Example: mask 5 keeps a row with TypeId 4 (5 & 4 = 4) and one with null TypeId,
                // and drops TypeId 2 (5 & 2 = 0).
                query = query.Where(x => x.TypeId == null || (x.TypeId & mask) != 0);
            }

            // The projection runs in the query, so callers get untracked plain objects; a null
            // view Id becomes 0.
            return await query
                .OrderBy(x => x.DateBegin)
                .Select(x => new SecUserSub
                {
                    Id = x.Id ?? 0,
                    MainUid = x.MainUid,
                    MainId = x.MainId,
                    MainName = x.MainName,
                    SubUid = x.SubUid,
                    SubId = x.SubId,
                    SubName = x.SubName,
                    DateBegin = x.DateBegin,
                    DateEnd = x.DateEnd,
                    IsActive = x.IsActive,
                    TypeId = x.TypeId,
                    DateAdded = x.DateAdded,
                    AuthorAddUid = x.AuthorAddUid,
                    AuthorAddName = x.AuthorAddName,
                    Note = x.Note
                })
                .ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения списка замещений");
            // Callers receive null here, not an empty list; RollUpService guards its call with ??
            // [].
            return null;
        }
    }

    /// <summary>
    /// Те, кого пользователь замещает в работах вида type: действующие замещения, или все, если withDisabled
    /// </summary>
    private async Task<Guid[]> GetMainUids(Guid userUid, SubstitutionTypes type, bool withDisabled, CancellationToken ct)
    {
        // With mask 0, the query would still match rows whose TypeId is null; returning early
        // makes None mean nobody.
        if (type == SubstitutionTypes.None)
            return [];

        var mask = (int)type;
        try
        {
            // withDisabled drops the IsActual test, so switched-off or expired substitutions also
            // count.
            return await _sphereContext.SecUserSubActualWithTypeView.AsNoTracking()
                .Where(x => x.SubUid == userUid && x.MainUid != null
                            && (withDisabled || x.IsActual == true)
                            && (x.TypeId == null || (x.TypeId & mask) != 0))
                .Select(x => x.MainUid!.Value)
                .Distinct()
                .ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения списка замещаемых пользователем {userUid}");
            return [];
        }
    }

    private async Task<bool> IsValid(SecUserSub substitution, CancellationToken ct)
    {
        // Rejects a null substitution, a missing main or substitute, an empty main Guid, and a
        // user substituting for themself.
        if (substitution?.MainUid is not { } mainUid || substitution.SubUid is not { } subUid
            || mainUid == Guid.Empty || mainUid == subUid)
        {
            _logger.LogInformation("Попытка сохранения замещения без замещаемого или замещающего пользователя, или пользователем самого себя");
            return false;
        }

        // Equal begin and end dates pass, which allows a one-day substitution.
        if (substitution.DateBegin > substitution.DateEnd)
        {
            _logger.LogInformation($"Попытка сохранения замещения {mainUid} с окончанием {substitution.DateEnd} раньше начала {substitution.DateBegin}");
            return false;
        }

        // Main and sub differ at this point, so a count of 2 means both users were found and a
        // lower count means at least one is missing.
        var known = await _sphereContext.SecUser.AsNoTracking()
            .CountAsync(x => x.Uid == mainUid || x.Uid == subUid, ct);
        if (known < 2)
        {
            _logger.LogInformation($"Попытка сохранения замещения {mainUid} пользователем {subUid}: пользователь не найден");
            return false;
        }

        return true;
    }

    private async Task<bool> SetActive(System.Linq.Expressions.Expression<Func<SecUserSub, bool>> filter, bool isActive, CancellationToken ct, bool noneIsDone = false)
    {
        try
        {
            // ExecuteUpdateAsync writes straight to the database without loading entities or
            // calling SaveChanges, so SecUserSub instances already tracked by this context keep
            // their old IsActive. count is the number of rows affected, and noneIsDone turns zero
            // rows into success.
            var count = await _sphereContext.SecUserSub.Where(filter)
                .ExecuteUpdateAsync(x => x.SetProperty(y => y.IsActive, isActive), ct);
            return count > 0 || noneIsDone;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка включения или отключения замещения");
            return false;
        }
    }

    private async Task<bool> Remove(System.Linq.Expressions.Expression<Func<SecUserSub, bool>> filter, CancellationToken ct, bool noneIsDone = false)
    {
        try
        {
            // A bulk delete in the database, with the same row-count rule as SetActive; tracked
            // instances of the deleted rows stay in the context.
            var count = await _sphereContext.SecUserSub.Where(filter).ExecuteDeleteAsync(ct);
            return count > 0 || noneIsDone;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка удаления замещения");
            return false;
        }
    }
}
